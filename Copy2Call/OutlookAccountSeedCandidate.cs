/*
 * One Outlook store offered for seeding the used accounts from A_USER_EMAIL. SaveValue is the
 * store's display name, the text stored in usedAccounts; the match keys are the display names and
 * SMTP addresses of the accounts delivering to that store. Every comparison is an exact match of
 * trimmed text, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Copy2Call
{
    internal sealed class OutlookAccountSeedCandidate
    {
        private readonly List<string> smtpKeys = new List<string>();
        private readonly List<string> otherKeys = new List<string>();

        public string SaveValue { get; private set; }

        /// <summary>
        /// A candidate known only by its display name, which is both its save value and a key.
        /// </summary>
        public static OutlookAccountSeedCandidate FromDisplayOnly(string displayName)
        {
            var candidate = new OutlookAccountSeedCandidate { SaveValue = (displayName ?? string.Empty).Trim() };
            candidate.AddMatchKey(candidate.SaveValue, false);
            return candidate;
        }

        /// <summary>
        /// Blank keys are ignored; isSmtp marks an SMTP address, the only kind MatchesSmtp uses.
        /// </summary>
        public void AddMatchKey(string key, bool isSmtp)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            (isSmtp ? smtpKeys : otherKeys).Add(key.Trim());
        }

        public bool MatchesSmtp(string email)
        {
            return Matches(smtpKeys, email);
        }

        /// <summary>
        /// True when the text equals any key: an SMTP address, an account name or the display name.
        /// </summary>
        public bool MatchesAny(string text)
        {
            return Matches(smtpKeys, text) || Matches(otherKeys, text);
        }

        private static bool Matches(IEnumerable<string> keys, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return keys.Contains(text.Trim(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
