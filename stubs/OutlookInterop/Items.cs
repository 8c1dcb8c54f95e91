/*
 * Stand-in for the Outlook interop types: the items of a folder.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// The items of a folder (contacts, distribution lists, folders and others).
    /// </summary>
    public interface Items : IEnumerable
    {
    }
}
