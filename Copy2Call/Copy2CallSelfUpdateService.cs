/*
 * Looks for a newer version of the program in the update sources of the Update section and, once
 * the user agrees, starts the setup program found there. A source is a folder (local, mapped or a
 * UNC share, connected first with its user name and stored password when it has a user name) or
 * an http(s) address; either holds a "version" file and Copy2Call-setup-auto.exe. The enabled
 * sources are read in their Order on a background thread and the first one offering a newer
 * version than the running one wins. Questions and results are shown on the UI thread of the form
 * that started the check. The automatic check records its time in the config and speaks only when
 * it finds an update; the manual check also says when the program is up to date or when no source
 * could be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Copy2Call
{
    internal static class Copy2CallSelfUpdateService
    {
        private const string VersionFileName = "version";
        private const string SetupFileName = "Copy2Call-setup-auto.exe";
        private const string MessageTitle = "Copy2Call Update";

        /// <summary>
        /// What a source offers: the newer version and where its setup program lies.
        /// </summary>
        private sealed class UpdateOffer
        {
            public UpdateSourceConfig Source;
            public Version Version;
            public string SetupLocation;
            public bool IsWeb;
            public string Password;
        }

        /// <summary>
        /// Runs the check in the background, records it with RecordAutoUpdateCheck and stays silent
        /// unless a source offers a newer version.
        /// </summary>
        public static void StartAutomaticCheck(Form owner, string currentVersion)
        {
            StartCheck(owner, currentVersion, false);
        }

        /// <summary>
        /// Runs the check in the background and reports every outcome: an offer, up to date, no
        /// enabled source or no readable source.
        /// </summary>
        public static void StartManualCheck(Form owner, string currentVersion)
        {
            StartCheck(owner, currentVersion, true);
        }

        private static void StartCheck(Form owner, string currentVersion, bool manual)
        {
            Thread worker = new Thread(delegate() { RunCheck(owner, currentVersion, manual); });
            worker.IsBackground = true;
            worker.Name = manual ? "Copy2CallManualUpdateCheck" : "Copy2CallAutomaticUpdateCheck";
            worker.Start();
        }

        /// <summary>
        /// Reads the enabled sources in Order (ties keep their list order) until one offers a
        /// newer version. A source that cannot be read is logged and the next one is tried.
        /// </summary>
        private static void RunCheck(Form owner, string currentVersion, bool manual)
        {
            string mode = manual ? "manual" : "automatic";
            try
            {
                UpdateConfigSection config = UnifiedConfigService.LoadUpdateSettings();
                List<UpdateSourceConfig> sources = (config.Sources ?? new List<UpdateSourceConfig>())
                    .Where(delegate(UpdateSourceConfig s) { return s != null && s.Enabled; })
                    .OrderBy(delegate(UpdateSourceConfig s) { return s.Order; })
                    .ToList();
                Version current = ParseVersion(currentVersion) ?? new Version(0, 0, 0, 0);
                Copy2CallSelfUpdateLog.Write("update_check_start", "mode=" + mode + "; current=" + currentVersion + "; enabledSources=" + sources.Count.ToString());

                UpdateOffer offer = null;
                int readCount = 0;
                List<string> failures = new List<string>();
                foreach (UpdateSourceConfig source in sources)
                {
                    try
                    {
                        offer = CheckSource(source, current);
                        readCount++;
                        if (offer != null) break;
                    }
                    catch (Exception ex)
                    {
                        failures.Add((source.Path ?? "<no path>") + ": " + ex.Message);
                        Copy2CallSelfUpdateLog.Write("update_source_failed", "path=" + source.Path + "; type=" + ex.GetType().Name + "; message=" + ex.Message);
                    }
                }

                if (!manual)
                {
                    UnifiedConfigService.RecordAutoUpdateCheck(currentVersion, "self-update-auto-check");
                }

                string result = offer != null ? "newer" : sources.Count == 0 ? "no-enabled-source" : readCount == 0 ? "no-readable-source" : "up-to-date";
                Copy2CallSelfUpdateLog.Write("update_check_result", "mode=" + mode + "; result=" + result + "; read=" + readCount.ToString() + "; failed=" + failures.Count.ToString() +
                    (offer == null ? string.Empty : "; version=" + VersionText(offer.Version) + "; source=" + offer.Source.Path));

                if (offer != null)
                {
                    OfferUpdate(owner, offer, current);
                }
                else if (manual && result == "no-enabled-source")
                {
                    Show(owner, "No update source is enabled.\r\n\r\nUse UPDATE PATH in the settings to add one.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (manual && result == "no-readable-source")
                {
                    Show(owner, "No update source could be read:\r\n\r\n" + string.Join("\r\n", failures), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (manual)
                {
                    Show(owner, "Copy2Call is up to date (version " + currentVersion + ")." +
                        (failures.Count == 0 ? string.Empty : "\r\n\r\nThese sources could not be read:\r\n" + string.Join("\r\n", failures)),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Copy2CallSelfUpdateLog.Write("update_check_failed", "mode=" + mode + "; type=" + ex.GetType().Name + "; message=" + ex.Message);
                if (manual)
                {
                    TryShow(owner, "The update check failed:\r\n" + ex.Message, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Returns null when the source holds the same or an older version, and an offer when it
        /// holds a newer one. Throws when the source cannot be read, its version file holds no
        /// version, or a folder source has a newer version but no setup program.
        /// </summary>
        private static UpdateOffer CheckSource(UpdateSourceConfig source, Version current)
        {
            string path = (source.Path ?? string.Empty).Trim();
            if (path.Length == 0) throw new InvalidOperationException("no path is set");

            string password = null;
            if (!string.IsNullOrWhiteSpace(source.CredentialKey))
            {
                Copy2CallUpdateCredentialStore.TryReadPassword(source.CredentialKey, out password);
            }

            bool web = path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            string versionText;
            if (web)
            {
                using (WebClient client = CreateWebClient(source.Username, password))
                {
                    versionText = client.DownloadString(CombineUrl(path, VersionFileName));
                }
            }
            else
            {
                ConnectShareIfNeeded(path, source.Username, password);
                versionText = File.ReadAllText(Path.Combine(path, VersionFileName));
            }

            Version offered = ParseVersion(versionText);
            if (offered == null) throw new InvalidDataException("the version file holds no version");
            Copy2CallSelfUpdateLog.Write("update_source_read", "path=" + path + "; type=" + source.Type + "; version=" + VersionText(offered) + "; current=" + VersionText(current));
            if (offered.CompareTo(current) <= 0) return null;

            string setup = web ? CombineUrl(path, SetupFileName) : Path.Combine(path, SetupFileName);
            if (!web && !File.Exists(setup))
            {
                throw new FileNotFoundException("version " + VersionText(offered) + " is offered but " + SetupFileName + " is missing", setup);
            }

            return new UpdateOffer { Source = source, Version = offered, SetupLocation = setup, IsWeb = web, Password = password };
        }

        /// <summary>
        /// Asks the user and, on Yes, starts the setup program; a web source's setup program is
        /// first downloaded to a temporary folder. A failed start is reported in both modes.
        /// </summary>
        private static void OfferUpdate(Form owner, UpdateOffer offer, Version current)
        {
            DialogResult answer = Show(owner,
                "Copy2Call " + VersionText(offer.Version) + " is available (installed: " + VersionText(current) + ").\r\n\r\nSource: " + offer.Source.Path + "\r\n\r\nInstall the update now?",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            Copy2CallSelfUpdateLog.Write("update_offer_answer", "version=" + VersionText(offer.Version) + "; answer=" + answer);
            if (answer != DialogResult.Yes) return;

            try
            {
                string setupPath = offer.SetupLocation;
                if (offer.IsWeb)
                {
                    string folder = Path.Combine(Path.GetTempPath(), "Copy2CallUpdate", offer.Version.ToString());
                    Directory.CreateDirectory(folder);
                    setupPath = Path.Combine(folder, SetupFileName);
                    using (WebClient client = CreateWebClient(offer.Source.Username, offer.Password))
                    {
                        client.DownloadFile(offer.SetupLocation, setupPath);
                    }
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = setupPath,
                    WorkingDirectory = Path.GetDirectoryName(setupPath),
                    UseShellExecute = true
                });
                Copy2CallSelfUpdateLog.Write("update_setup_started", "path=" + setupPath + "; version=" + VersionText(offer.Version));
            }
            catch (Exception ex)
            {
                Copy2CallSelfUpdateLog.Write("update_setup_failed", "path=" + offer.SetupLocation + "; type=" + ex.GetType().Name + "; message=" + ex.Message);
                TryShow(owner, "The setup program could not be started:\r\n" + ex.Message, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Takes the first non-empty line, drops a leading "v", and reads one to four numeric
        /// parts; missing parts count as 0, so "3.6.11" equals "3.6.11.0". Null when unreadable.
        /// </summary>
        private static Version ParseVersion(string text)
        {
            if (text == null) return null;
            string line = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(delegate(string l) { return l.Trim().TrimStart('\uFEFF', 'v', 'V'); })
                .FirstOrDefault(delegate(string l) { return l.Length > 0; });
            if (line == null) return null;

            string[] parts = line.Split('.');
            if (parts.Length > 4) return null;
            int[] numbers = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
            }
            return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        private static string VersionText(Version version)
        {
            return version.Revision == 0 ? version.ToString(3) : version.ToString();
        }

        private static string CombineUrl(string baseUrl, string fileName)
        {
            return baseUrl.TrimEnd('/') + "/" + fileName;
        }

        private static WebClient CreateWebClient(string username, string password)
        {
            WebClient client = new WebClient { Encoding = Encoding.UTF8 };
            if (!string.IsNullOrWhiteSpace(username))
            {
                client.Credentials = new NetworkCredential(username, password ?? string.Empty);
            }
            return client;
        }

        /// <summary>
        /// For a UNC path with a user name, connects \\server\share with that user and the stored
        /// password before it is read. The result is only logged: an existing connection or a
        /// system without the Windows network API leaves the read itself to succeed or fail.
        /// </summary>
        private static void ConnectShareIfNeeded(string path, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || !path.StartsWith(@"\\", StringComparison.Ordinal)) return;
            string[] parts = path.TrimStart('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return;

            string share = @"\\" + parts[0] + @"\" + parts[1];
            try
            {
                int result = WNetAddConnection2(new NetResource { Type = ResourceTypeDisk, RemoteName = share }, password, username, 0);
                Copy2CallSelfUpdateLog.Write("update_share_connect", "share=" + share + "; user=" + username + "; passwordStored=" + (password != null).ToString() + "; result=" + result.ToString());
            }
            catch (Exception ex)
            {
                Copy2CallSelfUpdateLog.Write("update_share_connect_failed", "share=" + share + "; type=" + ex.GetType().Name + "; message=" + ex.Message);
            }
        }

        private const int ResourceTypeDisk = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        /// <summary>
        /// Shows the message on the owner's UI thread, owned by the form only while it is visible
        /// (a hidden tray window would hide the box too).
        /// </summary>
        private static DialogResult Show(Form owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Func<DialogResult> show = delegate
            {
                IWin32Window parent = owner != null && owner.Visible ? owner : null;
                return MessageBox.Show(parent, text, MessageTitle, buttons, icon);
            };
            if (owner != null && !owner.IsDisposed && owner.IsHandleCreated)
            {
                return (DialogResult)owner.Invoke(show);
            }
            return show();
        }

        private static void TryShow(Form owner, string text, MessageBoxIcon icon)
        {
            try
            {
                Show(owner, text, MessageBoxButtons.OK, icon);
            }
            catch (Exception ex)
            {
                Copy2CallSelfUpdateLog.Write("update_message_failed", "type=" + ex.GetType().Name + "; message=" + ex.Message);
            }
        }
    }
}
