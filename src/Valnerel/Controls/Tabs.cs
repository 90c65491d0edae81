/*
 * A tab strip: a bar across the top holds one picture slot per added panel, and only the selected
 * panel is shown beneath the bar and an optional ad label. Everything in the bar is drawn into
 * backBuffer, which OnResize recreates and redraw forces, and OnPaint composes the bar there
 * before copying it to the screen in one step. OnMouseUp turns a tap in the bar into a slot index,
 * either selecting that tab through SelectedIndex or, on the current tab, raising ShowContextMenu.
 * Pictures come from Owner for "listPanel", from a FriendInformation in each panel's Tag, or fall
 * back to a built-in icon.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Gradient;
using System.Drawing.Imaging;
using Valnerel;
using Valnerel.HTML;
using Valnerel.Types;
using NetServ.Net.Json;

namespace Valnerel.Controls
{
    public class Tabs : ContainerControl
    {
      

        #region Member Variables
        /// <summary>
        /// Height of the tab strip, imageHeight plus 4; panels and the ad are placed below it.
        /// </summary>
        public int barHeight;
        int ColumnLeft = 10;
        int ItemTop = 2;
        /// <summary>
        /// Horizontal offset that centres a picture inside its slot, (itemWidth - imageHeight) / 2.
        /// </summary>
        int left;
        /// <summary>
        /// Width of one tab slot; the initial 50 is always replaced in the constructor.
        /// </summary>
        public int itemWidth = 50;
        int iconSize = 50;
        int imageHeight = 50;
        /// <summary>
        /// -1 means no tab has been selected yet; SelectedIndex never sets it back to -1.
        /// </summary>
        int selectedIndex = -1;
        List<Panel> tabPages;
        /// <summary>
        /// Off-screen image of the whole control; it is null when creation failed, and OnPaint then
        /// draws nothing.
        /// </summary>
        protected Bitmap backBuffer;
        private AdLabel ad;
        public OwnerInformation Owner;
        #endregion

        #region Property Get/Set Methods


        public event EventHandler<EventArgs> ShowContextMenu;
        #endregion

        #region Constructors
        public Tabs()
            : base()
        {
            tabPages = new List<Panel>();
            // Screens 400 pixels or smaller in either dimension get half-size pictures and
            // narrower padding; larger screens keep the field defaults.
            if (Screen.PrimaryScreen.Bounds.Height > 400 && Screen.PrimaryScreen.Bounds.Width > 400)
            {
            }
            else
            {
                imageHeight = 25;
                ItemTop = 2;
                ColumnLeft = 8;
                iconSize = 24;
            }
            // Large screens: barHeight 54, itemWidth 50 + 20 = 70, left 10; small screens:
            // barHeight 29, itemWidth 25 + 16 = 41, left 8.
            barHeight = imageHeight + 4;
            itemWidth = imageHeight + ColumnLeft * 2;
            left = (itemWidth - imageHeight) / 2;
        }
        #endregion

        #region Public Methods
        public AdLabel Ad
        {
            get { return ad; }
            set { ad = value; }
        }
        public List<Panel> TabPages
        {
            get { return tabPages; }
        }
        /// <summary>
        /// Panels start hidden, and only SelectedIndex makes one visible; the size set here covers
        /// the area under the bar and is replaced by OnResize once the panel is selected.
        /// </summary>
        public void addPanel(Panel p)
        {
            p.Visible = false;
            tabPages.Add(p);
            Controls.Add(p);
            p.Dock = DockStyle.None;
            p.Size = new Size(ClientRectangle.Width, ClientRectangle.Height - barHeight);
            p.Top = ClientRectangle.Y + barHeight;
        }

        /// <summary>
        /// The first panel is never removed. If the selected panel goes, the previous one is
        /// selected first, while its index is still valid, and SelectedIndexChanged fires; removing
        /// a panel before the selected one raises no event because the same panel stays shown. A
        /// panel not in the list is still disposed.
        /// </summary>
        public void removePanel(Panel p)
        {
            int i = tabPages.IndexOf(p);
            if (i == 0)
                return;
            if (i > 0 && i == selectedIndex)
                SelectedIndex--;
            else if (i > 0 && i < selectedIndex)
                selectedIndex--;// the shown page moves down one place
            tabPages.Remove(p);
            p.Dispose();
            Refresh();
        }
        #endregion

        #region Protected Methods

        public event EventHandler SelectedIndexChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }

            set
            {
                // Setting the current index does nothing and raises no event.
                if (selectedIndex == value)
                    return;

                // Any out-of-range value falls back to 0, e.g. 5 with three pages selects page 0;
                // with no pages at all, tabPages[0] below throws.
                if (value > tabPages.Count - 1 || value < 0)
                    value = 0;// check if we use more than available tabs...

                // The bound check skips hiding when nothing was selected yet, i.e. at -1.
                if (selectedIndex > -1 && selectedIndex < tabPages.Count)
                    tabPages[selectedIndex].Visible = false;

                selectedIndex = value;
                tabPages[selectedIndex].Visible = true;
                // redraw lays out the new panel under the bar and ad and rebuilds the buffer
                // before Refresh paints it; the event fires only after all of that.
                redraw();
                Refresh();

                if (SelectedIndexChanged != null)
                {
                    SelectedIndexChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Left empty so the background is not erased before OnPaint copies the full buffer over
        /// it, which avoids flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // do nothing
        }

        /// <summary>
        /// Clicks are handled in OnMouseUp, which raises Click itself through base.OnClick, and
        /// only for releases inside the bar.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            // do nothing
        }


        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Releases below the bar belong to the panel area and are ignored.
            if (e.Y > barHeight)
            {
                return;
            }
            // Slot from the x position, e.g. with itemWidth 70 an x of 150 gives tab 2; taps to
            // the right of the last tab match no page.
            int TabIndex = e.X / itemWidth;

            if (TabIndex >= 0 && TabIndex < TabPages.Count)
            {
                if (TabIndex == selectedIndex)
                {
                    // Tapping the current tab raises ShowContextMenu, except on the "tabWeb" page
                    // while Owner has pending notifications.
                    if (!(TabPages[selectedIndex].Name == "tabWeb" && Owner != null && Owner.Notifications > 0))
                        if (ShowContextMenu != null)
                        {
                            ShowContextMenu(this, e);
                        }
                }
                else
                {
                    SelectedIndex = TabIndex;
                }
            }
            base.OnClick(e);
        }

        /// <summary>
        /// Calls OnResize directly, so layout and buffer are rebuilt even when the size has not
        /// changed.
        /// </summary>
        public void redraw()
        {
            OnResize(new EventArgs());
        }
        protected override void OnResize(EventArgs e)
        {
            if (backBuffer != null)
                backBuffer.Dispose();
            try
            {
                // Creating the bitmap can throw, for example at zero width; the buffer then stays
                // null and painting is skipped.
                backBuffer = new Bitmap(ClientSize.Width, ClientSize.Height);
            }
            catch (Exception ex)
            {
                backBuffer = null;
                ex.ToString();
            }

            // The ad is only ever shown here, never hidden, and it grows to needHight but never
            // shrinks.
            if (ad != null && ad.gotAd)
            {
                ad.Visible = true;
                if (ad.needHight > ad.Height)
                    ad.Height = ad.needHight;
                ad.Top = this.ClientRectangle.Y + barHeight;
            }
            if (selectedIndex > -1)
            {
                Panel p = tabPages[selectedIndex];

                if (p != null)
                {
                    // The selected panel fills what is left below the bar and any visible ad, e.g.
                    // client height 300, barHeight 54 and a 40-pixel ad give top 94 and height
                    // 206.
                    p.Bounds = new Rectangle(
                   this.ClientRectangle.X,
                   this.ClientRectangle.Y + barHeight + (ad != null && ad.Visible ? ad.Height : 0),
                  this.ClientRectangle.Width,
                  this.ClientRectangle.Height - barHeight - (ad != null && ad.Visible ? ad.Height : 0));
                }
            }
            base.OnResize(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {

            base.OnPaint(e);
            try
            {
                // The whole paint is skipped when no buffer exists, and any exception below is
                // swallowed, leaving that paint undrawn.
                if (backBuffer != null)
                {
                    AlphaExample.BlendFunction blendFunction = new AlphaExample.BlendFunction();

                    blendFunction.BlendOp =
                        (byte)AlphaExample.BlendOperation.AC_SRC_OVER;
                    blendFunction.BlendFlags =
                        (byte)AlphaExample.BlendFlags.Zero;
                    // AlphaFormat 0 makes AlphaBlend ignore per-pixel alpha and apply only
                    // SourceConstantAlpha, which is set per image below.
                    blendFunction.AlphaFormat = 0;

                    using (Graphics g = Graphics.FromImage(backBuffer))
                    {
                        g.Clear(Color.Black);

                        // Two gradients split the bar into an upper and a lower band, e.g. with
                        // barHeight 54 the upper band spans y 2 to 25 and the lower band y 29 to
                        // 53.
                        GradientFill.Fill(g, new Rectangle(0, 2, ClientRectangle.Width, barHeight / 2 - ItemTop * 2), Color.FromArgb(95, 95, 95), Color.FromArgb(51, 51, 51), GradientFill.FillDirection.TopToBottom);
                        GradientFill.Fill(g, new Rectangle(0, 2 + barHeight / 2, ClientRectangle.Width, barHeight / 2 - 3), Color.Black, Color.FromArgb(55, 55, 55), GradientFill.FillDirection.TopToBottom);

                        // A 2-pixel line at the top and another at the bottom edge of the bar
                        // frame the gradients.
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(142, 142, 142)))
                            g.FillRectangle(b, 0, 0, ClientRectangle.Width, 2);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(113, 113, 113)))
                            g.FillRectangle(b, 0, barHeight - 2, ClientRectangle.Width, 2);

                        for (int i = 0; i < tabPages.Count; i++)
                        {
                            Panel p = tabPages[i];
                            Image src = null;
                            // The selected slot gets a white bitmap blended at 40 of 255, a faint
                            // highlight drawn under its picture.
                            if (i == selectedIndex)
                            {
                                src = new Bitmap(itemWidth, imageHeight);
                                using (Graphics gg = Graphics.FromImage(src))
                                {
                                    gg.Clear(Color.White);

                                    // Both device contexts must be released before either Graphics
                                    // is used again; if the native call throws, the catch releases
                                    // them and draws the white bitmap opaquely instead.
                                    IntPtr destDC = g.GetHdc();
                                    IntPtr resultDC = gg.GetHdc();

                                    Point point = new Point(itemWidth * i, ItemTop);

                                    blendFunction.SourceConstantAlpha
                                        = 40;

                                    try
                                    {
                                        AlphaExample.PlatformAPIs.AlphaBlend(destDC,
                                         point.X, point.Y, src.Width,
                                         src.Height, resultDC, 0, 0, src.Width,
                                            src.Height,
                                           blendFunction);

                                        g.ReleaseHdc(destDC);
                                        gg.ReleaseHdc(resultDC);
                                    }
                                    catch
                                    {
                                        g.ReleaseHdc(destDC);
                                        gg.ReleaseHdc(resultDC);
                                        g.DrawImage(src, point.X, point.Y);
                                    }
                                }
                                // The highlight bitmap is disposed and cleared, so the picture
                                // lookup below starts from null.
                                src.Dispose();
                                src = null;
                            }
                            FriendInformation tmpFriend = p.Tag as FriendInformation;
                            // "listPanel" shows the Owner's picture, "tabWeb" always falls through
                            // to the icon, and other panels use the Picture of the
                            // FriendInformation in their Tag.
                            if (p.Name == "listPanel")
                            {
                                if (Owner != null && Owner.Picture != null)
                                    src = Owner.Picture;
                            }
                            else if (p.Name == "tabWeb")
                            {
                                src = null;
                            }
                            else if (p.Tag != null && tmpFriend != null && tmpFriend.Picture != null)
                            {
                                src = tmpFriend.Picture;
                            } 
                            if (src != null)
                            {

                                // The white border is drawn into the source picture itself, so
                                // Owner and friend images are changed on every paint.
                                using (Graphics gg = Graphics.FromImage(src))
                                {
                                    {
                                        Rectangle rect =
                                           Rectangle.Round(gg.ClipBounds);
                                        gg.DrawRectangle(Pens.White, rect);

                                        IntPtr destDC = g.GetHdc();
                                        IntPtr resultDC = gg.GetHdc();
                                        // Pictures are blended at 170 of 255 into an imageHeight
                                        // square at the slot offset; source and destination sizes
                                        // are equal, so a larger picture is cropped to its
                                        // top-left corner rather than scaled.
                                        blendFunction.SourceConstantAlpha
                                            = 170;
                                        try
                                        {
                                            AlphaExample.PlatformAPIs.AlphaBlend(destDC,
                                               itemWidth * i + left, ItemTop,
                                                imageHeight, imageHeight,
                                               resultDC, 0, 0,
                                                imageHeight, imageHeight,
                                                blendFunction);

                                            g.ReleaseHdc(destDC);
                                            gg.ReleaseHdc(resultDC);

                                        }
                                        catch
                                        {
                                            g.ReleaseHdc(destDC);
                                            gg.ReleaseHdc(resultDC);
                                            g.DrawImage(src, itemWidth * i + left, ItemTop);
                                        }

                                    }
                                }
                                // Only the local reference is cleared; the picture belongs to
                                // Owner or the friend and is not disposed here.
                                src = null;
                            }
                            else
                            {
                                // The icon is read from the assembly's embedded resources on every
                                // paint and drawn at iconSize, 50 or 24 pixels.
                                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Valnerel.fim.ico"))
                                using (Icon icon = new Icon(s, iconSize, iconSize))
                                    g.DrawIcon(icon, itemWidth * i + left, ItemTop);
                            }
                            // Badges show Owner's notification count on "tabWeb" and a friend's
                            // msgCount elsewhere, only when the count is above zero.
                            if (p.Name == "tabWeb")
                            {
                                if (Owner != null && Owner.Notifications > 0)
                                {
                                    drawCounter("" + Owner.Notifications, g, i);
                                }
                            }
                            else if (!(tmpFriend == null || tmpFriend.msgCount <= 0))
                            {
                                drawCounter("" + tmpFriend.msgCount, g, i);
                            }
                        }
                    }
                    try
                    {
                        if (ad != null && ad.Visible)
                            ad.Top = this.ClientRectangle.Y + barHeight;
                    }
                    catch (Exception Exception)
                    {
                        Exception.ToString();
                    }
                    // The selected panel is moved below the bar and ad and brought in front of the
                    // other controls before the buffer is shown.
                    if (selectedIndex > -1)
                    {
                        if (tabPages.Count - 1 >= selectedIndex)
                        {
                            tabPages[selectedIndex].Top = this.ClientRectangle.Y + barHeight + (ad != null && ad.Visible ? ad.Height : 0);
                            tabPages[selectedIndex].BringToFront();
                        }
                    }
                    // The finished image is copied to the screen in one call, so the partial
                    // drawing above is never visible.
                    e.Graphics.DrawImage(
                  backBuffer,
                   ClientRectangle.X,
                   ClientRectangle.Y);
                }
            }
            catch (Exception except)
            {

            }
        }

        /// <summary>
        /// Draws a count badge at the lower right of slot i: a white disc imageHeight / 2 + 4 wide
        /// with a red disc imageHeight / 2 wide inset by 2, leaving a white ring, and the text
        /// centred on it in the control's Font. With imageHeight 50 the red disc is 25 pixels wide.
        /// </summary>
        private void drawCounter(string Count, Graphics g, int i)
        {
            StringFormat drawFormat = new StringFormat();
            drawFormat.Alignment = StringAlignment.Center;
            g.FillEllipse(
              Brushes.White,
              itemWidth * i + left + imageHeight / 2 + 2, ItemTop + imageHeight / 2 - 2,
              imageHeight / 2 + 4, imageHeight / 2 + 4);
            g.FillEllipse(
              Brushes.Red,
              itemWidth * i + left + imageHeight / 2 + 4, ItemTop + imageHeight / 2,
              imageHeight / 2, imageHeight / 2);
            g.DrawString(Count,
              Font,
            Brushes.White,
            new RectangleF(itemWidth * i + left + imageHeight / 2 + 4,
                           ItemTop + imageHeight / 2 - 1, imageHeight / 2 + 1, imageHeight / 2),
                           drawFormat);
            drawFormat.Dispose();
        }
        #endregion
    }
}
