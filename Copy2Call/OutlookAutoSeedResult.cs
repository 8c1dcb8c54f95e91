/*
 * The outcome of UnifiedConfigService.SeedOutlookUsedAccountFromAUserEmailMatch: whether the
 * account matched from A_USER_EMAIL was stored as the first used Outlook account, and why not.
 */
namespace Copy2Call
{
    internal sealed class OutlookAutoSeedResult
    {
        /// <summary>
        /// For example "seeded", "env-missing", "invalid-email", "existing-used-accounts-preserved",
        /// "auto-seed-already-done" or "no-match".
        /// </summary>
        public string Status { get; set; }
        public bool Seeded { get; set; }
        public bool AUserEmailPresent { get; set; }
        public string AUserEmailSource { get; set; }
        public int UsedAccountsBefore { get; set; }
        public int UsedAccountsAfter { get; set; }
        public bool AutoSeedAlreadyDone { get; set; }
        public bool LocalUseOutlook { get; set; }
    }
}
