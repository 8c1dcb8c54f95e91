/*
 * Shows the terms of use, read from the TermsOfUse resource, in a read-only text box with a Close
 * button. The settings window opens it without waiting for it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Copy2Call
{
    public class Termofuse : Form
    {
        public Termofuse()
        {
            TextBox termsTextBox = new TextBox();
            termsTextBox.Multiline = true;
            termsTextBox.ReadOnly = true;
            termsTextBox.ScrollBars = ScrollBars.Vertical;
            termsTextBox.Dock = DockStyle.Fill;
            termsTextBox.Text = Properties.Resources.TermsOfUse;

            Button closeButton = new Button();
            closeButton.Text = "Close";
            closeButton.Dock = DockStyle.Bottom;
            closeButton.Click += delegate { Close(); };

            Controls.Add(termsTextBox);
            Controls.Add(closeButton);
            CancelButton = closeButton;
            Text = "Terms of use";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 380);
        }
    }
}
