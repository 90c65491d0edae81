using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Valnerel.Types;

namespace Valnerel
{
    /// <summary>
    /// Wraps the WebBrowser so finger drags over its inner PIEHTML window scroll the page and wide
    /// horizontal swipes raise onHScroll. InitProcHandle must run after the control has a handle,
    /// or nothing is hooked.
    /// </summary>
    public class TouchWebBrowser : WebBrowser
    {
        // define window message constants
        private const uint WM_MOUSEMOVE = 0x0200;
        private const uint WM_LBUTTONDOWN = 0x0201;
        private const uint WM_LBUTTONUP = 0x0202;

        /// <summary>
        /// Sent to the PIEHTML window itself with SB_LINEUP or SB_LINEDOWN, so one qualifying move
        /// scrolls one line.
        /// </summary>
        private const int WM_VSCROLL = 0x115;

        // flags for scrolling
        private const int SB_LINEUP = 0;
        private const int SB_LINEDOWN = 1;
        private const int SB_PAGEUP = 2;
        private const int SB_PAGEDOWN = 3;

        private const int GWL_WNDPROC = -4;

        private enum GetWindowFlags : int
        {
            GW_HWNDFIRST = 0,
            GW_HWNDLAST = 1,
            GW_HWNDNEXT = 2,
            GW_HWNDPREV = 3,
            GW_OWNER = 4,
            GW_CHILD = 5,
            GW_MAX = 5,
        }

