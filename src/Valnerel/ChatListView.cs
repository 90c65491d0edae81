/*
 * Shows chat messages as a list that scrolls by text line rather than by item. AddChatItem counts
 * each message's wrapped lines, plus one when a new user or time starts a header, and adds them to
 * totalLines, which the base class uses as the scroll maximum. OnPaint sums those line spans to
 * find where drawing starts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valnerel
{
	internal class ChatListView : OwnerDrawnList
	{
		const int Column1Left = 5;
		int Column2Left = 0;
		int userFontHeight;
		int NameFontHeight;
		Font UserFont;	
		Font TimeFont;
		Font NameFont;

		public bool drawImages = true;

		public ChatListView() : base()
		{
			// Starting at 0 instead of the base's -1 makes ppaint use totalLines as the scroll
			// maximum, so the scroll bar counts text lines rather than items.
			this.totalLines = 0;

			Graphics g = CreateGraphics();

			// Create the fonts we need
			UserFont = new Font(Font.Name,9,FontStyle.Regular);
			TimeFont = new Font(Font.Name,7,FontStyle.Regular);
			NameFont = new Font(Font.Name,7,FontStyle.Bold);
			userFontHeight = (int)g.MeasureString("A", UserFont).Height;
			NameFontHeight = (int)g.MeasureString("A", NameFont).Height;
			this.ItemHeight = userFontHeight;


			g.Dispose();
		}


		/// <summary>
		/// Jumps to the bottom, where the last added message is, and only when the scroll bar is
		/// shown.
		/// </summary>
		public void EnsureVisible()
		{
			// Scroll screen to make sure the item is visible if it is not
			if (this.VScrollBar.Visible)
				this.VScrollBar.Value = this.VScrollBar.Maximum;
		}

		#region overrides
		public void clicked(KeyEventArgs e)
		{
			base.OnClick(e); 
		}

		public int AddChatItem(string Msg, string User, string Time)
		{
			Rectangle R = this.ClientRectangle;
			
				R= new Rectangle(R.X, this.ClientRectangle.Y, this.ClientRectangle.Width - this.VScrollBar.Width - 2, this.ClientRectangle.Height);
			int lineCount = 0;

			// A header line is counted when the user is non-empty and this is the first item or
			// its time or user differs from the last one; OnPaint applies the same test when it
			// draws headers.
			if (User != null)
				if (User != "")
					if (items.Count == 0 || (Time !=  ((chatItem)items[items.Count - 1]).time | User != ((chatItem)items[items.Count - 1]).user))
						lineCount++;

			using (Graphics g = this.CreateGraphics())
				lineCount += Valnerel.CFMeasureString.MeasureString(g,Msg, R,false).Height /  userFontHeight;

				totalLines += lineCount;

				return items.Add(new chatItem(Msg, User, Time, lineCount));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (Items == null) return; // Just checking to make sure nothing is null

			Graphics g = Graphics.FromImage(this.OffScreen);
			using (SolidBrush back = new SolidBrush(this.BackColor))
				g.FillRectangle(back, ClientRectangle);

			int top = 0, thisLineSpan = 0, curLine = 0;
			for (int i = 0; i < VScrollBar.Value + DrawCount; i++)
			{
				if (i >= Items.Count) // this should never happen but jsut in case
					break;


				// Items are skipped until the running line total passes the scroll value; with
				// spans 2, 3 and 1 and a value of 3, the first item is skipped and the second and
				// third are drawn.
				curLine += ((chatItem)items[i]).lineSpan;

				if (!VScrollBar.Visible || curLine > VScrollBar.Value)
				{

					lock (Items)
					{
						// Start a new item
						chatItem cI =  (chatItem)items[i];
						Color FG = this.ForeColor;
						thisLineSpan = cI.lineSpan;

						if (cI.user != null && cI.user != "")
							if (i == 0 || (cI.time !=  ((chatItem)items[i-1]).time | cI.user != ((chatItem)items[i-1]).user))
							{
								g.DrawLine(Pens.DarkGray, 0, top + 2, this.ClientSize.Width - (VScrollBar.Visible ? VScrollBar.Width : 2), 
									top + 2);

								top += 4;

								g.DrawString(cI.user, NameFont, (cI.user.IndexOf("Me:") == -1 ? Brushes.DeepSkyBlue : Brushes.DarkGray), Column1Left, top);
								g.DrawString(cI.time, TimeFont, Brushes.DarkGray,
									this.ClientSize.Width - (VScrollBar.Visible ? VScrollBar.Width : 2) -  g.MeasureString(cI.time,TimeFont).Width - 5, top);

								top += NameFontHeight + 1;

								// The header used one of the lines counted in AddChatItem, so the
								// message box is one line shorter.
								thisLineSpan--;
							}


						Rectangle rect = ClientRectangle;
						Rectangle r = new Rectangle(rect.X + Column2Left, top,
							this.ClientRectangle.Width - Column2Left - (VScrollBar.Visible ? VScrollBar.Width : 2), userFontHeight * thisLineSpan);
						g.DrawString(cI.msg, UserFont, Brushes.Black, r);

						top += (thisLineSpan * userFontHeight);
					}
				}
			}

			e.Graphics.DrawImage(this.OffScreen, 0, 0);

			g.Dispose();
		}
		#endregion

	}

}
