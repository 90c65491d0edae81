using System;
using System.Windows.Forms;

namespace Valnerel.Win32
{
    public static class Win32Window
    {
        private const int SW_MINIMIZE = 6;

        /// <summary>
        /// Shows one of the program's windows as nCmdShow asks; SW_MINIMIZE minimizes it.
        /// </summary>
        public static void ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form != null && nCmdShow == SW_MINIMIZE)
                form.WindowState = FormWindowState.Minimized;
        }
    }
}
