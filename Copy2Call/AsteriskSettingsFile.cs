/*
 * The Asterisk and extension settings as one flat object, the view of the Asterisk and Extensions
 * sections of Copy2Call.settings.json that AsteriskSettingsFileStore loads and saves. Extension
 * values are reached through GetExtensionValues and SetExtensionValues, which copy the list, so a
 * caller may edit what it got without touching the object until it sets the list back.
 */
using System.Collections.Generic;

namespace Copy2Call
{
    internal sealed class AsteriskSettingsFile
    {
        private List<string> extensionValues = new List<string>();

        public int SchemaVersion { get; set; }
        public int ConfigVersion { get; set; }
        public string Host { get; set; }
        public string HostSourceMode { get; set; }
        public int Port { get; set; }
        public string Protocol { get; set; }
        public string ProtocolSourceMode { get; set; }
        public string AmiUsername { get; set; }
        /// <summary>
        /// Status only: the password itself lives in AsteriskSecretStore.
        /// </summary>
        public bool AmiPasswordSaved { get; set; }
        public string Context { get; set; }
        public bool UseSettingsExtensions { get; set; }
        public string ExtensionsSourceMode { get; set; }
        public string EnvironmentExtensionLastSeen { get; set; }

        /// <summary>
        /// A copy of the stored extensions in order, null entries as empty strings.
        /// </summary>
        public List<string> GetExtensionValues()
        {
            var values = new List<string>();
            foreach (var value in extensionValues)
            {
                values.Add(value ?? string.Empty);
            }
            return values;
        }

        /// <summary>
        /// Stores a copy of the given list; null clears it.
        /// </summary>
        public void SetExtensionValues(List<string> values)
        {
            extensionValues = values == null ? new List<string>() : new List<string>(values);
        }
    }
}
