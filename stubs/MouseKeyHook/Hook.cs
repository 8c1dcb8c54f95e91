/*
 * Stand-in for the Gma.System.MouseKeyHook library (no registry here serves it). A system-wide
 * keyboard hook is a device of the host, so GlobalEvents gives the key events of this program's
 * own windows instead, read from their key messages.
 */
namespace Gma.System.MouseKeyHook
{
    /// <summary>
    /// Entry point of the key hook.
    /// </summary>
    public static class Hook
    {
        /// <summary>
        /// Starts watching the key messages of this program's windows on the calling thread and
        /// returns the source of their events; Dispose stops it.
        /// </summary>
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new KeyMessageFilter();
        }
    }
}
