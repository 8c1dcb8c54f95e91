/*
 * Reads the tool's old settings from the roaming config file, the runtime user.config, a per-user
 * user.config found under LocalApplicationData, source-tree App.config and Settings.settings, plus
 * environment variables and registry keys, and writes two timestamped files under the LOGS folder:
 * a text report and a JSON preview of the unified settings. Run creates a collector whose
 * constructor fixes every path. RunInternal then loads the sources into dictionaries, picks one
 * value per setting from an ordered list of candidates, builds the preview from those picks and
 * writes both files. The order matters: decisions read the dictionaries that LoadSources fills,
 * and the preview reads the decisions by display name. Sensitive values go through MaskValue
 * before they reach either output, and the real target settings file is never written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Copy2Call
{
    /// <summary>
    /// Read-only diagnostic collector for future unified Copy2Call configuration.
    /// Requested /config-dry-run mode calls this class and exits before normal WinForms startup.
    /// It never touches Asterisk, Outlook, CRM, registry repair, protocol repair, or startup repair.
    /// </summary>
    internal sealed class UnifiedConfigDryRunCollector
    {
        /// <summary>
        /// Used only to build realUnifiedConfigPath, which the report names as the file that was
        /// not written.
        /// </summary>
        private const string TargetConfigFileName = "Copy2Call.settings.json";

        /// <summary>
        /// Each name gets a row in the report's environment table, in this order; only some of them
        /// also act as a candidate in BuildSettingDecisions.
        /// </summary>
        private static readonly string[] EnvironmentVariableNames = new[]
        {
            "A_C2C_IP",
            "A_C2C_EXT",
            "A_C2C_PROTOCOL",
            "A_C2C_START_CRM",
            "A_C2C_USE_OL",
            "A_C2C_ADDR",
            "A_C2C_NOT_OPEN_CRM_NUMBER",
            "A_USER_EMAIL",
            "A_C2C_FOLDER",
            "A_C2C_ADVER_URL",
            "A_C2C_NEW_TICKET",
            "A_C2C_CURRENT_IP",
            "A_C2C_CLIENT_INDEX"
        };
        /// <summary>
        /// Membership sets the Deprecated flag and note in the environment table. A_C2C_NEW_TICKET
        /// is still a last-priority candidate for the new-ticket URL.
        /// </summary>
        private static readonly HashSet<string> DeprecatedEnvironmentVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "A_C2C_ADVER_URL",
            "A_C2C_NEW_TICKET"
        };

        /// <summary>
        /// Roaming AppData\COPY2CALL. It holds the runtime configs, the LOGS output folder and the
        /// path of the settings file that is reported but never created.
        /// </summary>
        private readonly string runtimeRoot;
        private readonly string logsRoot;
        private readonly string runtimeConfigPath;
        private readonly string runtimeUserConfigPath;
        private readonly string realUnifiedConfigPath;
        /// <summary>
        /// Empty string when no ancestor of the base directory holds both the solution file and
        /// AstTray\App.config. The two source paths below are then empty too and read as missing.
        /// </summary>
        private readonly string sourceRoot;
        private readonly string sourceAppConfigPath;
        private readonly string settingsSettingsPath;

        /// <summary>
        /// These start as empty case-insensitive dictionaries and are replaced in LoadSources.
        /// Lookups by key ignore case, so "astUser" and "astuser" find the same entry.
        /// </summary>
        private Dictionary<string, string> runtimeAppSettings;
        private Dictionary<string, string> sourceAppSettings;
        private Dictionary<string, string> runtimeUserSettings;
        private Dictionary<string, string> hiddenUserSettings;
        private Dictionary<string, string> settingsDefaults;
        /// <summary>
        /// Candidate paths in directory enumeration order. Only the first one is parsed, but the
        /// report shows the total count.
        /// </summary>
        private List<string> hiddenUserConfigPaths;

        /// <summary>
        /// Only computes paths and empty containers. Apart from FindSourceRoot probing for files,
        /// nothing is read here, so a missing file cannot throw at construction.
        /// </summary>
        private UnifiedConfigDryRunCollector()
        {
            runtimeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "COPY2CALL");
            logsRoot = Path.Combine(runtimeRoot, "LOGS");
            runtimeConfigPath = Path.Combine(runtimeRoot, "Copy2Call.exe.config");
            runtimeUserConfigPath = Path.Combine(runtimeRoot, "user.config");
            realUnifiedConfigPath = Path.Combine(runtimeRoot, TargetConfigFileName);
            sourceRoot = FindSourceRoot();
            sourceAppConfigPath = string.IsNullOrWhiteSpace(sourceRoot) ? string.Empty : Path.Combine(sourceRoot, "AstTray", "App.config");
            settingsSettingsPath = string.IsNullOrWhiteSpace(sourceRoot) ? string.Empty : Path.Combine(sourceRoot, "AstTray", "Properties", "Settings.settings");
            runtimeAppSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            sourceAppSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            runtimeUserSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            hiddenUserSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            settingsDefaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            hiddenUserConfigPaths = new List<string>();
        }

        /// <summary>
        /// Each call gets a fresh collector, so no state from one run leaks into the next.
        /// </summary>
        public static UnifiedConfigDryRunResult Run()
        {
            var collector = new UnifiedConfigDryRunCollector();
            return collector.RunInternal();
        }

        private UnifiedConfigDryRunResult RunInternal()
        {
            // This runs outside the try. A failure to create the LOGS folder goes to the caller
            // instead of producing a failure report.
            Directory.CreateDirectory(logsRoot);
            // The timestamp has one-second resolution, so two runs in the same second write to,
            // and overwrite, the same report and preview names.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string reportPath = Path.Combine(logsRoot, "Copy2CallUnifiedConfigDryRun_" + stamp + ".txt");
            string previewPath = Path.Combine(logsRoot, "Copy2Call.settings.preview." + stamp + ".json");

            try
            {
                // Any exception in these steps, such as malformed XML in a config file, ends in
                // the catch block. That block replaces the report with a two-line error text and
                // leaves the preview path empty.
                LoadSources();
                var envStatuses = CollectEnvironmentStatuses();
                var registryStatus = CollectRegistryStatus();
                var decisions = BuildSettingDecisions();
                var preview = BuildPreviewConfig(decisions, registryStatus);
                // The preview is written before the report so that the report can list the preview
                // path. If this write fails, the report holds only the error text.
                WritePreviewJson(previewPath, preview);
                WriteReport(reportPath, previewPath, envStatuses, registryStatus, decisions);

                return new UnifiedConfigDryRunResult
                {
                    Success = true,
                    ReportPath = reportPath,
                    PreviewJsonPath = previewPath,
                    ErrorMessage = string.Empty
                };
            }
            catch (Exception ex)
            {
                // Only the exception type and message are recorded here, with no source or
                // decision details.
                File.WriteAllText(reportPath,
                    "Copy2Call unified config dry-run failed." + Environment.NewLine +
                    "Error: " + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine,
                    Encoding.UTF8);

                return new UnifiedConfigDryRunResult
                {
                    Success = false,
                    ReportPath = reportPath,
                    PreviewJsonPath = string.Empty,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Each reader returns an empty dictionary for a blank or nonexistent path, so absent files
        /// count as "no values" rather than errors.
        /// </summary>
        private void LoadSources()
        {
            runtimeAppSettings = ReadAppSettings(runtimeConfigPath);
            sourceAppSettings = ReadAppSettings(sourceAppConfigPath);
            runtimeUserSettings = ReadUserSettings(runtimeUserConfigPath);
            hiddenUserConfigPaths = FindHiddenUserConfigPaths();
            // If several hidden candidates exist, only the first in enumeration order supplies
            // values; the others appear only in the report list.
            hiddenUserSettings = hiddenUserConfigPaths.Count == 0
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : ReadUserSettings(hiddenUserConfigPaths[0]);
            settingsDefaults = ReadSettingsDefaults(settingsSettingsPath);
        }

        /// <summary>
        /// Builds one row per name in EnvironmentVariableNames. The Process/User/Machine columns
        /// show presence per scope, and the chosen source comes from Copy2CallEnvironmentService,
        /// so the report shows which scope that service picked.
        /// </summary>
        private List<DryRunEnvironmentVariableStatus> CollectEnvironmentStatuses()
        {
            var values = new List<DryRunEnvironmentVariableStatus>();
            foreach (var name in EnvironmentVariableNames)
            {
                // A value made only of whitespace counts as absent in all three scope checks
                // below.
                string processValue = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process);
                string userValue = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
                string machineValue = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
                var chosen = Copy2CallEnvironmentService.ReadEnvVarWithSource(name);
                values.Add(new DryRunEnvironmentVariableStatus
                {
                    Name = name,
                    ProcessPresent = !string.IsNullOrWhiteSpace(processValue),
                    UserPresent = !string.IsNullOrWhiteSpace(userValue),
                    MachinePresent = !string.IsNullOrWhiteSpace(machineValue),
                    ChosenSource = chosen.Present ? "Env:" + chosen.Source.ToString() : "<missing>",
                    Deprecated = DeprecatedEnvironmentVariables.Contains(name),
                    Note = DeprecatedEnvironmentVariables.Contains(name) ? "Deprecated; report only, do not migrate by default." : string.Empty
                });
            }

            return values;
        }

        /// <summary>
        /// Opens every key read-only and disposes it right away. Only presence flags and one masked
        /// preview leave this method, never raw registry data.
        /// </summary>
        private DryRunRegistryStatus CollectRegistryStatus()
        {
            var status = new DryRunRegistryStatus();

            using (var protocolRoot = Registry.CurrentUser.OpenSubKey("Software\\Classes\\copy2call"))
            {
                status.ProtocolKeyPresent = protocolRoot != null;
            }

            using (var icon = Registry.CurrentUser.OpenSubKey("Software\\Classes\\copy2call\\DefaultIcon"))
            {
                // The icon counts as present only when the key exists and has a default (unnamed)
                // value.
                status.ProtocolDefaultIconPresent = icon != null && icon.GetValue(string.Empty) != null;
            }

            using (var command = Registry.CurrentUser.OpenSubKey("Software\\Classes\\copy2call\\shell\\open\\command"))
            {
                object value = command == null ? null : command.GetValue(string.Empty);
                status.ProtocolCommandPresent = value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value));
                // The name "copy2call command" contains COMMAND, so MaskValue reports only the
                // trimmed length, for example "<present length=42>", never the command text.
                status.ProtocolCommandPreview = status.ProtocolCommandPresent
                    ? MaskValue("copy2call command", Convert.ToString(value))
                    : "<missing>";
            }

            using (var outlook = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Office\\Outlook"))
            {
                status.OutlookInstallKeyPresent = outlook != null;
            }

            // Stops at the first profile key that exists; the flag is true if any listed path is
            // found under HKCU.
            status.OutlookProfileKeyPresent = HasAnyCurrentUserRegistryKey(new[]
            {
                "Software\\Microsoft\\Office\\16.0\\Outlook\\Profiles",
                "Software\\Microsoft\\Office\\15.0\\Outlook\\Profiles",
                "Software\\Microsoft\\Office\\14.0\\Outlook\\Profiles",
                "Software\\Microsoft\\Office\\12.0\\Outlook\\Profiles",
                "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles"
            });

            using (var run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                // Matches any Run value whose name contains "Copy2Call" in any case, whatever that
                // value points to.
                status.StartupRunKeyUsed = run != null && run.GetValueNames().Any(name => name.IndexOf("Copy2Call", StringComparison.OrdinalIgnoreCase) >= 0);
            }

            return status;
        }

        /// <summary>
        /// Each Choose call lists candidates from highest to lowest priority. The first present,
        /// non-blank candidate wins, and every candidate is kept for the report. Display names here
        /// must match the strings BuildPreviewConfig passes to Raw, or the preview field comes out
        /// empty.
        /// </summary>
        private List<DryRunSettingDecision> BuildSettingDecisions()
        {
            var decisions = new List<DryRunSettingDecision>();

            // The environment variable outranks every file source here. For example, if A_C2C_IP
            // is set and user.config also has asteriskHost, the environment wins and the report
            // notes a conflict when the two values differ.
            decisions.Add(Choose("Asterisk IP / Address", "Asterisk.Host", "would import",
                EnvSource("A_C2C_IP"),
                SettingSource("user.config:asteriskHost", runtimeUserSettings, "asteriskHost"),
                SettingSource("hidden user.config:asteriskHost", hiddenUserSettings, "asteriskHost"),
                SettingSource("runtime config:astHost", runtimeAppSettings, "astHost"),
                SettingSource("source App.config:astHost", sourceAppSettings, "astHost")));

            // Port has no environment candidate. The literal "5038" is always present, so this
            // decision never ends in "would skip".
            decisions.Add(Choose("Asterisk Port", "Asterisk.Port", "would import",
                SettingSource("user.config:asteriskPort", runtimeUserSettings, "asteriskPort"),
                SettingSource("hidden user.config:asteriskPort", hiddenUserSettings, "asteriskPort"),
                SettingSource("runtime config:astPort", runtimeAppSettings, "astPort"),
                SettingSource("source App.config:astPort", sourceAppSettings, "astPort"),
                LiteralSource("hardcoded default", "5038")));

            decisions.Add(Choose("Asterisk Protocol", "Asterisk.Protocol", "would import",
                EnvSource("A_C2C_PROTOCOL"),
                SettingSource("user.config:asteriskProtocol", runtimeUserSettings, "asteriskProtocol"),
                SettingSource("hidden user.config:asteriskProtocol", hiddenUserSettings, "asteriskProtocol"),
                SettingSource("runtime config:astPeerType", runtimeAppSettings, "astPeerType"),
                SettingSource("source App.config:astPeerType", sourceAppSettings, "astPeerType"),
                LiteralSource("hardcoded default", "SIP")));

            // The two runtime entries look up the same dictionary key because lookups ignore case.
            // Equal values then collapse in Choose's distinct check and raise no conflict.
            decisions.Add(Choose("AMI Username", "Asterisk.AmiUsername", "would import",
                SettingSource("user.config:asteriskAmiUsername", runtimeUserSettings, "asteriskAmiUsername"),
                SettingSource("hidden user.config:asteriskAmiUsername", hiddenUserSettings, "asteriskAmiUsername"),
                SettingSource("runtime config:astUser", runtimeAppSettings, "astUser"),
                SettingSource("runtime config:astuser", runtimeAppSettings, "astuser"),
                SettingSource("source App.config:astuser", sourceAppSettings, "astuser")));

            // BoolSource is always present, so the DPAPI file-existence flag always wins with
            // "true" or "false". The astPass fallbacks can only appear in the source list and the
            // conflict note, where their key contains PASS and they show as "<masked>".
            decisions.Add(Choose("AMI Password", "Asterisk.AmiPasswordSaved", "preserve DPAPI",
                BoolSource("DPAPI secret", File.Exists(AsteriskSecretStore.SecretPath)),
                SettingSource("runtime config:astPass fallback", runtimeAppSettings, "astPass"),
                SettingSource("source App.config:astPass fallback", sourceAppSettings, "astPass")));

            decisions.Add(Choose("Asterisk Context", "Asterisk.Context", "would import",
                SettingSource("user.config:asteriskContext", runtimeUserSettings, "asteriskContext"),
                SettingSource("hidden user.config:asteriskContext", hiddenUserSettings, "asteriskContext"),
                SettingSource("runtime config:astExtenContext", runtimeAppSettings, "astExtenContext"),
                SettingSource("source App.config:astExtenContext", sourceAppSettings, "astExtenContext"),
                LiteralSource("hardcoded default", "from-internal")));

            decisions.Add(Choose("Use Settings Extensions", "Extensions.UseSettingsExtensions", "would import",
                SettingSource("user.config:enableExt", runtimeUserSettings, "enableExt"),
                SettingSource("hidden user.config:enableExt", hiddenUserSettings, "enableExt"),
                SettingSource("Settings.settings default:enableExt", settingsDefaults, "enableExt")));

            // Only extension 1 reads the environment and the app configs; extensions 2 to 4 come
            // only from the two user.config dictionaries.
            decisions.Add(Choose("Extension 1", "Extensions.Values[0] or A_C2C_EXT", "would import",
                EnvSource("A_C2C_EXT"),
                SettingSource("user.config:ext", runtimeUserSettings, "ext"),
                SettingSource("hidden user.config:ext", hiddenUserSettings, "ext"),
                SettingSource("runtime config:astExten", runtimeAppSettings, "astExten"),
                SettingSource("source App.config:astExten", sourceAppSettings, "astExten")));

            decisions.Add(Choose("Extension 2", "Extensions.Values[1]", "would import",
                SettingSource("user.config:ext2", runtimeUserSettings, "ext2"),
                SettingSource("hidden user.config:ext2", hiddenUserSettings, "ext2")));

            decisions.Add(Choose("Extension 3", "Extensions.Values[2]", "would import",
                SettingSource("user.config:ext3", runtimeUserSettings, "ext3"),
                SettingSource("hidden user.config:ext3", hiddenUserSettings, "ext3")));

            decisions.Add(Choose("Extension 4", "Extensions.Values[3]", "would import",
                SettingSource("user.config:ext4", runtimeUserSettings, "ext4"),
                SettingSource("hidden user.config:ext4", hiddenUserSettings, "ext4")));

            decisions.Add(Choose("CRM URL", "CRM.Url", "would import",
                EnvSource("A_C2C_ADDR"),
                SettingSource("user.config:CRMURL", runtimeUserSettings, "CRMURL"),
                SettingSource("hidden user.config:CRMURL", hiddenUserSettings, "CRMURL"),
                SettingSource("runtime config:ScreenPopPath", runtimeAppSettings, "ScreenPopPath"),
                SettingSource("source App.config:ScreenPopPath", sourceAppSettings, "ScreenPopPath")));

            decisions.Add(Choose("CRM URL Enabled", "CRM.UseCustomUrl", "would import",
                SettingSource("user.config:enableURL", runtimeUserSettings, "enableURL"),
                SettingSource("hidden user.config:enableURL", hiddenUserSettings, "enableURL"),
                SettingSource("Settings.settings default:enableURL", settingsDefaults, "enableURL")));

            decisions.Add(Choose("Start CRM on call", "CRM.StartOnCall", "would import",
                EnvSource("A_C2C_START_CRM"),
                SettingSource("user.config:startCRM", runtimeUserSettings, "startCRM"),
                SettingSource("hidden user.config:startCRM", hiddenUserSettings, "startCRM"),
                SettingSource("Settings.settings default:startCRM", settingsDefaults, "startCRM")));

            decisions.Add(Choose("Show CRM in context menu", "CRM.ShowContextMenu", "would import",
                SettingSource("user.config:enableContextMenu", runtimeUserSettings, "enableContextMenu"),
                SettingSource("hidden user.config:enableContextMenu", hiddenUserSettings, "enableContextMenu"),
                SettingSource("Settings.settings default:enableContextMenu", settingsDefaults, "enableContextMenu")));

            // Unlike the CRM URL, the environment variable comes last here, so any user.config
            // value outranks A_C2C_NEW_TICKET.
            decisions.Add(Choose("CRM New Ticket URL", "CRM.NewTicketUrl", "would import",
                SettingSource("user.config:openTicket_CRMURL", runtimeUserSettings, "openTicket_CRMURL"),
                SettingSource("hidden user.config:openTicket_CRMURL", hiddenUserSettings, "openTicket_CRMURL"),
                EnvSource("A_C2C_NEW_TICKET")));

            decisions.Add(Choose("CRM Disabled Phone", "CRM.DisabledPhoneNumbers", "would import",
                EnvSource("A_C2C_NOT_OPEN_CRM_NUMBER"),
                SettingSource("user.config:disableCRMphone", runtimeUserSettings, "disableCRMphone"),
                SettingSource("hidden user.config:disableCRMphone", hiddenUserSettings, "disableCRMphone")));

            decisions.Add(Choose("Use Outlook", "Outlook.UseOutlook", "would import",
                EnvSource("A_C2C_USE_OL"),
                SettingSource("user.config:useOutlook", runtimeUserSettings, "useOutlook"),
                SettingSource("hidden user.config:useOutlook", hiddenUserSettings, "useOutlook"),
                SettingSource("Settings.settings default:useOutlook", settingsDefaults, "useOutlook")));

            // A_USER_EMAIL is the last candidate, used only when neither user.config dictionary
            // has usedAccounts.
            decisions.Add(Choose("Outlook Used Accounts", "Outlook.UsedAccounts", "would import",
                SettingSource("user.config:usedAccounts", runtimeUserSettings, "usedAccounts"),
                SettingSource("hidden user.config:usedAccounts", hiddenUserSettings, "usedAccounts"),
                EnvSource("A_USER_EMAIL")));

            // The Outlook field toggles, auto-refresh and history filters all share the three-tier
            // order from AddBoolSetting: user.config, then hidden user.config, then the
            // Settings.settings default.
            AddBoolSetting(decisions, "Outlook Full Name", "Outlook.Fields.FullName", "showFullName");
            AddBoolSetting(decisions, "Outlook Nickname", "Outlook.Fields.Nickname", "showNickname");
            AddBoolSetting(decisions, "Outlook Mobile Phone", "Outlook.Fields.MobilePhone", "showMobileTelephone");
            AddBoolSetting(decisions, "Outlook Home Phone", "Outlook.Fields.HomePhone", "showHomeTelephone");
            AddBoolSetting(decisions, "Outlook Home Phone 2", "Outlook.Fields.HomePhone2", "showHomeTelephone2");
            AddBoolSetting(decisions, "Outlook Work Phone", "Outlook.Fields.WorkPhone", "showBusinessTelephone");
            AddBoolSetting(decisions, "Outlook Work Phone 2", "Outlook.Fields.WorkPhone2", "showBusinessTelephone2");
            AddBoolSetting(decisions, "Outlook Other Phone", "Outlook.Fields.OtherPhone", "showOtherTelephone");
            AddBoolSetting(decisions, "Outlook Primary Phone", "Outlook.Fields.PrimaryPhone", "showPrimaryTelephone");
            AddBoolSetting(decisions, "Outlook Company Main Phone", "Outlook.Fields.CompanyMainPhone", "showCompanyTelephone");
            AddBoolSetting(decisions, "Outlook Company Name", "Outlook.Fields.CompanyName", "showCompanyName");
            AddBoolSetting(decisions, "Outlook Email", "Outlook.Fields.Email", "showEmail");
            AddBoolSetting(decisions, "Outlook Auto Refresh Enabled", "Outlook.AutoRefresh.Enabled", "enableOLRefresh");
            decisions.Add(Choose("Outlook Auto Refresh Minutes", "Outlook.AutoRefresh.Minutes", "would import",
                SettingSource("user.config:OLRefreshTime", runtimeUserSettings, "OLRefreshTime"),
                SettingSource("hidden user.config:OLRefreshTime", hiddenUserSettings, "OLRefreshTime"),
                SettingSource("Settings.settings default:OLRefreshTime", settingsDefaults, "OLRefreshTime")));

            decisions.Add(Choose("Search on phones", "Search.SearchPhones", "would import",
                SettingSource("user.config:searchPhones", runtimeUserSettings, "searchPhones"),
                SettingSource("hidden user.config:searchPhones", hiddenUserSettings, "searchPhones"),
                SettingSource("Settings.settings default:searchPhones", settingsDefaults, "searchPhones")));

            decisions.Add(Choose("History Max Items", "History.MaxItems", "would import",
                SettingSource("user.config:txtHistoryItems", runtimeUserSettings, "txtHistoryItems"),
                SettingSource("hidden user.config:txtHistoryItems", hiddenUserSettings, "txtHistoryItems"),
                SettingSource("Settings.settings default:txtHistoryItems", settingsDefaults, "txtHistoryItems")));

            AddBoolSetting(decisions, "History Filter Answered", "History.Filters.Answered", "cbH_Answered");
            AddBoolSetting(decisions, "History Filter Not Answered", "History.Filters.NotAnswered", "cbH_NotAnswered");
            AddBoolSetting(decisions, "History Filter Inbound", "History.Filters.Inbound", "cbH_Inbound");
            AddBoolSetting(decisions, "History Filter Outbound", "History.Filters.Outbound", "cbH_Outbound");

            decisions.Add(Choose("Update URL", "Update.Url", "would import",
                SettingSource("user.config:update_url", runtimeUserSettings, "update_url"),
                SettingSource("hidden user.config:update_url", hiddenUserSettings, "update_url"),
                SettingSource("Settings.settings default:update_url", settingsDefaults, "update_url")));

            // Directory settings are read only from the app configs, never from user.config or the
            // environment.
            decisions.Add(Choose("Directory Local Path", "Directory.LocalPath", "would import",
                SettingSource("runtime config:myDirectoryPath", runtimeAppSettings, "myDirectoryPath"),
                SettingSource("source App.config:myDirectoryPath", sourceAppSettings, "myDirectoryPath")));

            decisions.Add(Choose("Directory Shared Path", "Directory.SharedPath", "would import",
                SettingSource("runtime config:sharedDirectoryPath", runtimeAppSettings, "sharedDirectoryPath"),
                SettingSource("source App.config:sharedDirectoryPath", sourceAppSettings, "sharedDirectoryPath")));

            decisions.Add(Choose("Directory Shared Type", "Directory.SharedType", "would import",
                SettingSource("runtime config:sharedDirectoryType", runtimeAppSettings, "sharedDirectoryType"),
                SettingSource("source App.config:sharedDirectoryType", sourceAppSettings, "sharedDirectoryType")));

            // Records the live startup state from StartupShortcutHelper as an always-present
            // candidate with the "preserve" action; BuildPreviewConfig queries that helper again
            // directly.
            decisions.Add(Choose("Start with Windows", "Startup.ActualShortcutEnabled", "preserve",
                BoolSource("Startup shortcut actual state", StartupShortcutHelper.IsStartupEnabled())));

            return decisions;
        }

        /// <summary>
        /// The settingName is both the dictionary key and the suffix of each source label, so one
        /// name drives all three lookups. Despite the method's name, nothing here forces a boolean;
        /// the raw string is only interpreted later by IsTruthy.
        /// </summary>
        private void AddBoolSetting(List<DryRunSettingDecision> decisions, string displayName, string targetField, string settingName)
        {
            decisions.Add(Choose(
                displayName,
                targetField,
                "would import",
                SettingSource("user.config:" + settingName, runtimeUserSettings, settingName),
                SettingSource("hidden user.config:" + settingName, hiddenUserSettings, settingName),
                SettingSource("Settings.settings default:" + settingName, settingsDefaults, settingName)));
        }

        /// <summary>
        /// Reads each chosen raw value back through Raw and converts it. Booleans go through
        /// IsTruthy, numbers through ParseInt with a fallback, and plain strings are copied
        /// trimmed. A decision with no present source becomes an empty string, false, or the
        /// fallback number.
        /// </summary>
        private UnifiedCopy2CallConfig BuildPreviewConfig(List<DryRunSettingDecision> decisions, DryRunRegistryStatus registryStatus)
        {
            var config = UnifiedCopy2CallConfig.CreateEmpty(dryRunPreview: true);
            // MigratedFrom records the source categories considered. The hidden user.config and
            // source defaults entries are added only when those sources were actually located.
            config.Metadata.MigratedFrom.Add("dry-run only");
            config.Metadata.MigratedFrom.Add("environment");
            config.Metadata.MigratedFrom.Add("runtime user.config");
            config.Metadata.MigratedFrom.Add("runtime Copy2Call.exe.config");
            if (hiddenUserConfigPaths.Count > 0)
            {
                config.Metadata.MigratedFrom.Add("hidden .NET user.config");
            }
            if (!string.IsNullOrWhiteSpace(sourceRoot))
            {
                config.Metadata.MigratedFrom.Add("source defaults");
            }

            config.Asterisk.Host = Raw(decisions, "Asterisk IP / Address");
            // The fallback also covers a chosen value that is not an integer. For example, a port
            // of "abc" in user.config wins the decision but is stored here as 5038.
            config.Asterisk.Port = ParseInt(Raw(decisions, "Asterisk Port"), 5038);
            config.Asterisk.Protocol = FirstNonEmpty(Raw(decisions, "Asterisk Protocol"), "SIP");
            config.Asterisk.AmiUsername = Raw(decisions, "AMI Username");
            // The chosen raw value is the "true" or "false" produced by BoolSource, so this flag
            // mirrors whether the DPAPI secret file exists.
            config.Asterisk.AmiPasswordSaved = IsTruthy(Raw(decisions, "AMI Password"));
            config.Asterisk.Context = FirstNonEmpty(Raw(decisions, "Asterisk Context"), "from-internal");

            config.Extensions.UseSettingsExtensions = IsTruthy(Raw(decisions, "Use Settings Extensions"));
            // All four slots are always added, in order, so a missing extension stays an empty
            // string and keeps the later slots at indexes 1 to 3.
            config.Extensions.Values.Add(Raw(decisions, "Extension 1"));
            config.Extensions.Values.Add(Raw(decisions, "Extension 2"));
            config.Extensions.Values.Add(Raw(decisions, "Extension 3"));
            config.Extensions.Values.Add(Raw(decisions, "Extension 4"));
            // Read straight from the environment service, separate from the Extension 1 decision,
            // so it is filled even when a file value would have lost to it.
            config.Extensions.EnvironmentExtensionLastSeen = Copy2CallEnvironmentService.ReadEnvVar("A_C2C_EXT");

            config.CRM.UseCustomUrl = IsTruthy(Raw(decisions, "CRM URL Enabled"));
            config.CRM.Url = Raw(decisions, "CRM URL");
            config.CRM.StartOnCall = IsTruthy(Raw(decisions, "Start CRM on call"));
            config.CRM.ShowContextMenu = IsTruthy(Raw(decisions, "Show CRM in context menu"));
            config.CRM.NewTicketUrl = Raw(decisions, "CRM New Ticket URL");
            // The whole chosen string becomes a single list entry; it is not split into separate
            // numbers.
            AddIfNotBlank(config.CRM.DisabledPhoneNumbers, Raw(decisions, "CRM Disabled Phone"));

            config.Outlook.UseOutlook = IsTruthy(Raw(decisions, "Use Outlook"));
            AddIfNotBlank(config.Outlook.UsedAccounts, Raw(decisions, "Outlook Used Accounts"));
            config.Outlook.Fields.FullName = IsTruthy(Raw(decisions, "Outlook Full Name"));
            config.Outlook.Fields.Nickname = IsTruthy(Raw(decisions, "Outlook Nickname"));
            config.Outlook.Fields.MobilePhone = IsTruthy(Raw(decisions, "Outlook Mobile Phone"));
            config.Outlook.Fields.HomePhone = IsTruthy(Raw(decisions, "Outlook Home Phone"));
            config.Outlook.Fields.HomePhone2 = IsTruthy(Raw(decisions, "Outlook Home Phone 2"));
            config.Outlook.Fields.WorkPhone = IsTruthy(Raw(decisions, "Outlook Work Phone"));
            config.Outlook.Fields.WorkPhone2 = IsTruthy(Raw(decisions, "Outlook Work Phone 2"));
            config.Outlook.Fields.OtherPhone = IsTruthy(Raw(decisions, "Outlook Other Phone"));
            config.Outlook.Fields.PrimaryPhone = IsTruthy(Raw(decisions, "Outlook Primary Phone"));
            config.Outlook.Fields.CompanyMainPhone = IsTruthy(Raw(decisions, "Outlook Company Main Phone"));
            config.Outlook.Fields.CompanyName = IsTruthy(Raw(decisions, "Outlook Company Name"));
            config.Outlook.Fields.Email = IsTruthy(Raw(decisions, "Outlook Email"));
            config.Outlook.AutoRefresh.Enabled = IsTruthy(Raw(decisions, "Outlook Auto Refresh Enabled"));
            // Missing or non-numeric refresh minutes become 30, and missing or non-numeric history
            // size below becomes 100.
            config.Outlook.AutoRefresh.Minutes = ParseInt(Raw(decisions, "Outlook Auto Refresh Minutes"), 30);

            config.History.MaxItems = ParseInt(Raw(decisions, "History Max Items"), 100);
            config.Search.SearchPhones = IsTruthy(Raw(decisions, "Search on phones"));
            config.History.Filters.Answered = IsTruthy(Raw(decisions, "History Filter Answered"));
            config.History.Filters.NotAnswered = IsTruthy(Raw(decisions, "History Filter Not Answered"));
            config.History.Filters.Inbound = IsTruthy(Raw(decisions, "History Filter Inbound"));
            config.History.Filters.Outbound = IsTruthy(Raw(decisions, "History Filter Outbound"));

            config.Startup.ActualShortcutEnabled = StartupShortcutHelper.IsStartupEnabled();
            config.Protocol.RegistryKeyPresent = registryStatus.ProtocolKeyPresent;
            config.Protocol.CommandPresent = registryStatus.ProtocolCommandPresent;
            config.Update.Url = Raw(decisions, "Update URL");
            config.Directory.LocalPath = Raw(decisions, "Directory Local Path");
            config.Directory.SharedPath = Raw(decisions, "Directory Shared Path");
            config.Directory.SharedType = Raw(decisions, "Directory Shared Type");

            return config;
        }

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so serializing the preview cannot fail on the
        /// serializer's default length limit. The output is the compact single-line JSON that
        /// JavaScriptSerializer produces.
        /// </summary>
        private void WritePreviewJson(string previewPath, UnifiedCopy2CallConfig preview)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string json = serializer.Serialize(preview);
            File.WriteAllText(previewPath, json, Encoding.UTF8);
        }

        /// <summary>
        /// Assembles the full report in memory and writes it in one call, so a failure while
        /// building it leaves no partial report behind. The catch in RunInternal then writes the
        /// error text instead.
        /// </summary>
        private void WriteReport(
            string reportPath,
            string previewPath,
            List<DryRunEnvironmentVariableStatus> envStatuses,
            DryRunRegistryStatus registryStatus,
            List<DryRunSettingDecision> decisions)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Copy2Call Unified Config Dry-Run Report");
            sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Visible version expected: 3.6.11 / 3.6.11.0");
            sb.AppendLine("Mode: read-only diagnostic");
            sb.AppendLine();
            sb.AppendLine("Real target config not written: " + realUnifiedConfigPath);
            sb.AppendLine("Report path: " + reportPath);
            sb.AppendLine("Preview JSON path: " + previewPath);
            sb.AppendLine("Runtime root: " + runtimeRoot);
            sb.AppendLine("Runtime user.config: " + FileStatus(runtimeUserConfigPath));
            sb.AppendLine("Runtime Copy2Call.exe.config: " + FileStatus(runtimeConfigPath));
            sb.AppendLine("Source root: " + (string.IsNullOrWhiteSpace(sourceRoot) ? "<not found>" : sourceRoot));
            sb.AppendLine("Source App.config: " + FileStatus(sourceAppConfigPath));
            sb.AppendLine("Settings.settings: " + FileStatus(settingsSettingsPath));
            sb.AppendLine("DPAPI password file: " + (File.Exists(AsteriskSecretStore.SecretPath) ? "present" : "missing"));
            // The count covers all candidates, but at most the first five paths are listed below
            // it.
            sb.AppendLine("Hidden user.config candidates: " + hiddenUserConfigPaths.Count.ToString());
            foreach (var path in hiddenUserConfigPaths.Take(5))
            {
                sb.AppendLine("  " + path);
            }

            sb.AppendLine();
            sb.AppendLine("Safety confirmation:");
            sb.AppendLine("- Normal UI was not started by /config-dry-run.");
            sb.AppendLine("- Protocol registration was not repaired by /config-dry-run.");
            sb.AppendLine("- Asterisk connection was not started by /config-dry-run.");
            sb.AppendLine("- Outlook was not started by /config-dry-run.");
            sb.AppendLine("- Environment variables were not modified.");
            sb.AppendLine("- Registry keys were read only.");
            sb.AppendLine("- Real Copy2Call.settings.json was not created or overwritten.");
            sb.AppendLine("- Secrets/passwords are reported only as present/missing or masked.");
            sb.AppendLine();
            sb.AppendLine("Future configuration source model:");
            sb.AppendLine("- Active Copy2Call settings should converge to Windows environment variables plus local JSON only.");
            sb.AppendLine("- Local JSON target: " + realUnifiedConfigPath);
            sb.AppendLine("- DPAPI remains the only AMI password store; JSON may hold password status metadata only.");
            sb.AppendLine("- Registry is not a settings store. Registry is allowed only for required Windows integration such as HKCU copy2call: protocol registration.");
            sb.AppendLine("- Startup should remain the current-user Startup folder shortcut, not HKCU/HKLM Run.");
            sb.AppendLine("- Legacy user.config and Copy2Call.exe.config are audit-only in v3.6.10; active settings use environment variables plus Copy2Call.settings.json.");
            sb.AppendLine();

            sb.AppendLine("Environment variables:");
            sb.AppendLine("Name | Process | User | Machine | Chosen source | Deprecated | Note");
            foreach (var item in envStatuses)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0} | {1} | {2} | {3} | {4} | {5} | {6}",
                    item.Name,
                    Present(item.ProcessPresent),
                    Present(item.UserPresent),
                    Present(item.MachinePresent),
                    item.ChosenSource,
                    item.Deprecated ? "yes" : "no",
                    item.Note));
            }
            sb.AppendLine();

            sb.AppendLine("Registry:");
            sb.AppendLine("HKCU copy2call protocol key: " + Present(registryStatus.ProtocolKeyPresent));
            sb.AppendLine("HKCU copy2call command: " + Present(registryStatus.ProtocolCommandPresent));
            sb.AppendLine("HKCU copy2call DefaultIcon: " + Present(registryStatus.ProtocolDefaultIconPresent));
            sb.AppendLine("Protocol command preview: " + registryStatus.ProtocolCommandPreview);
            sb.AppendLine("Outlook install registry key: " + Present(registryStatus.OutlookInstallKeyPresent));
            sb.AppendLine("Outlook profile registry key: " + Present(registryStatus.OutlookProfileKeyPresent));
            sb.AppendLine("Copy2Call HKCU Run key usage: " + Present(registryStatus.StartupRunKeyUsed));
            // This is a fresh query to StartupShortcutHelper, not the value stored in the
            // decisions.
            sb.AppendLine("Startup shortcut actual state: " + Present(StartupShortcutHelper.IsStartupEnabled()));
            sb.AppendLine();

            sb.AppendLine("Setting decisions:");
            foreach (var decision in decisions)
            {
                sb.AppendLine("------------------------------------------------------------");
                sb.AppendLine("Setting: " + decision.SettingName);
                sb.AppendLine("Target: " + decision.TargetField);
                sb.AppendLine("Chosen source: " + decision.ChosenSource);
                sb.AppendLine("Safe preview: " + decision.SafePreview);
                sb.AppendLine("Migration action: " + decision.MigrationAction);
                // A blank conflict note prints as "none"; a non-blank one is the fixed text set by
                // Choose.
                sb.AppendLine("Conflict note: " + (string.IsNullOrWhiteSpace(decision.ConflictNote) ? "none" : decision.ConflictNote));
                sb.AppendLine("Sources:");
                foreach (var source in decision.Sources)
                {
                    // A present source shows its masked preview; an absent one shows "<missing>",
                    // the same text MaskValue gives for blank input.
                    sb.AppendLine("  - " + source.SourceName + ": " + (source.Present ? source.SafePreview : "<missing>"));
                }
            }

            File.WriteAllText(reportPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// The winner is the first present source in argument order. The conflict check counts
        /// distinct present raw values, ignoring case. For example, present values "SIP", "sip" and
        /// "IAX" give two distinct values and a conflict note, while "SIP" and "sip" alone give
        /// none.
        /// </summary>
        private DryRunSettingDecision Choose(string settingName, string targetField, string migrationAction, params DryRunSourceValue[] orderedSources)
        {
            var sources = orderedSources.ToList();
            var first = sources.FirstOrDefault(source => source.Present);
            var present = sources.Where(source => source.Present).Select(source => source.RawValue ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            return new DryRunSettingDecision
            {
                SettingName = settingName,
                TargetField = targetField,
                ChosenSource = first == null ? "<missing>" : first.SourceName,
                SafePreview = first == null ? "<missing>" : first.SafePreview,
                MigrationAction = first == null ? "would skip" : migrationAction,
                ConflictNote = present.Count > 1 ? "Multiple source values differ under current priority." : string.Empty,
                Sources = sources
            };
        }

        /// <summary>
        /// Presence here depends on the value being non-blank, not only on the service's Present
        /// flag. The source label carries the scope name only when the service reports the variable
        /// as present.
        /// </summary>
        private DryRunSourceValue EnvSource(string name)
        {
            var result = Copy2CallEnvironmentService.ReadEnvVarWithSource(name);
            string value = result.Value;
            string sourceName = result.Present ? "env " + result.Source.ToString() + ":" + name : "env:" + name;
            return new DryRunSourceValue
            {
                SourceName = sourceName,
                Present = !string.IsNullOrWhiteSpace(value),
                SafePreview = MaskValue(name, value),
                RawValue = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim()
            };
        }

        /// <summary>
        /// A key that exists but holds only whitespace counts the same as a missing key. A null
        /// dictionary is also treated as empty.
        /// </summary>
        private DryRunSourceValue SettingSource(string sourceName, Dictionary<string, string> source, string key)
        {
            string value = string.Empty;
            bool present = source != null && source.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value);
            return new DryRunSourceValue
            {
                SourceName = sourceName,
                Present = present,
                SafePreview = present ? MaskValue(key, value) : "<missing>",
                RawValue = present ? value.Trim() : string.Empty
            };
        }

        /// <summary>
        /// Masking uses the label, which for hardcoded defaults contains no marker, so defaults
        /// such as 5038 appear in full.
        /// </summary>
        private DryRunSourceValue LiteralSource(string sourceName, string value)
        {
            return new DryRunSourceValue
            {
                SourceName = sourceName,
                Present = !string.IsNullOrWhiteSpace(value),
                SafePreview = MaskValue(sourceName, value),
                RawValue = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim()
            };
        }

        /// <summary>
        /// Always present, so any BoolSource listed in a decision wins over every candidate after
        /// it.
        /// </summary>
        private DryRunSourceValue BoolSource(string sourceName, bool value)
        {
            return new DryRunSourceValue
            {
                SourceName = sourceName,
                Present = true,
                SafePreview = value ? "true" : "false",
                RawValue = value ? "true" : "false"
            };
        }

        /// <summary>
        /// Collects every element named "add" with a key attribute anywhere in the document,
        /// ignoring namespace, not only those inside appSettings. A repeated key keeps its last
        /// value, and a missing value attribute gives an empty string. XDocument.Load throws on
        /// malformed XML.
        /// </summary>
        private static Dictionary<string, string> ReadAppSettings(string path)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return result;

            var doc = XDocument.Load(path);
            foreach (var element in doc.Descendants().Where(element => element.Name.LocalName == "add"))
            {
                var key = element.Attribute("key");
                var value = element.Attribute("value");
                if (key != null)
                {
                    result[key.Value] = value == null ? string.Empty : value.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Matches user.config's layout: setting elements with a name attribute and a child value
        /// element. A setting without a value child is skipped, and later duplicates overwrite
        /// earlier ones.
        /// </summary>
        private static Dictionary<string, string> ReadUserSettings(string path)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return result;

            var doc = XDocument.Load(path);
            foreach (var element in doc.Descendants().Where(element => element.Name.LocalName == "setting"))
            {
                var name = element.Attribute("name");
                var value = element.Elements().FirstOrDefault(child => child.Name.LocalName == "value");
                if (name != null && value != null)
                {
                    result[name.Value] = value.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Same idea as ReadUserSettings, but uses the capitalized Setting/Name/Value names of a
        /// Settings.settings file. A Setting without a Value child is kept with an empty string.
        /// </summary>
        private static Dictionary<string, string> ReadSettingsDefaults(string path)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return result;

            var doc = XDocument.Load(path);
            foreach (var element in doc.Descendants().Where(element => element.Name.LocalName == "Setting"))
            {
                var name = element.Attribute("Name");
                var value = element.Elements().FirstOrDefault(child => child.Name.LocalName == "Value");
                if (name != null)
                {
                    result[name.Value] = value == null ? string.Empty : value.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Searches LocalApplicationData for folders matching a fixed name pattern and collects
        /// every user.config below them at any depth. Only paths that contain "Copy2Call" in any
        /// case are kept, with duplicates removed case-insensitively.
        /// </summary>
        private static List<string> FindHiddenUserConfigPaths()
        {
            var paths = new List<string>();
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData) || !Directory.Exists(localAppData)) return paths;

            // Any enumeration error, such as an inaccessible subfolder, is swallowed. Paths
            // gathered before the error are still returned, so results can be partial.
            try
            {
                foreach (var dir in Directory.GetDirectories(localAppData, "Bravonix_Computer_Solutions*", SearchOption.TopDirectoryOnly))
                {
                    paths.AddRange(Directory.GetFiles(dir, "user.config", SearchOption.AllDirectories));
                }
            }
            catch
            {
            }

            return paths.Where(path => path.IndexOf("Copy2Call", StringComparison.OrdinalIgnoreCase) >= 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Walks up from the application's base directory and returns the first ancestor that
        /// contains both the solution file and AstTray\App.config; it stops with an empty string
        /// after the drive root.
        /// </summary>
        private static string FindSourceRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null)
            {
                string sln = Path.Combine(dir.FullName, "Copy2Call.sln");
                string app = Path.Combine(dir.FullName, "AstTray", "App.config");
                if (File.Exists(sln) && File.Exists(app))
                {
                    return dir.FullName;
                }
                dir = dir.Parent;
            }

            return string.Empty;
        }

        private static bool HasAnyCurrentUserRegistryKey(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                using (var key = Registry.CurrentUser.OpenSubKey(path))
                {
                    if (key != null) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up a decision by display name, ignoring case, and returns the raw value of its
        /// first present source, which is the same source Choose picked. It returns an empty string
        /// for an unknown name or a decision marked "&lt;missing&gt;".
        /// </summary>
        private static string Raw(List<DryRunSettingDecision> decisions, string settingName)
        {
            var decision = decisions.FirstOrDefault(item => string.Equals(item.SettingName, settingName, StringComparison.OrdinalIgnoreCase));
            if (decision == null || string.Equals(decision.SafePreview, "<missing>", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var source = decision.Sources.FirstOrDefault(item => item.Present);
            if (source == null) return string.Empty;
            return source.RawValue ?? string.Empty;
        }

        /// <summary>
        /// Checks the name, not the value, in three tiers. Names with PASS, SECRET or TOKEN are
        /// fully masked. Names with IP, HOST, EXT, ADDR, URL, EMAIL, PHONE or COMMAND show only the
        /// trimmed length. Anything else is shown trimmed.
        /// </summary>
        private string MaskValue(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "<missing>";

            string upper = (name ?? string.Empty).ToUpperInvariant();
            if (upper.Contains("PASS") || upper.Contains("PASSWORD") || upper.Contains("SECRET") || upper.Contains("TOKEN"))
            {
                return "<masked>";
            }

            // These are plain substring checks on the uppercased name. For example,
            // "showMobileTelephone" contains PHONE, so a value of "True" shows as "<present
            // length=4>" even though it is only a flag.
            if (upper.Contains("IP") || upper.Contains("HOST") || upper.Contains("EXT") || upper.Contains("ADDR") ||
                upper.Contains("URL") || upper.Contains("EMAIL") || upper.Contains("PHONE") || upper.Contains("COMMAND"))
            {
                return "<present length=" + value.Trim().Length.ToString(CultureInfo.InvariantCulture) + ">";
            }

            return value.Trim();
        }

        private static string FileStatus(string path)
        {
            // The path is printed either way; an empty source path appears as a bare "missing: ".
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? "missing: " + path : "present: " + path;
        }

        private static string Present(bool present)
        {
            return present ? "present" : "missing";
        }

        /// <summary>
        /// Returns the first non-blank argument trimmed, or an empty string. In BuildPreviewConfig
        /// it supplies the Protocol and Context defaults when the decision yields nothing.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Accepts only true, yes, y or 1, ignoring case and surrounding whitespace. Every other
        /// value, such as "on" or "False", and every blank value gives false.
        /// </summary>
        private static bool IsTruthy(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            return trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("y", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses int.TryParse with the current culture, so text with decimals or outside the Int32
        /// range also returns the fallback.
        /// </summary>
        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            return int.TryParse(value, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Blank values are dropped and others are trimmed before adding, so the preview lists
        /// never get empty entries.
        /// </summary>
        private static void AddIfNotBlank(List<string> values, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) values.Add(value.Trim());
        }
    }
}
