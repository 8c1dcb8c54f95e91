/*
 * Stand-in for the Outlook interop types: a folder as met among the items of another folder.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// A folder object; the same members as MAPIFolder.
    /// </summary>
    public interface Folder : MAPIFolder
    {
    }
}
