/*
 * Loads and saves AsteriskSettingsFile. The settings live in Copy2Call.settings.json, so both
 * calls go to UnifiedConfigService, which creates the file when it is missing and keeps every other
 * section as it is when the Asterisk part is saved. ConfigPath names the former separate
 * Asterisk.settings.json, which the settings-save trace reports as a legacy file that is ignored.
 */
using System.IO;

namespace Copy2Call
{
    internal static class AsteriskSettingsFileStore
    {
        public static string ConfigPath
        {
            get { return Path.Combine(UnifiedConfigService.RuntimeRoot, "Asterisk.settings.json"); }
        }

        /// <summary>
        /// A fresh object each call, so callers may change it freely before Save.
        /// </summary>
        public static AsteriskSettingsFile LoadOrCreate()
        {
            return UnifiedConfigService.LoadAsteriskSettings();
        }

        public static void Save(AsteriskSettingsFile file, string reason)
        {
            UnifiedConfigService.SaveAsteriskSettings(file, reason);
        }
    }
}