        // declare external functions
        [DllImport("coredll.dll")]
        private static extern nint GetWindowLong(nint hwnd, int index);
        [DllImport("coredll.dll")]
        private static extern int SetWindowLong(nint hwnd, int index, nint wndProc);
        [DllImport("coredll.dll")]
        private static extern nint GetWindow(nint hWnd, uint uCmd);
        [DllImport("coredll.dll")]
        private static extern nint CallWindowProc(nint prevWndFunc, nint hwnd,
           uint msg, nint wParam, nint lParam);
        [DllImport("coredll.dll")]
        public static extern int GetClassName(nint hWnd, char[] lpClassName,
           int nMaxCount);
        [DllImport("coredll.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint SendMessage(nint hWnd, int msg,
           int wParam, nint lParam);

        // declare the delegate for the custom window procedure
        private delegate nint WndProcHandler(nint hwnd, uint msg, nint wParam, nint lParam);

        // data members (many of the have particular uses within this class)
        protected int browser_y = -1;
        protected int browser_x = -1;
        /// <summary>
        /// Zero until InitProcHandle finds the PIEHTML child; the hook is installed only when it is
        /// found.
        /// </summary>
        public nint pieHandle = IntPtr.Zero;
        public nint ieHandle = IntPtr.Zero;
        /// <summary>
        /// The PIEHTML window's own procedure; every message not swallowed in WndProc is forwarded
        /// here, so it must be set before the new procedure is installed.
        /// </summary>
        public nint prevWndProcF = IntPtr.Zero;
        private nint prevWndProcFB = IntPtr.Zero;
        /// <summary>
        /// Held in a field so the delegate behind the native function pointer stays reachable for
        /// as long as the hook is in place.
        /// </summary>
        private WndProcHandler wndProc;



        /// <summary>
        /// Raised on button-up when the finger travelled more than half the control width; the
        /// argument is the signed distance, positive for a left-to-right swipe.
        /// </summary>
        public event EventHandler<HScrollEventArgs> onHScroll;

        public void InitProcHandle()
        {

            // prevents scripting error dialog pop-up
            this.ScriptErrorsSuppressed = true;
            // Any failure while hooking is swallowed, leaving the browser working without touch
            // scrolling.
            try
            {
                // get the browser's html control handle
                this.pieHandle = FindChildWindowByParent("PIEHTML",
                                                          this.Handle);

                // make sure its a valid handle value
                if ((int)this.pieHandle > 0)
                {
                    // create the delegate and custom window procedure
                    this.wndProc = new WndProcHandler(WndProc);

                    // save the previous window procedure
                    this.prevWndProcF = GetWindowLong(this.pieHandle, GWL_WNDPROC);


                    // set the custom window procedure as the event handler
                    SetWindowLong(this.pieHandle, GWL_WNDPROC,
                      Marshal.GetFunctionPointerForDelegate(this.wndProc));
                }
            }
            catch
            {
            }

        }

        // This is the custom window procedure that receives messages specified
        // for the html control
        private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
        {
            // split the LPARAM into it's component signed 16-bit integers
            // (the x and y mouse co-ordinates)
            short x = this.LoWord((int)lParam);
            // Both words are taken as signed 16-bit values, so a drag that leaves the window gives
            // negative coordinates rather than values near 65535.
            short y = this.HiWord((int)lParam);

            // inspect the message and optionally raise our custom events
            switch (msg)
            {
                case WM_LBUTTONDOWN:
                    browser_y = y;
                    browser_x = x;

                    break;
                case WM_LBUTTONUP:
                    // With a 240-pixel-wide control, a swipe has to cover more than 120 pixels.
                    if (Math.Abs(x - browser_x) > this.ClientSize.Width / 2)
                    {
                        if (onHScroll != null)
                        {
                            onHScroll(this, new HScrollEventArgs(x - browser_x));
                        }

                    }
                    // Resetting to -1 marks that no finger is down; a later move without a press
                    // compares against -1.
                    browser_y = -1;
                    browser_x = -1;
                    break;
                case WM_MOUSEMOVE:
                    // Find the difference between the x/y position of the last
                    // mouse left-click and the mouse move.
                    // if it's at least a hundredth of the height and the
                    // horizontal movement is small, we
                    // assume the user is trying to scroll
                    if (Math.Abs(y - browser_y) >= this.ClientRectangle.Height / 100)
                    {
                        // Only mostly vertical drags scroll: on a 240-pixel-wide control the
                        // sideways drift must stay under 24 pixels.
                        if (Math.Abs(x - browser_x) < this.ClientSize.Width / 10)
                        {
                            if (y - browser_y > 0)
                            {
                                // A downward drag pulls the content down, so the page scrolls up.
                                SendMessage(this.pieHandle, WM_VSCROLL, SB_LINEUP, IntPtr.Zero);
                                // Lets the scroll repaint before the next move is handled, so the
                                // page follows the finger.
                                Application.DoEvents();
                                // Moving the anchor to the current point makes each later move
                                // measured from here, one line per step.
                                browser_y = y;
                                // Consumed here so the browser does not also treat the drag as a
                                // text selection or click.
                                return IntPtr.Zero;
                            }
                            else
                            {
                                SendMessage(this.pieHandle, WM_VSCROLL, SB_LINEDOWN, IntPtr.Zero);
                                Application.DoEvents();
                                browser_y = y;
                                return IntPtr.Zero;
                            }

                        }
                    }
                    break;
            }

            // Messages we don't handle or we handle but we want to default
            // processing too are passed to the
            // previous window procedure.
            return CallWindowProc(this.prevWndProcF, hwnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Walks the window tree depth-first, children before the next sibling, until a window with
        /// the given class name turns up, compared case-insensitively. Returns zero when the walk
        /// runs out.
        /// </summary>
        protected nint FindChildWindowByParent(string strChildClassName,
           nint hWndTopLevel)
        {
            // Find the child window by searching through the child windows
            // of the passed-in window handle until we locate one with
            // the specified class name.

            bool bFound = false;
            nint hWndTemp = IntPtr.Zero;
            nint hWndPrevious = IntPtr.Zero;
            // Class names longer than 31 characters are cut short and will not match.
            char[] sbClassName = new char[32];

            do
            {
                if (IntPtr.Zero == hWndTemp)
                    // Get the first child window.
                    hWndTemp = GetWindow(hWndTopLevel,
                              (uint)GetWindowFlags.GW_CHILD);
                else
                {
                    // Save the previous window in case GetWindow fails.
                    hWndPrevious = hWndTemp;

                    // Get the child of the current window.
                    hWndTemp = GetWindow(hWndTemp,
                              (uint)GetWindowFlags.GW_CHILD);

                    // After a leaf, only its next sibling is tried, so the walk never climbs back
                    // to a parent's siblings and may miss deeper matches.
                    if (IntPtr.Zero == hWndTemp)
                        // There is no child, so get the next
                        // window after the previous one.
                        hWndTemp = GetWindow(hWndPrevious,
                             (uint)GetWindowFlags.GW_HWNDNEXT);
                }

                // Validate the window handle
                if (IntPtr.Zero == hWndTemp)
                    break;

                // Get the child window's class name.
                GetClassName(hWndTemp, sbClassName, sbClassName.Length);

                string strWindowClassName = new string(sbClassName);
                // GetClassName zero-terminates what it writes, so everything from the first zero
                // is dropped.
                strWindowClassName = strWindowClassName.Substring(0, strWindowClassName.IndexOf('\0'));
                // if the class name matches the class name of the window
                // we are trying to find, bFound is set to 'true' and we
                // exit the do..while loop
                bFound = (strWindowClassName.ToLower() == strChildClassName.ToLower());
            }
            while (!bFound);

            return hWndTemp;
        }

        // Retrieves the low word of the specified value
        private short LoWord(int dw)
        {
            return (short)(dw & 0xffff);
        }

        // Retrieves the high word of the specified value
        private short HiWord(int dw)
        {
            // The arithmetic shift keeps the sign, matching the cast to short.
            return (short)(dw >> 16);
        }

    }
}
