/*
 * Stand-in for the Outlook interop types: the MAPI session of a profile.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// The MAPI session: the profile's stores and mail accounts.
    /// </summary>
    public interface NameSpace
    {
        /// <summary>
        /// The stores (mailboxes, data files) open in the profile.
        /// </summary>
        Stores Stores { get; }

        /// <summary>
        /// The mail accounts of the profile.
        /// </summary>
        Accounts Accounts { get; }
    }
}
