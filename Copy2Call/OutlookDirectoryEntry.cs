/*
 * One contact read from the mail client, as the contacts grid shows it and as the contacts.dat
 * cache stores it through BinaryFormatter. The grid generates one column per property, in the
 * order declared here; SetupOutlookView then names and shows or hides each column by property
 * name. ClientIDZoom is carried in the data and always hidden.
 */
using System;

namespace Copy2Call
{
    [Serializable]
    public class OutlookDirectoryEntry
    {
        public string FullName { get; set; }
        public string NickName { get; set; }
        public string CompanyName { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string CompanyTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber2 { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string HomeTelephoneNumber2 { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string Email { get; set; }
        public string ClientIDZoom { get; set; }
    }
}
