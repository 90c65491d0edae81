/*
 * A list item that renders a FriendInformation value. It draws a highlight when selected, then the
 * picture, a coloured status dot, the name and the status text, all placed with the parent
 * control's column offsets and font heights. Value must be a FriendInformation, because Render
 * casts it unchecked.
 */
using System;
using System.Drawing;
using Valnerel.Controls;
using Valnerel.Types;

namespace Valnerel
{
    public class KListItem : KListControl.IKListItem, IDisposable
    {
		private StringFormat m_stringFormat = new StringFormat();
		private KListControl m_parent;
		private Rectangle m_bounds;
		private string m_text;
		private object m_value;
		private bool m_selected = false;

		private int m_x = -1;
		private int m_y = -1;

		public KListItem(KListControl parent, string text, object value)
		{
			m_parent = parent;
			m_text = text;
			m_value = value;
			m_stringFormat.Alignment = StringAlignment.Near;
			m_stringFormat.LineAlignment = StringAlignment.Center;
		}
        #region IKListItem Members

		public virtual void Dispose()
		{
			m_parent = null;
		}

		public bool Selected
		{
			get { return m_selected; }
			set
			{
				m_selected = value;
			}
		}

		public string Text
		{
			get { return m_text; }
			set { m_text = value; }
		}

		public object Value
		{
			get { return m_value; }
			set {m_value = value;}
		}
		
		public KListControl Parent
		{
			get { return m_parent; }
			set { m_parent = value; }
		}

		public Rectangle Bounds
		{
			get { return m_bounds; }
			set { m_bounds = value; }
		}

		public int XIndex { get { return m_x; } set { m_x = value; } }
		public int YIndex { get { return m_y; } set { m_y = value; } }

		public virtual void Render(Graphics g, Rectangle bounds)
		{
			FriendInformation info = (FriendInformation)Value;
			Color text;
			
			if (m_selected)
			{
				// The fill starts one pixel below the top and is one pixel shorter, which leaves
				// the top pixel row of the item unpainted.
				g.FillRectangle(SystemBrushes.Highlight, bounds.X, bounds.Y + 1, bounds.Width, bounds.Height - 1);
				// On a highlighted row, the text colour is derived from the highlight colour
				// instead of the parent's ForeColor.
				text = KListControl.CalcTextColor(SystemColors.Highlight);
			}
			else
				text = m_parent.ForeColor;

			if (info.Picture != null)
				g.DrawImage(info.Picture, bounds.X + m_parent.Column1Left, bounds.Y + m_parent.picTop);

			// The dot is green for Online, red for Offline and light gray for any other status;
			// ellip sets its diameter.
			g.FillEllipse(((info.ChatStatus == ChatStatus.Online) ? Brushes.LawnGreen : ((info.ChatStatus == ChatStatus.Offline) ? Brushes.Red : Brushes.LightGray)),
				bounds.X + m_parent.Column2Left, bounds.Y + 7, m_parent.ellip, m_parent.ellip);

			SolidBrush textBrush = new SolidBrush(text);
			// The name is drawn 19 px right of the second column, past the status dot. Its X is
			// not offset by bounds.X.
			g.DrawString(info.Name, m_parent.UserFont, textBrush, m_parent.Column2Left + 19, bounds.Y + m_parent.picTop);
			
			// Status text sits below the name line, userFontHeight + 2 down, and gets the rest of
			// ItemHeight and the width right of the second column.
			Rectangle textbounds = new Rectangle(bounds.X + m_parent.Column2Left, 
                bounds.Y + m_parent.userFontHeight + 2, bounds.Width - m_parent.Column2Left, m_parent.ItemHeight - m_parent.userFontHeight - 2);
			g.DrawString(info.StatusText, m_parent.StatusFont, textBrush, textbounds);	
			// A new brush is created on each render, so it is disposed here.
			textBrush.Dispose();
			return;
		}
		#endregion
	}
}
