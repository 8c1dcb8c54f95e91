/*
 * Stand-in for the Outlook interop types: a folder of a store.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// A folder of a store.
    /// </summary>
    public interface MAPIFolder
    {
        /// <summary>
        /// The folder's name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The store the folder belongs to.
        /// </summary>
        Store Store { get; }

        /// <summary>
        /// The kind of item the folder holds by default.
        /// </summary>
        OlItemType DefaultItemType { get; }

        /// <summary>
        /// Whether the folder is shown as an address book.
        /// </summary>
        bool ShowAsOutlookAB { get; }

        /// <summary>
        /// The folder's subfolders.
        /// </summary>
        Folders Folders { get; }

        /// <summary>
        /// The items in the folder.
        /// </summary>
        Items Items { get; }
    }
}
