/*
 * Stand-in for the Outlook interop types: the kinds of item a folder holds.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Kinds of Outlook item (only the one the program checks for).
    /// </summary>
    public enum OlItemType
    {
        /// <summary>Contact items.</summary>
        olContactItem = 2
    }
}
