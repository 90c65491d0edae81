/*
 * Base for touch-scrolled owner-drawn lists: it holds items in an ArrayList and owns a vertical
 * scroll bar and an off-screen bitmap that subclasses draw into. ppaint, called on resize, sizes
 * both and sets the scroll maximum, so it must run before painting. Mouse input is read as
 * gestures: drags scroll, wide horizontal swipes raise HScroll, and taps select or click.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Valnerel
{
	internal class OwnerDrawnList : Control
	{
		protected ArrayList items = new ArrayList();
		private Bitmap offScreen;
		private VScrollBar vs;
		public int scrollWidth = 20;
		/// <summary>
		/// Stays -1 for item-based scrolling; a value of 0 or more makes ppaint use it as the
		/// scroll maximum.
		/// </summary>
		public int	totalLines = -1;

		private int itemHeight = -1;
		private int selectedIndex = -1;

		protected int yAxis = -1;
		protected int xAxis = -1;
		// Set once a drag has taken a scroll step, so its release is not taken as a tap.
		private bool dragged = false;

		public OwnerDrawnList()
		{
			items = new ArrayList();
			vs = new VScrollBar();
			scrollWidth = vs.Width;
			vs.Parent = this;
			vs.Visible = false;
			vs.SmallChange = 1;
			vs.ValueChanged += new EventHandler(ScrollValueChanged);
		}

		public ArrayList Items
		{
			get { return items; }
			set { items = value; }
		}

		public event EventHandler<HScrollEventArgs> HScroll;

		protected override void OnMouseDown(MouseEventArgs e)
		{
			yAxis = e.Y;
			xAxis = e.X;
			dragged = false;
		}

		public void selectPoint(int Y)
		{
			// Takes the row under Y and selects the one above it: with Value 2, Y 120 and
			// ItemHeight 55, row 4 gives index 3. Near the top of an unscrolled list this gives
			// -1, which clears the selection.
			int newIndex = VScrollBar.Value + Y / ItemHeight;
			if (this.Items != null)
				if (newIndex - 1 < this.Items.Count)
				{
					SelectedIndex = newIndex - 1;
					this.Invalidate();
				}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (VScrollBar.Visible)
				if (Math.Abs(e.Y - yAxis) >= itemHeight/2)
				{
					if ((e.Y - yAxis) > 0)
					{
						if (VScrollBar.Value > VScrollBar.Minimum)
							VScrollBar.Value -= 1;
						yAxis = e.Y;
						dragged = true;
					}
					else
					{
						if (VScrollBar.Value < VScrollBar.Maximum)
							VScrollBar.Value += 1;
						yAxis = e.Y;
						dragged = true;
					}
				}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// A horizontal move of more than half the width is a swipe and raises HScroll with the
			// signed distance; otherwise, a release that took no scroll step and moved at most one
			// item height is a tap.
			if (Math.Abs(e.X - xAxis) > this.ClientSize.Width / 2)
			{
				if (HScroll != null)
					HScroll(this, new HScrollEventArgs(e.X - xAxis));
			}
			else
				if (!dragged && Math.Abs(e.Y - yAxis) <= ItemHeight)
				{
					int newIndex = VScrollBar.Value + e.Y / ItemHeight;
					if (newIndex == SelectedIndex) // re-click is the same as a click
						base.OnClick(e);
					else if (this.Items != null)
						if (newIndex < this.Items.Count)
						{
							SelectedIndex = newIndex;
							this.Invalidate();
						}
						else
						{
							SelectedIndex = -1;
							this.Invalidate();
						}
				}

			yAxis = -1;
			xAxis = -1;

			base.OnMouseUp(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Return:
						base.OnClick(e);
						break;
			}

			base.OnKeyDown(e);
		}

		protected Bitmap OffScreen
		{
			get { return offScreen; }
		}

		protected VScrollBar VScrollBar
		{
			get { return vs; }
		}

		public event EventHandler SelectedIndexChanged;
		public int SelectedIndex
		{
			get { return selectedIndex; }
			// Raises SelectedIndexChanged on every set, even when the value is unchanged.
			set { selectedIndex = value;
				if (SelectedIndexChanged != null)
					SelectedIndexChanged(this, new EventArgs());
			}
		}

		protected void ScrollValueChanged(Object o, EventArgs e)
		{
			this.Invalidate();
		}

		protected virtual int ItemHeight
		{
			get { return itemHeight; }
			set { itemHeight = value; }
		}

		protected int DrawCount
		{
			get
			{
				// Counts rows from Value to Maximum inclusive, capped at LargeChange: Maximum 10,
				// Value 8 and LargeChange 5 give 3.
				if (vs.Value + vs.LargeChange > vs.Maximum)
					return vs.Maximum - vs.Value + 1;
				else
					return vs.LargeChange;
			}
		}

		// Designed to handle drawing issues when the item height is same for all items without querying the graphics
		public void ppaint()
		{
			if (this.ClientRectangle.Width > 400)
				this.scrollWidth = 28;
			else
				this.scrollWidth = 14;

			// Relies on ItemHeight having been set, since the -1 default would give a negative row
			// count.
			int drawItemsCount = (this.ClientSize.Height / this.ItemHeight);
			vs.Bounds = new Rectangle(this.ClientSize.Width - scrollWidth, 0, scrollWidth, this.ClientSize.Height);
			Bitmap old = offScreen;

			try
			{
				if (this.items != null)
				{
					if (this.items.Count > drawItemsCount || this.totalLines > drawItemsCount) // scrollbar visible
					{
						vs.Width = scrollWidth;
						vs.Visible = true;
						vs.LargeChange = drawItemsCount;
						offScreen = new Bitmap(this.ClientSize.Width - scrollWidth, this.ClientSize.Height);
					}
					else // scrollbar not visible
					{
						vs.Visible = false;
						vs.LargeChange = this.items != null ? this.items.Count : 0;
						offScreen = new Bitmap(this.ClientSize.Width, this.ClientSize.Height);
					}
				}
				else
				{
					vs.Visible = false;
					vs.LargeChange = 0;
					offScreen = new Bitmap(this.ClientSize.Width, this.ClientSize.Height);
				}

				// The old bitmap is disposed only after its replacement is made; if anything in
				// this block throws, the method returns before the scroll maximum is set and
				// before invalidating.
				if (old != null) old.Dispose();
			}
			catch
			{
				return;
			}

			if (this.Items != null)
				if (this.totalLines > -1)
				{
				vs.Maximum = this.totalLines;
				}
				else
				{
					vs.Maximum = this.Items.Count - 1;
				}

				// Invalidate everything
				this.Invalidate();

		}

		/// <summary>
		/// Subclass OnPaint fills the whole area from the off-screen bitmap, so no separate erase
		/// is done.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Do not paint the background
		}


		#region overrides

		protected override void OnResize(EventArgs e)
		{
			ppaint();
		}

		#endregion

		/// <summary>
		/// A channel sum above 256 gives black, otherwise white; gray (128,128,128) sums to 384 and
		/// gets black.
		/// </summary>
		internal static Color CalcTextColor(Color backgroundColor)
		{
			///
			/// Calculate the appropriate text color depending on the color passed in
			/// to determine a good contrast
			/// 
			if (backgroundColor.Equals(Color.Empty))
				return Color.Black;
			else if ((backgroundColor.R + backgroundColor.G + backgroundColor.B) > 256)
				return Color.Black;
			else
				return Color.White;
		}
	}
}
