/*
 * Managed copies of Win32 window constants: GetWindow relations, SetWindowPos insert-after values
 * and flags, window style bits, GetWindowLong indices, HTML control option flags, and the NMHDR
 * header that starts every WM_NOTIFY payload.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;
using Valnerel.Controls.Browser;
using NetServ.Net.Json;
namespace Valnerel.Win32
{
    public enum WindowRelation
    {
        HWNDFIRST = 0,
        HWNDLAST = 1,
        HwndNext = 2,
        HwndPrev = 3,
        OWNER = 4,
        CHILD = 5
    }

    /// <summary>
    /// Sequential layout keeps the fields in native order so a notification pointer can be
    /// marshalled onto this struct; NotificationHeader in the controls begins with the same three
    /// fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NMHDR
    {
        public IntPtr hwndFrom;
        public int idFrom;
        public int code;
    }
    /// <summary>
    /// TOP and BOTTOM are 0 and 1; the negative members, such as TOPMOST at -1, are special values
    /// cast to a window handle rather than real windows.
    /// </summary>
    public enum WindowZOrder
    {
        TOP = 0,
        BOTTOM = 1,
        TOPMOST = -1,
        NOTOPMOST = -2,
        MESSAGE = -3,
    }
    /// <summary>
    /// Independent bits, combined with OR into one option value.
    /// </summary>
    [Flags]
    internal enum HtmlOptions
    {
        NOFITTOWINDOW = 0x00000001,
        CONTEXTMENU = 0x00000002,
        CLEARTYPE = 0x00000004,
        NOSCRIPTING = 0x00000008,
        INTEGRALPAGING = 0x00000010,
        NOSCROLL = 0x00000020,
        NOIMAGES = 0x00000040,
        NOSOUNDS = 0x00000080,
        NOACTIVEX = 0x00000100,
        NOSELECTION = 0x00000200,
        NOFOCUSRECT = 0x00000400                
    }

    [Flags]
    public enum WindowPositionFlags
    {
        NOSIZE = 0x0001,
        NOMOVE = 0x0002,
        NOZORDER = 0x0004,
        NOREDRAW = 0x0008,
        NOACTIVATE = 0x0010,
        FRAMECHANGED = 0x0020,
        SHOWWINDOW = 0x0040,
        HIDEWINDOW = 0x0080,
        NOCOPYBITS = 0x0100,
        NOOWNERZORDER = 0x0200,
        NOSENDCHANGING = 0x0400,
        /// <summary>
        /// DRAWFRAME and NOREPOSITION are aliases carrying the same bits as FRAMECHANGED and
        /// NOOWNERZORDER.
        /// </summary>
        DRAWFRAME = FRAMECHANGED,
        NOREPOSITION = NOOWNERZORDER,
        DEFERERASE = 0x2000,
        ASYNCWINDOWPOS = 0x4000
    }

    [Flags]
    public enum WindowStyles
    {
        BORDER = 0x00800000,
        /// <summary>
        /// Composite members are OR-ed from their parts, e.g. CAPTION is BORDER | DLGFRAME, which
        /// is 0x00C00000.
        /// </summary>
        CAPTION = BORDER | DLGFRAME,
        CHILD = 0x40000000,
        CHILDWINDOW = CHILD,
        CLIPSIBLINGS = 0x04000000,
        DISABLED = 0x08000000,
        DLGFRAME = 0x00400000,
        GROUP = 0x00020000,
        HSCROLL = 0x00100000,
        ICONIC = 0x00100001,
        MAXIMIZE = 0x00100002,
        MAXIMIZEBOX = 0x00020000,
        MINIMIZE = 0x00020001,
        MINIMIZEBOX = 0x00010000,
        OVERLAPPED = CAPTION,
        OVERLAPPEDWINDOW = OVERLAPPED,
        /// <summary>
        /// unchecked is needed because 0x80000000 exceeds int.MaxValue and becomes a negative int.
        /// </summary>
        POPUP = unchecked((int)0x80000000),
        POPUPWINDOW = POPUP | BORDER | SYSMENU,
        SIZEBOX = THICKFRAME,
        SYSMENU = 0x00080000,
        TABSTOP = 0x00010000,
        THICKFRAME = 0x00040000,
        TILED = OVERLAPPED,
        TILEDWINDOW = CAPTION | SYSMENU,
        VISIBLE = 0x10000000,
        VSCROLL = 0x00200000
    }

    /// <summary>
    /// Negative indices select the system-defined window values rather than extra window bytes.
    /// </summary>
    public enum WindowLongIndex
    {
        WNDPROC = (-4),
        HINSTANCE = (-6),
        HWNDPARENT = (-8),
        STYLE = (-16),
        EXSTYLE = (-20),
        USERDATA = (-21),
        Id = (-12)
    }
}
