/*
 * A number box with a Call button. Pressing the button, or Enter in the box, raises Call with the
 * trimmed number; an empty box raises nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Copy2Call.UserControls
{
    public class Click2CallControl : UserControl
    {
        /// <summary>
        /// Receives the number to dial.
        /// </summary>
        public delegate void CallEventHandler(string numberToCall);

        public event CallEventHandler Call;

        private readonly TextBox numberTextBox = new TextBox();
        private readonly Button callButton = new Button();

        public Click2CallControl()
        {
            callButton.Text = "Call";
            callButton.Dock = DockStyle.Right;
            callButton.Width = 48;
            callButton.Click += delegate { RaiseCall(); };
            numberTextBox.Dock = DockStyle.Fill;
            numberTextBox.KeyDown += NumberTextBox_KeyDown;
            Controls.Add(numberTextBox);
            Controls.Add(callButton);
            Size = new Size(180, numberTextBox.PreferredHeight);
        }

        private void NumberTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                RaiseCall();
            }
        }

        private void RaiseCall()
        {
            string number = numberTextBox.Text.Trim();
            if (number.Length > 0 && Call != null)
                Call(number);
        }
    }
}
