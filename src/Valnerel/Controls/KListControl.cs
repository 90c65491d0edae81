using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Valnerel.Types;

namespace Valnerel.Controls
{
	/// <summary>
	/// Kinetic list (buddy list and chat list): its items draw themselves into an off-screen
	/// bitmap; a drag scrolls by pixels, a tap selects, a tap on the selected row (or clicked())
	/// clicks it, a tap on a group heading unfolds or folds it, and a wide sideways swipe is
	/// reported through HScroll. Items stack in column 0, one row under the other.
	/// </summary>
	public class KListControl : Control
	{
		public interface IKListItem
		{
			void Dispose();
			bool Selected { get; set; }
			string Text { get; set; }
			object Value { get; set; }
			KListControl Parent { get; set; }
			Rectangle Bounds { get; set; }
			int XIndex { get; set; }
			int YIndex { get; set; }
			void Render(Graphics g, Rectangle bounds);
		}

		public enum KListLayout { Vertical, Horizontal, Grid }

		protected Dictionary<int, List<IKListItem>> m_items = new Dictionary<int, List<IKListItem>>();
		private KListLayout m_layout = KListLayout.Vertical;
		private Bitmap offScreen;
		private int selectedIndex = -1;
		private int offset = 0;
		private bool updating = false;
		private bool pressed = false;
		private bool dragging = false;
		private Point down;
		private int lastY;

		public Font UserFont;
		public Font StatusFont;
		public int userFontHeight;
		public int ItemHeight = 55;
		public int Column1Left = 5;
		public int Column2Left = 60;
		public int picTop = 3;
		public int ellip = 11;

		public event EventHandler SelectedItemClicked;
		public event EventHandler SelectedItemChanged;
		// sender is the FriendList of the tapped heading
		public event EventHandler flItemClicked;
		public event EventHandler<Valnerel.HScrollEventArgs> HScroll;

		public KListControl()
		{
			Graphics g = CreateGraphics();
			UserFont = new Font(Font.Name, 9, FontStyle.Regular);
			StatusFont = new Font(Font.Name, 7, FontStyle.Regular);
			userFontHeight = (int)g.MeasureString("A", UserFont).Height;

			// Screens of 240 pixels or less in either direction get smaller pictures, rows and
			// dots.
			if (Screen.PrimaryScreen.Bounds.Height <= 240 || Screen.PrimaryScreen.Bounds.Width <= 240)
			{
				Column2Left = 35;
				ItemHeight = 28;
				picTop = 2;
				ellip = 6;
			}
			g.Dispose();
		}

		public new KListLayout Layout
		{
			get { return m_layout; }
		}

		public IKListItem this[int x, int y]
		{
			get { return m_items[x][y]; }
		}

		public IKListItem this[int index]
		{
			get { return m_items[0][index]; }
		}

		public int Count
		{
			get { return m_items.ContainsKey(0) ? m_items[0].Count : 0; }
		}

		public void AddItem(IKListItem item)
		{
			if (!m_items.ContainsKey(0))
				m_items.Add(0, new List<IKListItem>());
			item.XIndex = 0;
			item.YIndex = m_items[0].Count;
			m_items[0].Add(item);
			place(item.YIndex);
			if (!updating)
				Invalidate();
		}

		/// <summary>
		/// Adds a friend row, or a group heading for text "FriendList" with a FriendList value;
		/// returns the new row's index.
		/// </summary>
		public int AddItem(string text, object value)
		{
			if (text == "FriendList" && value is FriendList)
				AddItem(new GroupItem(this, (FriendList)value));
			else
				AddItem(new KListItem(this, text, value));
			return Count - 1;
		}

		public void Clear()
		{
			foreach (List<IKListItem> column in m_items.Values)
				foreach (IKListItem item in column)
					item.Dispose();
			m_items.Clear();
			selectedIndex = -1;
			if (!updating)
				scrollTo(offset);
		}

		public void BeginUpdate()
		{
			updating = true;
		}

		public void EndUpdate()
		{
			updating = false;
			scrollTo(offset);
		}

		public int SelectedIndex
		{
			get { return selectedIndex; }
			set
			{
				if (value == selectedIndex)
					return;
				if (SelectedItem != null)
					SelectedItem.Selected = false;
				selectedIndex = value;
				if (SelectedItem != null)
				{
					SelectedItem.Selected = true;
					// Outside a rebuild the list scrolls by the least amount that shows the row.
					Rectangle r = SelectedItem.Bounds;
					if (!updating)
						scrollTo(r.Y < offset ? r.Y : (r.Bottom > offset + ClientSize.Height ? r.Bottom - ClientSize.Height : offset));
				}
				if (SelectedItemChanged != null)
					SelectedItemChanged(this, EventArgs.Empty);
			}
		}

		public IKListItem SelectedItem
		{
			get { return selectedIndex > -1 && selectedIndex < Count ? this[selectedIndex] : null; }
		}

		public void selectPoint(int x, int y)
		{
			int i = indexAt(y);
			if (i > -1)
				SelectedIndex = i;
		}

		/// <summary>
		/// Clicks the selected row: a group heading raises flItemClicked with its FriendList,
		/// any other row SelectedItemClicked.
		/// </summary>
		public void clicked()
		{
			if (SelectedItem == null)
				return;
			if (SelectedItem.Value is FriendList)
			{
				if (flItemClicked != null)
					flItemClicked(SelectedItem.Value, EventArgs.Empty);
			}
			else if (SelectedItemClicked != null)
				SelectedItemClicked(this, EventArgs.Empty);
		}

