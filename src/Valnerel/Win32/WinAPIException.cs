/*
 * An exception carrying a Win32 error code, whose message gets " Error N (0xHEX)" appended, e.g.
 * the message "Open" with code 5 becomes "Open Error 5 (0x5)".
 */
using System;
using System.Globalization;
using Valnerel.Controls;
using Valnerel.Controls.Browser;
namespace Valnerel.Win32
{
    public class WinAPIException : Exception
    {
        private int win32Error;
        /// <summary>
        /// Reads the last error at construction, so it must be created right after the failing
        /// native call, before another call replaces it.
        /// </summary>
        public WinAPIException(string Message) :
            this(Message, MarshalEx.GetLastWin32Error())
        {
        }
        /// <summary>
        /// Only the message is taken; Win32Error is 0 and the original exception is not kept as
        /// InnerException.
        /// </summary>
        public WinAPIException(Exception ex) :
            base(ex.Message)
        {
            win32Error = 0;
        }
        public WinAPIException(string Message, int ErrorCode) :
            base(Message + " " + GetErrorMessage(ErrorCode))
        {
            win32Error = ErrorCode;
        }
        public int Win32Error
        {
            get { return win32Error; }
        }
        internal static string GetErrorMessage(int ErrNo)
        {
            return string.Format(CultureInfo.CurrentCulture,
               "Error {0} (0x{0:X})", ErrNo);
        }
    }
}
