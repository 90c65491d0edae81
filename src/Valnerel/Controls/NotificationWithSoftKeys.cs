/*
 * Wraps one shell notification bubble per instance, with HTML text, a title, an icon and up to two
 * soft keys. All instances share a static table keyed by a small id. They also share one
 * NotificationMessageWindow, created on first construction, whose handle is given to the shell as
 * the sink for replies. That window finds the instance by id and calls its internal On methods,
 * which raise the public events. Setting Visible to true adds the bubble, later setters resend it
 * only while it is shown, and Dispose removes it from the shell and the table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;

namespace Valnerel.Controls
{
    /// <summary>
    /// Tells a SpinnerClick handler which way the spinner moved; Forward is fixed at construction.
    /// </summary>
    public class SpinnerClickEventArgs : EventArgs
    {
        public SpinnerClickEventArgs(bool forward)
        {
            this.Forward = forward;
        }

        public bool Forward { get; private set; }
    }

    /// <summary>
    /// A shell notification bubble with HTML text and two soft keys. The shell's replies reach the
    /// shared NotificationMessageWindow, which passes them to the notification by its id.
    /// </summary>
    public class NotificationWithSoftKeys : IDisposable
    {
        /// <summary>
        /// Shared with the message window; once ids wrap around, a new instance replaces the older
        /// entry with the same id.
        /// </summary>
        private static readonly Dictionary<int, NotificationWithSoftKeys> notifications = new Dictionary<int, NotificationWithSoftKeys>();
        private static NotificationMessageWindow messageWindow;
        private static int lastId;
        /// <summary>
        /// One class id is used for every notification, so the shell tells them apart by id alone.
        /// </summary>
        private static Guid clsid = new Guid("4b3c2f2e-8d0a-4a51-9c1e-5f0e6a7d2b91");

        private readonly int id;
        private bool visible;
        private string caption, text;
        private Icon icon;
        private int duration = 10;
        private NotificationSoftKey leftSoftKey, rightSoftKey;

        public event EventHandler LeftSoftKeyClick;
        public event EventHandler RightSoftKeyClick;
        public event ResponseSubmittedEventHandler ResponseSubmitted;
        public event EventHandler<BalloonChangedEventArgs> BalloonChanged;
        public event SpinnerClickEventHandler SpinnerClick;

        public NotificationWithSoftKeys()
        {
            if (messageWindow == null)
                messageWindow = new NotificationMessageWindow(notifications);
            // The id travels in the high byte of a soft key's command id.
            this.id = lastId % 255 + 1;
            lastId = this.id;
            notifications[this.id] = this;
        }

        public string Caption { set { caption = value; Update(); } }
        public string Text { get { return text; } set { text = value; Update(); } }
        public Icon Icon { set { icon = value; Update(); } }
        /// <summary>
        /// Unlike the other setters this does not call Update; the value is only used the next time
        /// the data is built.
        /// </summary>
        public int InitialDuration { set { duration = value; } }
        public NotificationSoftKey LeftSoftKey { set { leftSoftKey = value; Update(); } }
        public NotificationSoftKey RightSoftKey { set { rightSoftKey = value; Update(); } }

        public bool Visible
        {
            get { return visible; }
            set
            {
                // visible becomes true only when SHNotificationAdd returns 0; any other result
                // leaves it hidden, so the next set tries to add again.
                if (value && !visible)
                {
                    SHNOTIFICATIONDATA data = Data();
                    visible = SHNotificationAdd(ref data) == 0;
                }
                else if (value)
                    Update();
                else if (visible)
                {
                    SHNotificationRemove(ref clsid, id);
                    visible = false;
                }
            }
        }

        private void Update()
        {
            // Before the bubble is shown, setters only store values, and the first add sends them
            // all at once.
            if (!visible)
                return;
            SHNOTIFICATIONDATA data = Data();
            SHNotificationUpdate(SHNUM.Html | SHNUM.TITLE | SHNUM.ICON | SHNUM.SOFTKEYS, ref data);
        }

        private SHNOTIFICATIONDATA Data()
        {
            SHNOTIFICATIONDATA data = new SHNOTIFICATIONDATA();
            data.cbStruct = Marshal.SizeOf(typeof(SHNOTIFICATIONDATA));
            data.Id = id;
            data.npPriority = ShellNotifyPriority.INFORM;
            data.csDuration = duration;
            // With no icon the shell gets a zero handle.
            data.hicon = icon == null ? IntPtr.Zero : icon.Handle;
            data.grfFlags = ShellNotifyFlags.FORCEMESSAGE | ShellNotifyFlags.SHNF_ALERTONUPDATE;
            data.clsid = clsid;
            // messageWindow is never null here because the constructor creates it before any data
            // is built.
            data.hwndSink = messageWindow.Hwnd;
            data.Html = text;
            data.pszTitle = caption;
            data.leftSoftKey = SoftKey(leftSoftKey, 0);
            data.rightSoftKey = SoftKey(rightSoftKey, 1);
            return data;
        }

        // The command id packs the notification id in the high byte and the button in the low byte,
        // as NotificationMessageWindow reads it.
        private SOFTKEYNOTIFY SoftKey(NotificationSoftKey key, int button)
        {
            SOFTKEYNOTIFY sk = new SOFTKEYNOTIFY();
            // With no key the entry keeps its default values, with no title and no command id.
            if (key == null)
                return sk;
            sk.pszTitle = key.Title;
            // For id 3 and the right key (button 1) this gives 3 << 8 | 1 = 0x301.
            sk.Command.CommandId = (uint)(id << 8 | button);
            sk.Command.grfFlags = (uint)key.Type;
            return sk;
        }

        // A Dismiss key takes the notification off the screen.
        private void Clicked(NotificationSoftKey key, EventHandler handler, EventArgs e)
        {
            // Only the flag is cleared and SHNotificationRemove is not called, so a later Visible
            // = true adds a new bubble instead of updating.
            if (key != null && key.Type == SoftKeyType.Dismiss)
                visible = false;
            if (handler != null)
                handler(this, e);
        }

        internal void OnLeftSoftKeyClick(EventArgs e) { Clicked(leftSoftKey, LeftSoftKeyClick, e); }
        internal void OnRightSoftKeyClick(EventArgs e) { Clicked(rightSoftKey, RightSoftKeyClick, e); }

        /// <summary>
        /// Like the other On methods, this is called by the message window and raises its event
        /// only when a handler is attached.
        /// </summary>
        internal void OnBalloonChanged(BalloonChangedEventArgs e)
        {
            if (BalloonChanged != null)
                BalloonChanged(this, e);
        }

        internal void OnResponseSubmitted(ResponseSubmittedEventArgs e)
        {
            if (ResponseSubmitted != null)
                ResponseSubmitted(this, e);
        }

        internal void OnSpinnerClick(SpinnerClickEventArgs e)
        {
            if (SpinnerClick != null)
                SpinnerClick(this, e);
        }

        public void Dispose()
        {
            // Hiding first removes the bubble from the shell if it is shown; then dropping the
            // table entry stops replies for this id from reaching the instance.
            Visible = false;
            notifications.Remove(id);
        }

        [DllImport("aygshell.dll")]
        private static extern int SHNotificationAdd(ref SHNOTIFICATIONDATA data);

        [DllImport("aygshell.dll")]
        private static extern int SHNotificationUpdate(SHNUM mask, ref SHNOTIFICATIONDATA data);

        [DllImport("aygshell.dll")]
        private static extern int SHNotificationRemove(ref Guid clsid, int id);
    }
}
