/*
 * Managed mirrors of the shell notification structures, flags and codes, plus the spinner click
 * delegate. SHNOTIFICATIONDATA describes one notification and embeds two SOFTKEYNOTIFY entries,
 * each holding a SoftKeyCommand; NotificationHeader is what comes back for that notification, with
 * code telling which ShellNotifyCode event occurred. C# structs are laid out sequentially by
 * default, so the order and types of every field must match the native layout one for one.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valnerel.Controls
{
    /// <summary>
    /// Handler signature for spinner clicks, taking the sender and a SpinnerClickEventArgs.
    /// </summary>
    public delegate void SpinnerClickEventHandler(object sender, SpinnerClickEventArgs e);

    internal enum ShellNotifyPriority : int
    {
        INFORM = 0x1b1,
        ICONIC = 0,
    }

    /// <summary>
    /// Separate bits, combined with OR into SHNOTIFICATIONDATA.grfFlags.
    /// </summary>
    [Flags]
    internal enum ShellNotifyFlags : int
    {
        STRAIGHTTOTRAY = 0x0001,
        CRITICAL = 0x0002,
        FORCEMESSAGE = 0x0008,
        DISPLAYON = 0x0010,
        SILENT = 0x0020,
        TITLETIME = 0x0080,
        SPINNERS = 0x0100,
        SHNF_ALERTONUPDATE = 0x200,
    }

    /// <summary>
    /// Single-bit values that can be OR-ed into one mask, each naming one part of a notification.
    /// </summary>
    internal enum SHNUM : int
    {
        PRIORITY = 0x1,
        DURATION = 0x2,
        ICON = 0x4,
        Html = 0x8,
        TITLE = 0x10,
        SOFTKEYS = 0x20,
        TODAYKEY = 0x40,
        TODAYEXEC = 0x80,
        SoftKeyCmds = 0x100,
        FLAGS = 0x200,
    }

    /// <summary>
    /// Values seen in NotificationHeader.code; a code outside this list still fits the int-based
    /// enum and shows as a plain number.
    /// </summary>
    internal enum ShellNotifyCode : int
    {
        LINKSEL = -1000,
        DISMISS = -1001,
        SHOW = -1002,
        NAVPREV = -1003,
        NAVNEXT = -1004,
    }

    [Flags]
    public enum SoftKeyType : uint
    {
        /// <summary>
        /// Dismiss is zero, so it is present in every combination and HasFlag(Dismiss) is always
        /// true; the other members are separate bits, Disabled being 8.
        /// </summary>
        Dismiss = 0,
        Hide = 1,
        StayOpen = 2,
        Submit = 4,
        Disabled = 1 << 3,
    }

    internal struct SoftKeyCommand
    {
        public uint CommandId;                  // key command
        public uint grfFlags;                   // notification flags
    }

    internal struct NotificationHeader
    {
        public IntPtr hwndFrom;
        public int idFrom;
        public ShellNotifyCode code;

        public int lParam;               // lParam from SHNOTIFICATIONDATA for notification in question. This can be the app's own value
        public int dwReturn;            // app's chance (SHN_PAGECHANGE only)

        // SHNN_LINKSEL only
        public IntPtr union1;    // .union.pszHREF == (public char *)union1

        // SHNN_SHOW only
        public int union2;       // .union.psce == (CEOID*)union2
    }

    internal struct SOFTKEYNOTIFY
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszTitle;				    // Title text for the softkey
        public SoftKeyCommand Command;		    // SHNN_LINKSEL to send when softkey selected
    }

    internal struct SHNOTIFICATIONDATA
    {
        public int cbStruct;                // set to size of structure
        public int Id;                      // notification ID -- open to differentiate multiple notifications from the same NotificationHandler
        public ShellNotifyPriority npPriority;  // notification priority
        public int csDuration;              // time (sec) before notification is dismissed
        public IntPtr hicon;                // icon to display
        public ShellNotifyFlags grfFlags;   // display flags
        public Guid clsid;                  // notification handler to use

        // OPTIONAL elements - leave out with SHNF_NODISPLAY and SHNF_SEMIMODAL
        public IntPtr hwndSink;			    // destination of all SHN commands from this notification - can be 0 if not required
        /// <summary>
        /// LPTStr marshals the string at the platform's default character width, which is Unicode
        /// on Windows CE.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Html;					// must stay valid until notification is dismissed
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszTitle;				    // item title - duplicated if non-0
        public int lParam;			            // application-specific data, passed back in SHNN_LINKSEL and as LPARAM element of SHNF_EXTERNALSINK shortcuts

        /// <summary>
        /// Embedded by value, so each soft key's title pointer and command sit inline inside this
        /// struct.
        /// </summary>
        public SOFTKEYNOTIFY leftSoftKey;		// left soft key
        public SOFTKEYNOTIFY rightSoftKey;		// right soft key

        // for new Today plug-in highlights only
        // - both these are pre-processed for magic keywords (e.g. ITEM1, INSPECTOR, #APPT#MeetingPlace#1#2003-02-20, #DIALOG#AppName#Arg1...)
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszTodaySK;				// fast key to trigger item selection (first item on plug-in only)
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszTodayExec;// shell execute to launch on item selection
    }
}
