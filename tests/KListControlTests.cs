/*
 * Drives the list controls with simulated stylus input by calling Control's protected mouse
 * handlers through reflection. BuddyList builds a KListControl with the FriendList group header at
 * index 0 and friends 1..n below it. The tests check that a tap selects a row, a second tap on the
 * selected row raises SelectedItemClicked, and a tap on the header raises flItemClicked. They also
 * check that a vertical drag scrolls without selecting, that a wide horizontal swipe raises
 * HScroll with a signed direction, and that long chat messages wrap over several row heights.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Valnerel.Controls;
using Valnerel.Types;
using Xunit;

namespace Valnerel.Tests
{
    public class KListControlTests
    {
        // Presses at the first point, moves through the others and lets go at the last.
        static void Touch(Control c, params Point[] path)
        {
            // The first point is also sent as a move, so a one-point path is a tap in place; an
            // empty path throws IndexOutOfRangeException.
            Mouse(c, "OnMouseDown", path[0]);
            foreach (Point p in path)
                Mouse(c, "OnMouseMove", p);
            Mouse(c, "OnMouseUp", path[path.Length - 1]);
        }

        static void Mouse(Control c, string name, Point p)
        {
            // Reflection finds the base-class method, and Invoke dispatches virtually, so the
            // control's own override runs.
            typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
        }

        static FriendInformation Friend(int id)
        {
            return new FriendInformation(id, "Friend " + id, null, null, null, DateTime.Now, ChatStatus.Online);
        }

        static KListControl BuddyList(FriendList fl, int friends)
        {
            var olv = new KListControl { Size = new Size(240, 300) };
            olv.BeginUpdate();
            olv.AddItem("FriendList", fl);
            for (int i = 1; i <= friends; i++)
                Assert.Equal(i, olv.AddItem("", Friend(i)));
            olv.EndUpdate();
            return olv;
        }

        [Fact]
        public void TapsSelectFriendsClickTheSelectedOneAndFoldGroups()
        {
            var fl = new FriendList(7, "Family", true);
            var olv = BuddyList(fl, 3);
            int clicks = 0;
            object folded = null;
            olv.SelectedItemClicked += (s, e) => clicks++;
            olv.flItemClicked += (s, e) => folded = s;
            // The +5 puts the point inside row 2, just below its top edge.
            int row2 = olv[2].Bounds.Y + 5;

            Touch(olv, new Point(50, row2));
            Assert.Equal(2, olv.SelectedIndex);
            Assert.Equal("Friend 2", ((FriendInformation)olv.SelectedItem.Value).Name);
            Assert.True(olv.SelectedItem.Selected);
            Assert.Equal(0, clicks);
            // Tapping again on the already selected row, even at a different x, counts as a click
            // rather than a new selection.
            Touch(olv, new Point(60, row2));
            Assert.Equal(1, clicks);

            // y = 3 falls in the header row: the tap reports the FriendList as sender, clears the
            // selection and adds no click.
            Touch(olv, new Point(50, 3));
            Assert.Same(fl, folded);
            Assert.Equal(1, clicks);
            Assert.False(olv[2].Selected);
        }

        [Fact]
        public void DragScrollsWithoutSelectingAndWideSwipeRaisesSignedHScroll()
        {
            var olv = BuddyList(new FriendList(7, "Family", true), 20);
            int direction = 0;
            olv.HScroll += (s, e) => direction = e.direction;

            // A 200-pixel upward drag must scroll the list without selecting anything, so
            // SelectedIndex stays -1.
            Touch(olv, new Point(50, 250), new Point(50, 150), new Point(50, 50));
            Assert.Equal(-1, olv.SelectedIndex);
            olv.selectPoint(50, 5);
            // Screen y 5 now maps to row bounds containing y 205, so the content moved by the full
            // 200 pixels of the drag.
            Assert.True(olv.SelectedItem.Bounds.Contains(50, 205));

            // A 220-pixel swipe to the right with 10 pixels of vertical drift gives a positive
            // direction; the reverse swipe gives a negative one.
            Touch(olv, new Point(10, 100), new Point(230, 110));
            Assert.True(direction > 0);
            Touch(olv, new Point(230, 100), new Point(10, 100));
            Assert.True(direction < 0);

            // The older owner-drawn list: a drag of several rows ends without a tap either.
            var flv = (Control)Activator.CreateInstance(typeof(KChatControl).Assembly.GetType("Valnerel.FriendListView"), true);
            var items = (System.Collections.ArrayList)flv.GetType().GetProperty("Items").GetValue(flv);
            for (int i = 1; i <= 20; i++)
                items.Add(Friend(i));
            flv.Size = new Size(240, 300);
            Touch(flv, new Point(50, 250), new Point(50, 150), new Point(50, 50));
            Assert.Equal(-1, flv.GetType().GetProperty("SelectedIndex").GetValue(flv));
        }

        [Fact]
        public void LongChatMessageSpansSeveralLinesAndTheNextRowStartsBelowIt()
        {
            var lv = new KChatControl { Size = new Size(200, 300) };
            // Thirty repeats of "word " cannot fit in 200 pixels, so the item wraps over several
            // lines.
            lv.AddChatItem(string.Concat(Enumerable.Repeat("word ", 30)), "Me:", "12:00");
            lv.AddChatItem("hi", "Me:", "12:00");

            var first = (chatItem)lv[0].Value;
            Assert.True(first.lineSpan > 3);
            Assert.Equal(first.lineSpan * lv.ItemHeight, lv[0].Bounds.Height);
            Assert.Equal(1, ((chatItem)lv[1].Value).lineSpan);
            // Rows stack without gaps: each row starts at the previous row's Bottom.
            Assert.Equal(lv[0].Bounds.Bottom, lv[1].Bounds.Y);

            // A line without a sender (a send error) has no header, so its text starts on its one line.
            lv.AddChatItem("not sent", "", "");
            using (var bmp = new Bitmap(200, lv[2].Bounds.Height))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                lv[2].Render(g, new Rectangle(0, 0, 200, bmp.Height));
                // Each index p maps to pixel (p % 200, p / 200); any pixel with red below 128
                // shows that dark text was drawn on the single line.
                Assert.Contains(Enumerable.Range(0, 200 * bmp.Height), p => bmp.GetPixel(p % 200, p / 200).R < 128);
            }
        }
    }
}
