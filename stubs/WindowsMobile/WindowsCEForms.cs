// Stand-in for the .NET Compact Framework's Microsoft.WindowsCE.Forms (device assembly): the window message, a
// message-only window, the soft input panel and the notification event arguments, with the members the program uses.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public struct Message
    {
        public int Msg { get; set; }
        public IntPtr WParam { get; set; }
        public IntPtr LParam { get; set; }
    }

    /// <summary>A hidden window whose messages go to WndProc; Hwnd is its handle.</summary>
    public class MessageWindow : IDisposable
    {
        private readonly Sink sink;

        public MessageWindow()
        {
            sink = new Sink(this);
            sink.CreateHandle(new CreateParams { Caption = "" });
        }

        public IntPtr Hwnd { get { return sink.Handle; } }

        protected virtual void WndProc(ref Message m)
        {
        }

        public void Dispose()
        {
            sink.DestroyHandle();
        }

        private class Sink : NativeWindow
        {
            private readonly MessageWindow owner;

            public Sink(MessageWindow owner) { this.owner = owner; }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                var msg = new Message { Msg = m.Msg, WParam = m.WParam, LParam = m.LParam };
                owner.WndProc(ref msg);
                base.WndProc(ref m);
            }
        }
    }

    /// <summary>The soft keyboard. A desktop has none on screen, so it covers nothing (empty Bounds).</summary>
    public class InputPanel
    {
        private bool enabled;

        public event EventHandler EnabledChanged;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value) return;
                enabled = value;
                if (EnabledChanged != null) EnabledChanged(this, EventArgs.Empty);
            }
        }

        public Rectangle Bounds { get { return Rectangle.Empty; } }
    }

    public delegate void ResponseSubmittedEventHandler(object sender, ResponseSubmittedEventArgs e);

    public class ResponseSubmittedEventArgs : EventArgs
    {
        public ResponseSubmittedEventArgs(string response) { Response = response; }
        public string Response { get; private set; }
    }

    public class BalloonChangedEventArgs : EventArgs
    {
        public BalloonChangedEventArgs(bool visible) { Visible = visible; }
        public bool Visible { get; private set; }
    }
}
