using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Valnerel.Types;

namespace Valnerel
{
    /// <summary>
    /// A tab strip drawn along the top of the control, one square per panel, with the chosen panel
    /// shown below it. Each slot is imageHeight plus ColumnLeft wide, for painting and for hit
    /// testing alike.
    /// </summary>
    public class ValnerelTabs : ContainerControl
    {
        List<Panel> tabPages;
        
        private int ColumnLeft = 10;
        private int ItemTop = 4;
        public int barHeight = 60;
        private int itemWidth = 50;
        
        private int iconSize = 48;
        private int imageHeight = 50;

        
        public OwnerInformation o;

        public ValnerelTabs() 
        {
            tabPages = new List<Panel>();
            // Screens 400 pixels or smaller in either direction get half-size pictures and tighter
            // spacing.
            if (Screen.PrimaryScreen.Bounds.Height <= 400 || Screen.PrimaryScreen.Bounds.Width <= 400)
            {
                imageHeight = 25;
                ItemTop = 3;
                ColumnLeft = 8;
                iconSize = 24;
            }
            // Normal screens: 50 + 10 = 60 pixel bar; small screens: 25 + 8 = 33.
            barHeight = imageHeight + ColumnLeft;
            itemWidth = imageHeight;
            
        }
        public List<Panel> TabPages
        {
            get
            {
                return tabPages;
            }
        }
        /// <summary>
        /// Panels are hidden on arrival and sized to fill the area below the bar; they appear only
        /// once SelectedIndex chooses them.
        /// </summary>
        public void addPanel(Panel p)
        {
            p.Visible = false;
            tabPages.Add(p);
            this.Controls.Add(p);
            p.Dock = DockStyle.None;
            p.Size = new Size(this.ClientRectangle.Width, ((this.ClientRectangle.Height - barHeight)));
            p.Top = this.ClientRectangle.Y + barHeight;

        }
        /// <summary>
        /// Takes the panel out of the list and disposes it, then steps the selection back one if the
        /// panel stood at or before it. The setter turns -1 into 0 and needs at least one panel left
        /// to show.
        /// </summary>
        public void removePanel(Panel p)
        {
            int i = tabPages.IndexOf(p);
            tabPages.Remove(p);
            p.Dispose();
            p = null;
            // The old index now holds the (hidden) panel after the one that went, so stepping back
            // shows the panel before the removed one, or keeps the shown one if an earlier one went.
            if (i > -1 && i <= selectedIndex)
                SelectedIndex--;
            

        }

        private EventHandler selectedIndexChanged;
        public event EventHandler SelectedIndexChanged
        {
            add { selectedIndexChanged += value; }
            remove { selectedIndexChanged -= value; }
        }

        private int selectedIndex = -1;
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                // we made this public so that we can get/set so that we 
                // can also adjust 
                // the tab pages appropriately.
                if ((value >= tabPages.Count) || (value < 0))
                {
                    // Any out-of-range value, including -1, becomes 0, so the setter fails when no
                    // panels exist.
                    value = 0;      // prevent index out-of-bounds error
                }

                // careful not to hide a selected panel with index=0
                // that is the first one!!
                // if we need to change the index, and there is already a
                // selected panel (not the first panel), then hide it first
                if ((selectedIndex > -1) && (selectedIndex < tabPages.Count))
                {
                    // The range check guards against an index left stale by removePanel.
                    tabPages[selectedIndex].Visible = false;
                }

                // update the index property, and show the 
                // newly selected panel (may be the first one)
                selectedIndex = value;
                tabPages[selectedIndex].Visible = true;
                tabPages[selectedIndex].Size = new Size(this.ClientRectangle.Width, ((this.ClientRectangle.Height - barHeight)));

