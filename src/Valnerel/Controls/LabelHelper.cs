/*
 * Measures wrapped text height through native GDI calls on a Graphics device context.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Valnerel.Controls
{
    public static class LabelHelper
    {
        internal static class Api
        {

            /// <summary>
            /// DT_CALCRECT makes DrawText only compute the rectangle and not draw; DT_WORDBREAK
            /// wraps lines at the rectangle's width.
            /// </summary>
            public static readonly int DT_CALCRECT = 0x00000400;
            public static readonly int DT_WORDBREAK = 0x00000010;

            [DllImport("coredll.dll")]
            public static extern int DrawText(IntPtr hdc, string lpStr, int nCount, ref Rect lpRect, int wFormat);

            [DllImport("coredll.dll")]
            public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

            [DllImport("coredll.dll")]
            public static extern int DeleteObject(IntPtr obj);

            public struct Rect
            {
                public Rect(Rectangle r)
                {
                    Left = r.Left;
                    Top = r.Top;
                    Bottom = r.Bottom;
                    Right = r.Right;
                }

                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }
        }

        /// <summary>
        /// Keeps the given width, lets DrawText extend Bottom to fit the wrapped text and returns
        /// Bottom minus Top. The original font is selected back before the created one is deleted,
        /// and the DC is released last. A null text throws at text.Length.
        /// </summary>
        public static int TextHeightForWidth(Font f, Rectangle r, Graphics g, string text)
        {
            Api.Rect lpRect = new Api.Rect(r);

            IntPtr hdc = g.GetHdc();
            IntPtr hFont = f.ToHfont();
            IntPtr hOrigFont = Api.SelectObject(hdc, hFont);

            //计算出文本的矩形
            int wFormat = Api.DT_WORDBREAK | Api.DT_CALCRECT;
            Api.DrawText(hdc, text, text.Length, ref lpRect, wFormat);

            Api.SelectObject(hdc, hOrigFont);
            Api.DeleteObject(hFont);
            g.ReleaseHdc(hdc);

            return lpRect.Bottom - lpRect.Top;

        }
    }
}
