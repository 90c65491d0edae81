using System.Runtime.InteropServices;

namespace Valnerel.Win32
{
    public static class MarshalEx
    {
        /// <summary>
        /// The error code of the last native call made with SetLastError.
        /// </summary>
        public static int GetLastWin32Error()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
