/*
 * The values AsteriskSettingsService.GetRuntimeSettings resolves for opening the manager
 * connection: where to connect, with which login, and which extensions to follow.
 */
using System.Collections.Generic;

namespace Copy2Call
{
    internal sealed class AsteriskRuntimeSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Protocol { get; set; }
        public string AmiUsername { get; set; }
        public string AmiPassword { get; set; }
        public string ExtenContext { get; set; }
        public List<string> Extensions { get; set; }
        public bool UseSettingsExtensions { get; set; }
        /// <summary>
        /// "local-json" or "environment": where the extensions came from.
        /// </summary>
        public string SourceSummary { get; set; }

        /// <summary>
        /// True when a non-empty password was resolved.
        /// </summary>
        public bool HasPassword
        {
            get { return !string.IsNullOrEmpty(AmiPassword); }
        }
    }
}
