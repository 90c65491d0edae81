using System;
using System.Drawing;
using System.Windows.Forms;

using Valnerel.Types;

namespace Valnerel {
	/// <summary>
	/// Contacts list: one FriendInformation per row with picture, status dot, name and status text.
	/// </summary>
	internal class FriendListView : OwnerDrawnList {
		const int Column1Left = 5;
		int Column2Left = 60;
		int userFontHeight, statusFontHeight, statusFontWidth;
		int imageHeight = 50;
		int picTop = 3;
		int ellip = 11;
		Font UserFont;	
		Font StatusFont;
		public bool drawImages = true;



	// Constructor
		public FriendListView()
		{
			Graphics g = CreateGraphics();

			// Create the fonts we need
			UserFont = new Font(Font.Name,9,FontStyle.Regular);
			StatusFont = new Font(Font.Name,7,FontStyle.Regular);

			// measure the fonths we created so that we can auto calc the itemheight
			userFontHeight = (int)g.MeasureString("A", UserFont).Height;
			statusFontHeight = (int)g.MeasureString("A", StatusFont).Height;
			statusFontWidth = (int)g.MeasureString("A", StatusFont).Width;
			this.ItemHeight = 55; // defined by OwnerDrawnList

			// Screens of 240 pixels or less in either direction get smaller pictures, rows and
			// dots.
			if (Screen.PrimaryScreen.Bounds.Height > 240 && Screen.PrimaryScreen.Bounds.Width > 240)
			{}
			else
			{
			imageHeight = 25;
			Column2Left = 35;
			this.ItemHeight = imageHeight + 3; // defined by OwnerDrawnList
			picTop =  2;
			ellip = 6;
			}


			g.Dispose();
		}

		#region overrides
		/// <summary>
		/// Left empty so taps do not raise Click here; selection comes from the base mouse
		/// handling, and Enter or clicked() raise Click.
		/// </summary>
		protected override void OnClick(EventArgs e)
		{
			
		}

		public void clicked(KeyEventArgs e)
		{
			base.OnClick(e); 
		}

		protected override	void OnKeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Return:
						base.OnClick(e);
						break;
			}

			base.OnKeyDown(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (Items == null) return; // Just checking to make sure nothing is null

			Color FG;

			Graphics g = Graphics.FromImage(this.OffScreen);
			using (SolidBrush back = new SolidBrush(this.BackColor))
				g.FillRectangle(back, ClientRectangle);

			int top = 0;
			// Draws only the visible page, from the scroll value through DrawCount items.
			for (int i = VScrollBar.Value; i < VScrollBar.Value + DrawCount; i++)
			{
				if (i >= Items.Count) // this should never happen but jsut in case
					break;

				lock (Items)
				{

					if (i == SelectedIndex)
					{
						g.FillRectangle(SystemBrushes.Highlight,
						0, top,// X, Y
							this.ClientSize.Width - (VScrollBar.Visible ? VScrollBar.Width : 2),	// Width
							ItemHeight);																		// Height
						FG = CalcTextColor(SystemColors.Highlight);
					}
					else
						FG = this.ForeColor;

					// Draw border bottom
					g.DrawLine(Pens.DarkGray,
						1, top + ItemHeight, // X1, Y1
						this.ClientSize.Width - (VScrollBar.Visible ? VScrollBar.Width : 2), 
						top + ItemHeight);             // X2, Y2

					// Draw picture

					FriendInformation fInfo = ((FriendInformation)Items[i]);

					if (fInfo.Picture != null)
					{
						g.DrawImage(fInfo.Picture, Column1Left, top + picTop);
					}

					// Draw status color mark
					g.FillEllipse((
						fInfo.ChatStatus == ChatStatus.Online ? Brushes.LawnGreen :
						fInfo.ChatStatus == ChatStatus.Offline ? Brushes.Red :
						Brushes.LightGray), 
						Column2Left, top + 7, ellip, ellip);

					// Draw user name
					SolidBrush fgBrush = new SolidBrush(FG);
					g.DrawString(fInfo.Name, UserFont,
						fgBrush,
						Column2Left + 19, top + picTop);

					// Draw status message
					Rectangle rect = ClientRectangle;
					Rectangle r = new Rectangle(rect.X + Column2Left, top + userFontHeight + 2,
						this.ClientRectangle.Width - Column2Left - (VScrollBar.Visible ? VScrollBar.Width : 2), ItemHeight - userFontHeight - 2);
					g.DrawString(fInfo.StatusText, StatusFont,
						fgBrush, r);
					fgBrush.Dispose();

					top += ItemHeight;
				}
			}

			// Only the finished bitmap is copied to the screen, so the list never shows half
			// drawn.
			e.Graphics.DrawImage(this.OffScreen, 0, 0);

			g.Dispose();
		}
		#endregion

		/// <summary>
		/// Scrolls by the least amount that puts the index on screen, at the top edge or the bottom
		/// edge.
		/// </summary>
		public void EnsureVisible(int index)
		{
			// Scroll screen to make sure the item is visible if it is not
			if (index < this.VScrollBar.Value)
			{
				this.VScrollBar.Value = index;
			}
			else if (index >= this.VScrollBar.Value + this.DrawCount)
			{
				// Puts the item on the last visible row, e.g. index 12 with 5 rows shown gives
				// Value 8.
				this.VScrollBar.Value = index - this.DrawCount + 1;
			}
		}

	}

}
