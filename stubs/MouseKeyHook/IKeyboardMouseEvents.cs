/*
 * Stand-in for the Gma.System.MouseKeyHook library: the key events a hook raises. Disposing it
 * removes the hook.
 */
using System;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    /// <summary>
    /// Key events raised by a hook from Hook.GlobalEvents.
    /// </summary>
    public interface IKeyboardMouseEvents : IDisposable
    {
        /// <summary>
        /// Raised when a key goes down, with the modifiers held at that moment.
        /// </summary>
        event KeyEventHandler KeyDown;

        /// <summary>
        /// Raised when a key is released, with the modifiers held at that moment.
        /// </summary>
        event KeyEventHandler KeyUp;
    }
}
