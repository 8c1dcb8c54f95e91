/*
 * Stand-in for the Outlook interop types: one mail account.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// A mail account of the profile.
    /// </summary>
    public interface Account
    {
        /// <summary>
        /// The account's name.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// The account's SMTP address.
        /// </summary>
        string SmtpAddress { get; }

        /// <summary>
        /// The store that receives the account's mail.
        /// </summary>
        Store DeliveryStore { get; }
    }
}
