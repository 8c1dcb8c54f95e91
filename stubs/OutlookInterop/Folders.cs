/*
 * Stand-in for the Outlook interop types: the subfolders of a folder.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// The subfolders of a folder; enumerates MAPIFolder objects.
    /// </summary>
    public interface Folders : IEnumerable
    {
        /// <summary>
        /// Number of subfolders.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// The subfolder at a position counted from 1.
        /// </summary>
        MAPIFolder this[int index] { get; }
    }
}