                // our parent container will want to redraw so that
                // the tab color selections can be updated...
                this.Refresh();
                //change event ? send notification
                if (selectedIndexChanged != null)
                    // if there are any subscribers notify them that the 
                    // SelectedIndex property was changed... to the
                    // current index.
                    selectedIndexChanged(this, EventArgs.Empty);
            }
        }

        // redefine the panel painting to do nothing
        protected override void OnPaintBackground(
           System.Windows.Forms.PaintEventArgs e)
        {
            // do nothing...
        }

        protected override void OnClick(EventArgs e)
        {
            //  do nothing
        }

        // handle mouse-up so that we can check where it occurred
        // and show the corresponding tab page
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Y > barHeight)
                return;
            // Each slot spans imageHeight + ColumnLeft pixels: at 60-pixel slots, a tap at x = 130
            // selects tab 2.
            int newSelectedIndex = e.X / (imageHeight + ColumnLeft);

            // Tapping the tab already shown, or empty space past the last tab, changes nothing and
            // raises no click.
            if ((newSelectedIndex != selectedIndex) && (newSelectedIndex >= 0)
               && (newSelectedIndex < tabPages.Count))
            {
                SelectedIndex = newSelectedIndex;
                //fire click event
                base.OnClick(e);
            }

        }

        protected override void OnResize(EventArgs e)
        {
            // keep our current tab size when we resize
            if (selectedIndex > -1)
            {
                // Only the visible panel is resized; hidden ones keep their size until they are
                // shown.
                Panel pTabPage = tabPages[selectedIndex];
                if (pTabPage != null)
                    pTabPage.Size = new Size(this.ClientRectangle.Width, ((this.ClientRectangle.Height - barHeight)));
            }

            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The whole client area is painted here, which is why OnPaintBackground does nothing:
            // it avoids flicker.
            e.Graphics.FillRectangle(Brushes.White, this.ClientRectangle);

            e.Graphics.FillRectangle(Brushes.Black, this.ClientRectangle.X, this.ClientRectangle.Y + 1, this.ClientRectangle.Width, barHeight - 1);
            
            
            // The top part of the bar gets a light-to-dark gradient over the black fill, for a
            // shaded look.
            Gradient.GradientFill.Fill(e.Graphics, new Rectangle(
            this.ClientRectangle.X, this.ClientRectangle.Y + 1, this.ClientRectangle.Width, barHeight / 2 - ItemTop),
            Color.FromArgb(218, 218, 218), Color.FromArgb(94, 94, 94),
            Gradient.GradientFill.FillDirection.TopToBottom);

            e.Graphics.FillRectangle(Brushes.DarkGray, this.ClientRectangle.X, this.ClientRectangle.Y + barHeight - 1, this.ClientRectangle.Width, 1);

            
            for (int i = 0; i < tabPages.Count; i++)
            {
                
                Panel p = tabPages[i];
                
                
                if (i == selectedIndex)
                {
                    // The highlight spreads ColumnLeft into each neighbouring slot so it frames
                    // the picture with a margin.
                    e.Graphics.FillRectangle(SystemBrushes.Highlight,
                        this.ClientRectangle.X + itemWidth * i + ColumnLeft * i + 2,
                       this.ClientRectangle.Y + 2, itemWidth - 4 + ColumnLeft * 2, barHeight - 5);

   
                }
                // The owner's tab is matched by panel name and shows the owner's picture, or the
                // bundled icon when there is none.
                if (p.Name == "listPanel")
                {

                    if (o != null && o.Picture != null)
                        e.Graphics.DrawImage(o.Picture, this.ClientRectangle.X + itemWidth * i + ColumnLeft * (i + 1), this.ClientRectangle.Y + ItemTop);
                    else
                        using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().
                                                      GetManifestResourceStream("Valnerel.fim.ico"))
                        using (Icon icon = new Icon(s, iconSize, iconSize))
                            e.Graphics.DrawIcon(icon, this.ClientRectangle.X + itemWidth * i + ColumnLeft * (i + 1) + 1, this.ClientRectangle.Y + ItemTop + 1);

                }
                else if (p.Name == "tabWeb")
                {
                    using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().
                                                  GetManifestResourceStream("Valnerel.fim.ico"))
                    using (Icon icon = new Icon(s, iconSize, iconSize))
                        e.Graphics.DrawIcon(icon, this.ClientRectangle.X + itemWidth * i + ColumnLeft * (i + 1) + 1, this.ClientRectangle.Y + ItemTop + 1);

                    // The web tab's badge counts the owner's notifications and is hidden at zero.
                    if (o != null && o.Notifications > 0)
                        drawCounter(o.Notifications.ToString(), e.Graphics, i);

                }
                else if (p.Tag != null)
                {
                    // panel with a friend's name on it
                    // tabpages with friends where added with their friend info as the tag object
                    FriendInformation finfo = p.Tag as FriendInformation;

                    // Friend panels carry their FriendInformation in Tag; a Tag of another type
                    // gets a plain square.
                    if (finfo != null)
                    {
                        if (finfo.Picture != null)
                            e.Graphics.DrawImage(finfo.Picture, this.ClientRectangle.X + itemWidth * i + ColumnLeft * (i + 1), this.ClientRectangle.Y + ItemTop);
                        else
                            e.Graphics.DrawRectangle(Pens.White, this.ClientRectangle.X + itemWidth * i + ColumnLeft * (i + 1), this.ClientRectangle.Y + ItemTop, imageHeight, imageHeight);

                        if (finfo.msgCount > 0)
                            drawCounter(finfo.msgCount.ToString(), e.Graphics, i);
                    }
                    else
                        e.Graphics.FillRectangle(Brushes.RoyalBlue,
                            this.ClientRectangle.X + itemWidth * i + ColumnLeft * (i + 1),
                           this.ClientRectangle.Y + ItemTop, imageHeight, imageHeight);

                }

            }
            // select the panel, ensure starting palce is
            // just below the tabs
            if (selectedIndex > -1 && tabPages.Count - 1 >= selectedIndex)
            {
                // Putting the panel back just below the bar and to the front each time keeps it
                // placed even if something else moved it.
                tabPages[selectedIndex].Top = this.ClientRectangle.Y + barHeight;
                //bring panel to front
                tabPages[selectedIndex].BringToFront();
            }
        }
        private void drawCounter(string Count, Graphics g, int i)
        {
            StringFormat stringFormat = new StringFormat();
            stringFormat.Alignment = StringAlignment.Center;
            // The badge is a red circle half the picture's size in the bottom-right quarter of the
            // slot, with the count centred in white.
            g.FillEllipse(Brushes.Red,
            this.ClientRectangle.X + itemWidth * i + ColumnLeft * (i + 1) + imageHeight / 2 + 1,
            this.ClientRectangle.Y + ItemTop + imageHeight / 2 + 1, imageHeight / 2, imageHeight / 2);

            g.DrawString(
            Count, this.Font,
            Brushes.White,
            new RectangleF(this.ClientRectangle.X + itemWidth * i + ColumnLeft * (i + 1) + imageHeight / 2 + 2,
            this.ClientRectangle.Y + ItemTop + imageHeight / 2 - 1, imageHeight / 2, imageHeight / 2),
            stringFormat);
            stringFormat.Dispose();
        }
      

    }

}
