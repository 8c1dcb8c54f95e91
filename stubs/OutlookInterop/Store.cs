/*
 * Stand-in for the Outlook interop types: one store (mailbox or data file).
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// A store: a mailbox or a data file.
    /// </summary>
    public interface Store
    {
        /// <summary>
        /// The name the store is shown under.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// The store's unique identifier.
        /// </summary>
        string StoreID { get; }

        /// <summary>
        /// Which kind of Exchange store this is, if any.
        /// </summary>
        OlExchangeStoreType ExchangeStoreType { get; }

        /// <summary>
        /// The top folder of the store.
        /// </summary>
        MAPIFolder GetRootFolder();
    }
}
