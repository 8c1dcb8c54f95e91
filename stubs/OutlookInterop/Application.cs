/*
 * Stand-in for the Outlook interop types: the running Outlook application.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// The Outlook application object.
    /// </summary>
    public interface Application
    {
        /// <summary>
        /// The MAPI session of the logged-in profile.
        /// </summary>
        NameSpace Session { get; }
    }
}
