/*
 * Tests device-side helpers: a soft-key notification whose shell messages are delivered by calling
 * the private WndProc of a shared static window through reflection, a vertical gradient fill
 * checked by reading pixels, and a vibration toggle. Send and Id reach private members by name, so
 * renaming messageWindow, WndProc or id breaks these tests, not the code under test.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using Gradient;
using Valnerel.Controls;
using Valnerel.Win32;
using Xunit;
using Message = Microsoft.WindowsCE.Forms.Message;

namespace Valnerel.Tests
{
    public class DeviceTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // Sends a message to the window that all notifications share, as the shell would.
        static void Send(int msg, IntPtr wParam, IntPtr lParam)
        {
            // The window is read from a static field, so one window serves every notification and
            // must route messages by the id each message carries.
            object window = typeof(NotificationWithSoftKeys).GetField("messageWindow", Any).GetValue(null);
            window.GetType().GetMethod("WndProc", Any).Invoke(window, new object[] { new Message { Msg = msg, WParam = wParam, LParam = lParam } });
        }

        /// <summary>
        /// Reads the private id that the messages below must carry to name a notification.
        /// </summary>
        static int Id(NotificationWithSoftKeys n) => (int)typeof(NotificationWithSoftKeys).GetField("id", Any).GetValue(n);

        [Fact]
        public void ShellMessagesReachTheEventsOfTheNotificationTheyName()
        {
            var first = new NotificationWithSoftKeys();
            var second = new NotificationWithSoftKeys();
            string got = "";
            first.RightSoftKeyClick += (s, e) => got += "first right;";
            second.LeftSoftKeyClick += (s, e) => got += "second left;";
            second.RightSoftKeyClick += (s, e) => got += "second right;";
            second.ResponseSubmitted += (s, e) => got += "second " + e.Response + ";";

            // WM_COMMAND: the notification id in the high byte of the low word, the button (1 = right) in the low byte.
            Send(0x0111, (IntPtr)(Id(second) << 8 | 1), IntPtr.Zero);
            // Sent after the message for the second notification; the expected string lists second
            // before first, so delivery is synchronous and in order.
            Send(0x0111, (IntPtr)(Id(first) << 8 | 1), IntPtr.Zero);

            // WM_NOTIFY with a link selection: the header names the notification and points at the link.
            Type header = typeof(NotificationWithSoftKeys).Assembly.GetType("Valnerel.Controls.NotificationHeader");
            // The header is sized from the reflected struct, and the link is copied to unmanaged
            // memory as UTF-16.
            IntPtr h = Marshal.AllocHGlobal(Marshal.SizeOf(header)), link = Marshal.StringToHGlobalUni("http://www.example.com/x");
            // Field offsets come from Marshal.OffsetOf, so the writes follow the struct's layout.
            Marshal.WriteInt32(h, (int)Marshal.OffsetOf(header, "idFrom"), Id(second));
            Marshal.WriteInt32(h, (int)Marshal.OffsetOf(header, "code"), -1000);
            Marshal.WriteIntPtr(h, (int)Marshal.OffsetOf(header, "union1"), link);
            Send(0x004E, IntPtr.Zero, h);
            // Both blocks are freed right after Send returns, so the handler must read the link
            // during the call.
            Marshal.FreeHGlobal(h);
            Marshal.FreeHGlobal(link);

            // The second notification's left soft-key handler never runs, because only button 1
            // was sent.
            Assert.Equal("second right;first right;second http://www.example.com/x;", got);
            first.Dispose();
            second.Dispose();
        }

        [Fact]
        public void GradientRunsFromStartColourAtTheTopToEndColourAtTheBottom()
        {
            using (var bmp = new Bitmap(10, 20))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                GradientFill.Fill(g, new Rectangle(0, 0, 10, 20), Color.Red, Color.Blue, GradientFill.FillDirection.TopToBottom);
                // A zero-height rectangle, drawn over the finished fill, must neither throw nor
                // paint; the pixel checks below still see the first fill.
                GradientFill.Fill(g, new Rectangle(0, 0, 10, 0), Color.Red, Color.Blue, GradientFill.FillDirection.TopToBottom);
                Color top = bmp.GetPixel(5, 0), bottom = bmp.GetPixel(5, 19);
                // The thresholds leave room for interpolation: row 0 is near the start colour and
                // row 19 near the end colour, not exactly equal to them.
                Assert.True(top.R > 220 && top.B < 35, "top " + top);
                Assert.True(bottom.B > 220 && bottom.R < 35, "bottom " + bottom);
            }
        }

        [Fact]
        public void VibratingDoesNotThrow()
        {
            Core.SetVibrate(true);
            Core.SetVibrate(false);
        }
    }
}
