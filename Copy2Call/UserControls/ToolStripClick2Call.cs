/*
 * Hosts a Click2CallControl in a tool strip or menu and passes its Call event on.
 */
using System.Windows.Forms;

namespace Copy2Call.UserControls
{
    public class ToolStripClick2Call : ToolStripControlHost
    {
        public ToolStripClick2Call() : base(new Click2CallControl())
        {
            // The hosted control keeps its own size instead of its measured preferred size.
            AutoSize = false;
            Size = Control.Size;
        }

        /// <summary>
        /// Raised with the number when the hosted control's Call fires.
        /// </summary>
        public event Click2CallControl.CallEventHandler Call
        {
            add { ((Click2CallControl)Control).Call += value; }
            remove { ((Click2CallControl)Control).Call -= value; }
        }
    }
}
