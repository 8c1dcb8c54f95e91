/*
 * Empty dialog for editing the user's own directory. It is reached only from the main window's
 * legacy "add to my directory" handler, which no menu item is wired to.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Copy2Call
{
    public class FrmDirectoryEditor : Form
    {
        public FrmDirectoryEditor()
        {
            Text = "Directory editor";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 300);
        }
    }
}
