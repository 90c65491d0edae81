using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valnerel
{
	/// <summary>
	/// Measures the size text takes when word-wrapped to a rectangle's width. There is no font
	/// argument: the text is measured in the default font at 9 pt, the font the chat lists draw
	/// their messages in. The flag is passed false by every caller and is not read.
	/// </summary>
	public static class CFMeasureString
	{
		public static Size MeasureString(Graphics g, string text, Rectangle bounds, bool flag)
		{
			Font font = new Font(Control.DefaultFont.Name, 9, FontStyle.Regular);
			SizeF size = g.MeasureString(text, font, bounds.Width);
			font.Dispose();
			return new Size((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
		}
	}
}
