/*
 * One row of the call history, as the history grid shows it and history2.csv stores it. CallType
 * is "In" or "Out" and IsAnswered "True" or "False", the texts the history filters compare with.
 * TypeIcon is not stored: it is rebuilt from CallType and IsAnswered when the history loads.
 */
using System.Drawing;

namespace Copy2Call
{
    public class HistoryDirectoryEntry
    {
        public Icon TypeIcon { get; set; }
        public string PhoneNum { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public string CallDate { get; set; }
        public string CallType { get; set; }
        public string IsAnswered { get; set; }
    }
}