		public void Copy()
		{
			IKListItem item = SelectedItem;
			if (item == null)
				return;
			if (item.Value is Valnerel.chatItem)
				Clipboard.SetDataObject(((Valnerel.chatItem)item.Value).msg);
			else if (item.Value is FriendInformation)
				Clipboard.SetDataObject(((FriendInformation)item.Value).Name);
			else
				Clipboard.SetDataObject(item.Text);
		}

		public void scrollToTop()
		{
			scrollTo(0);
		}

		public void scrollToEnd()
		{
			scrollTo(int.MaxValue);
		}

		// Rows stack from the top, each at the previous row's bottom edge; an item may set its own
		// height in its Bounds setter (a chat item spans its lines).
		private void place(int i)
		{
			this[i].Bounds = new Rectangle(0, i == 0 ? 0 : this[i - 1].Bounds.Bottom, ClientSize.Width, ItemHeight);
		}

		private void scrollTo(int y)
		{
			int end = Count == 0 ? 0 : this[Count - 1].Bounds.Bottom;
			offset = Math.Max(0, Math.Min(y, end - ClientSize.Height));
			if (!updating)
				Invalidate();
		}

		private int indexAt(int y)
		{
			for (int i = 0; i < Count; i++)
				if (this[i].Bounds.Bottom > y + offset)
					return i;
			return -1;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			pressed = true;
			dragging = false;
			down = new Point(e.X, e.Y);
			lastY = e.Y;
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// Half a row of travel starts a drag; from then on the list follows the finger.
			if (pressed && !dragging && Math.Abs(e.Y - down.Y) >= ItemHeight / 2)
				dragging = true;
			if (dragging)
			{
				scrollTo(offset + lastY - e.Y);
				lastY = e.Y;
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (pressed)
			{
				// A sideways move wider than half the control is a swipe, never a tap.
				if (Math.Abs(e.X - down.X) > ClientSize.Width / 2)
				{
					if (HScroll != null)
						HScroll(this, new Valnerel.HScrollEventArgs(e.X - down.X));
				}
				else if (!dragging && e.Button == MouseButtons.Left)
				{
					int i = indexAt(e.Y);
					// Tapping the selected row, or a group heading, clicks it.
					if (i > -1)
					{
						bool again = i == selectedIndex;
						SelectedIndex = i;
						if (again || this[i].Value is FriendList)
							clicked();
					}
				}
			}
			pressed = false;
			dragging = false;
			base.OnMouseUp(e);
		}

		protected override void OnResize(EventArgs e)
		{
			for (int i = 0; i < Count; i++)
				place(i);
			scrollTo(offset);
			base.OnResize(e);
		}

		/// <summary>
		/// Left empty because OnPaint covers the whole area from the bitmap.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (ClientSize.Width < 1 || ClientSize.Height < 1)
				return;
			if (offScreen == null || offScreen.Size != ClientSize)
			{
				if (offScreen != null)
					offScreen.Dispose();
				offScreen = new Bitmap(ClientSize.Width, ClientSize.Height);
			}
			Graphics g = Graphics.FromImage(offScreen);
			g.Clear(BackColor);
			// Rows reaching into the view are drawn at their place less the scroll offset.
			for (int i = 0; i < Count; i++)
			{
				Rectangle r = this[i].Bounds;
				r.Offset(0, -offset);
				if (r.Bottom > 0 && r.Y < ClientSize.Height)
					this[i].Render(g, r);
			}
			g.Dispose();
			e.Graphics.DrawImage(offScreen, 0, 0);
		}

		public static Color CalcTextColor(Color backgroundColor)
		{
			return OwnerDrawnList.CalcTextColor(backgroundColor);
		}

		/// <summary>
		/// Heading row of a friend list: "+" when folded, "-" when unfolded, then the list's name,
		/// and "..." while its friends are being fetched. One line of the user font high.
		/// </summary>
		private class GroupItem : IKListItem
		{
			private Rectangle m_bounds;

			public GroupItem(KListControl parent, FriendList list)
			{
				Parent = parent;
				Value = list;
				Text = list.name;
			}

			public void Dispose()
			{
				Parent = null;
			}

			public bool Selected { get; set; }
			public string Text { get; set; }
			public object Value { get; set; }
			public KListControl Parent { get; set; }
			public int XIndex { get; set; }
			public int YIndex { get; set; }

			public Rectangle Bounds
			{
				get { return m_bounds; }
				set
				{
					m_bounds = value;
					m_bounds.Height = Parent.userFontHeight + 6;
				}
			}

			public void Render(Graphics g, Rectangle bounds)
			{
				FriendList fl = (FriendList)Value;
				Color back = Selected ? SystemColors.Highlight : Color.LightGray;
				g.FillRectangle(new SolidBrush(back), bounds);
				g.DrawString((fl.on ? "- " : "+ ") + fl.name + (fl.fetching ? " ..." : ""), Parent.UserFont,
					new SolidBrush(CalcTextColor(back)), bounds.X + Parent.Column1Left, bounds.Y + 3);
			}
		}
	}
}
