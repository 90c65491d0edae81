/*
 * Event data that carries one integer direction for a horizontal scroll, stored unchanged.
 */
using System;
using System.Windows.Forms;

namespace Valnerel.Controls
{
    public class HScrollEventArgs : EventArgs
    {
        public int direction;
        public HScrollEventArgs(int Direction)
        {
            direction = Direction;

        }
    }
}
