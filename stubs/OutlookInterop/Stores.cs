/*
 * Stand-in for the Outlook interop types: the collection of stores of a profile.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// The stores of a profile; enumerates Store objects.
    /// </summary>
    public interface Stores : IEnumerable
    {
        /// <summary>
        /// Number of stores.
        /// </summary>
        int Count { get; }
    }
}
