/*
 * A list item that draws one chat message held in a chatItem value. Setting Bounds stacks the item
 * directly below the previous row and sizes it to lineSpan lines. Render draws a divider, the user
 * name and the time when the item starts a new user/time group, then the message text below that.
 * The parent and a chatItem Value must be set before Bounds is assigned, because the setter reads
 * both.
 */
using System;
using System.Drawing;
using Valnerel.Controls;

namespace Valnerel
{
    public class KChatItem : KListControl.IKListItem, IDisposable
    {
		private StringFormat m_stringFormat = new StringFormat();
		private KChatControl m_parent;
		private Rectangle m_bounds;
		private string m_text;
		private object m_value;
		private bool m_selected = false;

		private int m_x = -1;
		private int m_y = -1;

		public KChatItem(KChatControl parent, string text, object value)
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
			set { m_selected = value; }
		}

		public string Text
		{
			get { return m_text; }
			set { m_text = value; }
		}

		public object Value
		{
			get { return m_value; }
			set { m_value = value; }
		}
		
		public KListControl Parent
		{
			get { return m_parent; }
			set { m_parent = (KChatControl)value; }
		}

		public Rectangle Bounds
		{
			get { return m_bounds; }
			set
			{
				m_bounds = value;
				// A nonzero Y is replaced by the bottom of the row above, so rows of different
				// heights stack without gaps. For example, a row above at Y 30 with height 45
				// places this row at Y 75. This step reads row YIndex - 1.
				if (m_bounds.Y != 0) m_bounds.Y = m_parent[0, YIndex - 1].Bounds.Y + m_parent[0, YIndex - 1].Bounds.Height;
				// Height is lineSpan times the line height, so 3 lines at 15 px give 45 px,
				// including any header line.
				m_bounds.Height = ((chatItem)m_value).lineSpan * m_parent.ItemHeight; 
			}
		}

		public int XIndex { get { return m_x; } set { m_x = value; } }
		public int YIndex { get { return m_y; } set { m_y = value; } }

		public virtual void Render(Graphics g, Rectangle bounds)
		{
			chatItem chat = (chatItem)Value;
			int acc = 0;
			if (chat.user != null && chat.user != "")
			{
				if ((YIndex == 0) || (chat.time != ((chatItem)m_parent[0, YIndex - 1].Value).time) || (chat.user != ((chatItem)m_parent[0, YIndex - 1].Value).user))
				{
					g.DrawLine(Pens.DarkGray, bounds.X, bounds.Y, bounds.Width, bounds.Y);
					// User strings containing "Me:" are drawn in gray, and every other user is
					// drawn in sky blue.
					g.DrawString(chat.user, m_parent.NameFont, ((chat.user.IndexOf("Me:") != -1) ? Brushes.DarkGray : Brushes.DeepSkyBlue), bounds.X, bounds.Y);
					// The time is right-aligned, ending 5 px before the right edge, measured in
					// the time font.
					g.DrawString(chat.time, m_parent.TimeFont, Brushes.DarkGray, bounds.Width - g.MeasureString(chat.time, m_parent.TimeFont).Width - 5, bounds.Y);
					acc += m_parent.ItemHeight;
				}
			}
			// The message area starts below the header when one was drawn, since acc holds that
			// header height. Its X comes from the stored Bounds rather than from the bounds
			// argument.
			Rectangle textbounds = new Rectangle(Bounds.X, bounds.Y + acc, bounds.Width, bounds.Height - acc);

			g.DrawString(chat.msg, m_parent.UserFont, Brushes.Black, textbounds);	
			return;
		}
		#endregion

	}
	public class chatItem
	{
		public chatItem()
		{}
		public chatItem(string Msg, string User, string Time, int LineSpan)
		{
			msg = Msg;
			time = Time;
			user = User;
			lineSpan = LineSpan;
		}

		public string msg;
		public string user;
		public string time;
		public int lineSpan;

	}
}
