/*
 * Calls into coredll.dll through platform invoke for two device effects. PlaySound is exposed as
 * declared, with combinable flags. SetVibrate fills an NLED_SETTINGS_INFO record for LED number
 * VibrateLed and passes it by reference to NLedSetDevice.
 */
using System;
using System.Runtime.InteropServices;

namespace Valnerel.Win32
{
    /// <summary>
    /// Device sound and vibration through coredll.
    /// </summary>
    public static class Core
    {
        /// <summary>
        /// Flags lets callers combine values, for example SND_FILENAME | SND_ASYNC to play a file
        /// without waiting for it to end.
        /// </summary>
        [Flags]
        public enum PlaySoundFlags
        {
            SND_ASYNC = 0x0001,
            SND_NOSTOP = 0x0010,
            SND_NOWAIT = 0x2000,
            SND_FILENAME = 0x20000,
        }

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern bool PlaySound(string pszSound, IntPtr hmod, PlaySoundFlags fdwSound);

        private struct NLED_SETTINGS_INFO
        {
            public int LedNum;
            public int OffOnBlink;      // 0 off, 1 on, 2 blink
            public int TotalCycleTime;
            public int OnTime;
            public int OffTime;
            public int MetaCycleOn;
            public int MetaCycleOff;
        }

        private const int NLED_SETTINGS_INFO_ID = 2;
        private const int VibrateLed = 1;     // the LED number that drives the vibrator

        [DllImport("coredll.dll")]
        private static extern bool NLedSetDevice(int nDeviceId, ref NLED_SETTINGS_INFO pInput);

        /// <summary>
        /// Turns the vibrator on or off.
        /// </summary>
        public static void SetVibrate(bool on)
        {
            // Only LedNum and OffOnBlink are set; the timing fields keep their zero default,
            // because only a steady on or off is requested.
            NLED_SETTINGS_INFO info = new NLED_SETTINGS_INFO();
            info.LedNum = VibrateLed;
            info.OffOnBlink = on ? 1 : 0;
            NLedSetDevice(NLED_SETTINGS_INFO_ID, ref info);
        }
    }
}
