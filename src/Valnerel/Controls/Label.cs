/*
 * Single-line text control that fills its background and draws Text at a fixed offset. Setting
 * Font resizes the control to fit one line.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Valnerel.Controls
{
    public class Label:Control 
    {
        private int fontHeight;
        public int FontHeight { get { return fontHeight; } }

        public override Font Font
        {
            get
            {
                return base.Font;
            }
            set
            {
                base.Font = value;
                // Measures "A" in the new font and adds 2 pixels, truncating. For example, 13.6
                // becomes 15, and that becomes both FontHeight and the control's Height.
                Graphics graph = this.CreateGraphics();
                SizeF size = graph.MeasureString("A", this.Font);
                fontHeight = (int)(size.Height+2);
                graph.Dispose();
                this.Height = fontHeight;
            }
        }
        public int selectLink;
        public Label()
        {
        }

        int Column2Left = 5;
        private const int Column1Left = 5;
        int itemTop = 1; 

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Repaints at once, since OnPaint draws Text directly.
            Invalidate();
        }


        /// <summary>
        /// Draws at (5, 1) with no wrapping, so longer text is cut off at the control's edge.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush back = new SolidBrush(this.BackColor))
                e.Graphics.FillRectangle(back, this.ClientRectangle);
            // 画名字
            using (SolidBrush fore = new SolidBrush(ForeColor))
                e.Graphics.DrawString(Text, Font, fore, Column2Left, itemTop);
        }
                    
        

    }
}
