/*
 * Stand-in for the Outlook interop types: the collection of mail accounts of a profile.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// The mail accounts of a profile.
    /// </summary>
    public interface Accounts
    {
        /// <summary>
        /// Number of accounts.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// The account at a position counted from 1.
        /// </summary>
        Account this[int index] { get; }
    }
}
