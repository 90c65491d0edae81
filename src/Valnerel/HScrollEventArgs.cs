/*
 * Event data holding one integer direction value, set once through the constructor.
 */
using System;

namespace Valnerel
{
	#region HScroll Shizzle
	public class HScrollEventArgs : EventArgs
	{
		public int direction;
		public HScrollEventArgs(int Direction)
		{
			direction = Direction;
		}
	}

	#endregion
}
