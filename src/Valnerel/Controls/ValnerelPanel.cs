/*
 * Panel whose empty OnPaintBackground skips erasing, leaving all drawing to paint handlers.
 */
using System.Windows.Forms;

namespace Valnerel.Controls
{
    public class ValnerelPanel : Panel
    {



        protected  override void OnPaintBackground(PaintEventArgs e)
        {
        }
 




    }
}
