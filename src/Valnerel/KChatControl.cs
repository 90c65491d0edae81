/*
 * A chat view built on the list control. The constructor measures fonts. AddChatItem works out how
 * many text lines a message needs, including one extra header line when the user or time changes.
 * It stores that count in a chatItem, and AddItem wraps it in a KChatItem, puts it in the next
 * slot and scrolls to the end. KChatItem later uses that line count to size and stack rows.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Valnerel.Controls;
using Valnerel.Types;

namespace Valnerel
{
    public class KChatControl : KListControl
    {
		public Font TimeFont;
		public Font NameFont;
		public int NameFontHeight;

		public KChatControl() : base()
		{
			Graphics g = CreateGraphics();
			UserFont = new Font(Font.Name, 9, FontStyle.Regular);
			TimeFont = new Font(Font.Name, 7, FontStyle.Regular);
			NameFont = new Font(Font.Name, 7, FontStyle.Bold);
			// The height of one 9pt line becomes ItemHeight, so each row's height is a whole
			// number of text lines.
			userFontHeight = (int)g.MeasureString("A", UserFont).Height;
			NameFontHeight = (int)g.MeasureString("A", NameFont).Height;
			ItemHeight = userFontHeight;
			g.Dispose();
		}

		public void AddChatItem(string Msg, string User, string Time)
		{
			Rectangle textbounds = new Rectangle(ClientRectangle.X, ClientRectangle.Y, ClientRectangle.Width - 2, ClientRectangle.Height);
			int lineCount = 0;
			if (User != null && User != "")
			{
				// A header line is counted when the list is empty, or when the time or the user
				// differs from the item in row Count - 1; the same rule decides whether
				// KChatItem.Render draws a header.
				if (Count == 0 || (Time != ((chatItem)this[0, Count - 1].Value).time) || (User != ((chatItem)this[0, Count - 1].Value).user))
				{
					lineCount++;
				}
			}
			using (Graphics g = CreateGraphics())
				lineCount += CFMeasureString.MeasureString(g, Msg, textbounds, false).Height / userFontHeight;
			AddItem(null, new chatItem(Msg, User, Time, lineCount));
		}

		public void AddItem(string text, object value)
		{
			if (Layout == KListLayout.Grid)
				throw new NotSupportedException("List is not in grid mode");
			KChatItem item = new KChatItem(this, text, value);
			// In horizontal layout, items go along column indices at row 0; otherwise they stack
			// down column 0, taking the current length of column 0 as the row index.
			item.XIndex = Layout == KListLayout.Horizontal ? m_items.Count : 0;
			item.YIndex = Layout == KListLayout.Horizontal ? 0 : (m_items.ContainsKey(0) ? m_items[0].Count : 0);
			AddItem(item);
			scrollToEnd();
			return;
		}
    }
}
