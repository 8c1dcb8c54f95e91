/*
 * Fixed places the self-update and self-relocation code works with, and the default list of update
 * sources. The runtime folder and executable are the same ones the unified config and the startup
 * shortcut use; the only default source is taken from the update URL the config already holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Copy2Call
{
    internal static class Copy2CallUpdateDefaults
    {
        public static string RuntimeRoot
        {
            get { return UnifiedConfigService.RuntimeRoot; }
        }

        public static string RuntimeExePath
        {
            get { return StartupShortcutHelper.RuntimeExePath; }
        }

        /// <summary>
        /// Drops null sources; when none is left and the section holds an update URL, the folder
        /// that URL names its download script in becomes the one enabled source ("Url" for http or
        /// https, "Path" for anything else), since a source is a folder holding the version file
        /// and the setup program. Runs on every normalize; an existing list is never changed
        /// otherwise.
        /// </summary>
        public static void EnsureDefaultSources(UpdateConfigSection update)
        {
            if (update == null) return;
            update.Sources = (update.Sources ?? new List<UpdateSourceConfig>()).Where(source => source != null).ToList();
            if (update.Sources.Count > 0 || string.IsNullOrWhiteSpace(update.Url)) return;

            string url = update.Url.Trim();
            int slash = url.LastIndexOfAny(new[] { '/', '\\' });
            bool namesFile = slash > url.IndexOf("://", StringComparison.Ordinal) + 2 && Path.HasExtension(url.Substring(slash + 1));
            string folder = namesFile ? url.Substring(0, slash) : url;
            bool web = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            update.Sources.Add(new UpdateSourceConfig
            {
                Id = "update-url",
                Enabled = true,
                Type = web ? "Url" : "Path",
                Path = folder,
                Order = 1
            });
        }
    }
}
