/*
 * Stand-in for the Gma.System.MouseKeyHook library: a message filter on the application's message
 * loop that turns the key messages (WM_KEYDOWN, WM_KEYUP and their WM_SYS forms) of this program's
 * windows into KeyDown and KeyUp events. The messages go on to their windows unchanged.
 */
using System;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    /// <summary>
    /// Raises KeyDown and KeyUp from the key messages of the message loop it was added to.
    /// </summary>
    internal sealed class KeyMessageFilter : IKeyboardMouseEvents, IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        private bool disposed;

        /// <summary>
        /// Adds the filter to the message loop of the calling thread.
        /// </summary>
        public KeyMessageFilter()
        {
            Application.AddMessageFilter(this);
        }

        /// <inheritdoc />
        public event KeyEventHandler KeyDown;

        /// <inheritdoc />
        public event KeyEventHandler KeyUp;

        /// <summary>
        /// Raises KeyDown or KeyUp for a key message, the key code taken from wParam and the
        /// modifiers from Control.ModifierKeys; returns false so the window still gets the message.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            KeyEventHandler handler;
            if (m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN)
            {
                handler = KeyDown;
            }
            else if (m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP)
            {
                handler = KeyUp;
            }
            else
            {
                return false;
            }

            if (handler != null)
            {
                Keys keyCode = (Keys)(m.WParam.ToInt64() & (long)Keys.KeyCode);
                handler(this, new KeyEventArgs(keyCode | Control.ModifierKeys));
            }
            return false;
        }

        /// <summary>
        /// Removes the filter from the message loop; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            Application.RemoveMessageFilter(this);
        }
    }
}
