/*
 * Declares the native AlphaBlend and GetDC entry points from coredll.dll; if an entry point cannot
 * be bound, the call throws, and Tabs catches that to draw opaquely instead.
 */
using System;
using System.Runtime.InteropServices;

namespace AlphaExample
{
    public class PlatformAPIs
    {
        [DllImport("coredll.dll")]
        public static extern int AlphaBlend(
            IntPtr hdcDest,
            int xDest, int yDest, int cxDest, int cyDest,
            IntPtr hdcSrc,
            int xSrc, int ySrc, int cxSrc, int cySrc,
            BlendFunction blendFunction);

        [DllImport("coredll.dll")]
        public static extern IntPtr GetDC(IntPtr ptr);
    }
}
