using System.Drawing;
using System.Drawing.Drawing2D;

namespace Gradient
{
    /// <summary>
    /// Fills a rectangle with a two-colour gradient.
    /// </summary>
    public static class GradientFill
    {
        public enum FillDirection
        {
            LeftToRight,
            TopToBottom
        }

        /// <summary>
        /// Fills rc from startColor at its top (or left) edge to endColor at its bottom (or right) edge.
        /// An empty rectangle draws nothing.
        /// </summary>
        public static bool Fill(Graphics gr, Rectangle rc, Color startColor, Color endColor, FillDirection fillDir)
        {
            if (rc.Width <= 0 || rc.Height <= 0)
                return false;
            LinearGradientMode mode = fillDir == FillDirection.TopToBottom ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal;
            using (LinearGradientBrush brush = new LinearGradientBrush(rc, startColor, endColor, mode))
            {
                gr.FillRectangle(brush, rc);
            }
            return true;
        }
    }
}
