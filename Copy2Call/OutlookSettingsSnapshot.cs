/*
 * The Outlook settings as they stood at one moment, taken before and after a settings save so the
 * main window can tell what changed: the use flag, the used accounts, the auto refresh and the
 * visible contact fields.
 */
namespace Copy2Call
{
    internal sealed class OutlookSettingsSnapshot
    {
        public bool UseOutlook { get; set; }
        public bool EnableAutoRefresh { get; set; }
        public int AutoRefreshMinutes { get; set; }
        /// <summary>
        /// Trimmed, distinct and sorted ignoring case, so two snapshots compare item by item.
        /// </summary>
        public string[] UsedAccounts { get; set; }
        public bool ShowFullName { get; set; }
        public bool ShowNickname { get; set; }
        public bool ShowMobileTelephone { get; set; }
        public bool ShowCompanyTelephone { get; set; }
        public bool ShowHomeTelephone { get; set; }
        public bool ShowHomeTelephone2 { get; set; }
        public bool ShowBusinessTelephone { get; set; }
        public bool ShowBusinessTelephone2 { get; set; }
        public bool ShowOtherTelephone { get; set; }
        public bool ShowPrimaryTelephone { get; set; }
        public bool ShowCompanyName { get; set; }
        public bool ShowEmail { get; set; }
    }
}
