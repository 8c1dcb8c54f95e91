/*
 * Stand-in for the Outlook interop types: a contact.
 * Outlook is a host program reached over COM, which Mono lacks; the program obtains these objects
 * only from a running Outlook (Marshal.GetActiveObject), so here nothing creates them and the
 * program takes its own "Outlook not available" path.
 */
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// A contact with the fields the directory shows.
    /// </summary>
    public interface ContactItem
    {
        /// <summary>Full name.</summary>
        string FullName { get; }

        /// <summary>Nickname.</summary>
        string NickName { get; }

        /// <summary>Company name.</summary>
        string CompanyName { get; }

        /// <summary>First e-mail address.</summary>
        string Email1Address { get; }

        /// <summary>Company main telephone number.</summary>
        string CompanyMainTelephoneNumber { get; }

        /// <summary>Mobile telephone number.</summary>
        string MobileTelephoneNumber { get; }

        /// <summary>Home telephone number.</summary>
        string HomeTelephoneNumber { get; }

        /// <summary>Second home telephone number.</summary>
        string Home2TelephoneNumber { get; }

        /// <summary>Business telephone number.</summary>
        string BusinessTelephoneNumber { get; }

        /// <summary>Second business telephone number.</summary>
        string Business2TelephoneNumber { get; }

        /// <summary>Other telephone number.</summary>
        string OtherTelephoneNumber { get; }

        /// <summary>Primary telephone number.</summary>
        string PrimaryTelephoneNumber { get; }
    }
}
