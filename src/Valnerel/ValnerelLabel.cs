/*
 * A control that draws its Text on the left and an underlined "Donate" link on the right. On mouse
 * down, selectLink becomes 0 or 1 depending on whether the click lands past the measured text
 * width, and that value indexes the links array. TextWidth is measured again whenever Text
 * changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valnerel
{
    public class ValnerelLabel : Control
    {
		private const int Column1Left = 5;

        public ValnerelLabel()
		{
			Graphics g = CreateGraphics();
			// fontHeight is the height of one line of the control font plus 2 px.
			fontHeight = (int)g.MeasureString("A", Font).Height + 2;
			g.Dispose();
		}

		private int fontHeight;

		public int FontHeight { get { return fontHeight; } }

		int Column2Left = 5;
		int itemTop = 1;


		public int selectLink = 0;

		public string[] links = new string[] { @"http://m.facebook.com/inbox/", @"https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID" };
		private int TextWidth;
		private string linkText = "Donate";
		protected override void OnMouseDown(MouseEventArgs e)
		{
			selectLink = 0;
			// With TextWidth 80, a click at X 90 sets selectLink to 1, and a click at X 40 leaves
			// it at 0.
			if (e.X > TextWidth)
				selectLink = 1;
		}

		protected override void OnTextChanged(EventArgs e)
		{
			using (Graphics g = CreateGraphics())
			TextWidth = (int)g.MeasureString(Text, Font).Width;
			base.OnTextChanged(e);
			Invalidate();
		}


		protected override void OnPaint(PaintEventArgs e)
		{
			using (SolidBrush back = new SolidBrush(BackColor))
				e.Graphics.FillRectangle(back, ClientRectangle);
			using (SolidBrush fore = new SolidBrush(ForeColor))
				e.Graphics.DrawString(Text, Font, fore, Column2Left, itemTop);

			if (linkText.Length > 0)
				using (SolidBrush fore = new SolidBrush(ForeColor))
				using (Font underline = new Font(Font.Name, Font.Size, FontStyle.Underline))
					e.Graphics.DrawString(linkText, underline, fore, ClientRectangle.Width - e.Graphics.MeasureString(linkText, Font).Width - 10, itemTop);
		}
    }
}
