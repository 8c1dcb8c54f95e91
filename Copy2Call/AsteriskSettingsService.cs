/*
 * Resolves each phone-system and CRM setting by choosing between a stored value and an environment
 * variable, then pushes the winning values into the app's appSettings entries and user settings.
 * Stored values come from the Asterisk settings file or the unified config, and from saved user
 * settings when those are absent. Public entry points reload the file through
 * AsteriskSettingsFileStore.LoadOrCreate on every call. Most of them first run
 * SeedUserSettingsFromCurrentSources, so Properties.Settings.Default mirrors the file before it is
 * read as a fallback. ResolveString and ResolveBool hold the shared rule: an environment value
 * wins unless the stored source mode is local, and each result records which side won and why.
 * Extensions follow their own rule in GetActiveExtensionValues.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Copy2Call
{
    internal static class AsteriskSettingsService
    {
        /// <summary>
        /// These defaults apply whenever the file holds no port (zero or negative), a protocol
        /// other than PJSIP, or a blank dial context.
        /// </summary>
        private const string DefaultPort = "5038";
        private const string DefaultProtocol = "SIP";
        private const string DefaultContext = "from-internal";

        /// <summary>
        /// Copies the settings file into Properties.Settings.Default so that later fallbacks
        /// reading user settings see the file's values. The secret store is seeded before any
        /// setting is touched.
        /// </summary>
        public static void SeedUserSettingsFromCurrentSources()
        {
            AsteriskSecretStore.EnsureStandardPasswordSeeded();

            Properties.Settings settings = Properties.Settings.Default;
            AsteriskSettingsFile config = AsteriskSettingsFileStore.LoadOrCreate();
            settings.asteriskHost = config.Host ?? string.Empty;
            settings.asteriskHostSourceMode = SettingSourceMode.Normalize(config.HostSourceMode);
            // A port of zero or less counts as unset: Port 0 gives "5038", while Port 5040 gives
            // "5040".
            settings.asteriskPort = config.Port <= 0 ? DefaultPort : config.Port.ToString();
            settings.asteriskProtocol = NormalizeProtocol(config.Protocol);
            settings.asteriskProtocolSourceMode = SettingSourceMode.Normalize(config.ProtocolSourceMode);
            settings.asteriskAmiUsername = config.AmiUsername ?? string.Empty;
            settings.asteriskContext = FirstNonEmpty(config.Context, DefaultContext);
            settings.enableExt = config.UseSettingsExtensions;
            // With fewer than four stored extensions the remaining slots are set to empty. For
            // example, ["101"] sets ext to "101" and ext2 through ext4 to empty. Anything beyond
            // the fourth extension is not copied.
            List<string> extensions = config.GetExtensionValues();
            settings.ext = GetListValue(extensions, 0);
            settings.ext2 = GetListValue(extensions, 1);
            settings.ext3 = GetListValue(extensions, 2);
            settings.ext4 = GetListValue(extensions, 3);
        }

        /// <summary>
        /// Builds a display view of every resolved value together with its source details. Seeding
        /// first matters, because AmiUsername and ExtenContext fall back to the user settings that
        /// seeding has just refreshed from the file. With a blank file context, both chains
        /// therefore end at "from-internal". HasConfigPasswordFallback is always false here.
        /// </summary>
        public static AsteriskSettingsSnapshot GetSettingsSnapshot()
        {
            SeedUserSettingsFromCurrentSources();

            AsteriskSettingsFile config = AsteriskSettingsFileStore.LoadOrCreate();
            // CRM and Outlook options come from the unified config, not the Asterisk settings
            // file. A null config or a missing section makes their resolvers fall back to user
            // settings.
            UnifiedCopy2CallConfig unifiedConfig = UnifiedConfigService.LoadCurrentConfigForDiagnostics();
            EnvBackedValueSnapshot host = ResolveAsteriskHost(config);
            EnvBackedValueSnapshot protocol = ResolveAsteriskProtocol(config);
            EnvBackedValueSnapshot crmUrl = ResolveCrmUrl(unifiedConfig);
            EnvBackedBoolSnapshot startCrm = ResolveStartCrm(unifiedConfig);
            EnvBackedBoolSnapshot useOutlook = ResolveUseOutlook(unifiedConfig);
            EnvBackedValueSnapshot extension = ResolveExtension(config);
            return new AsteriskSettingsSnapshot
            {
                Host = host.Value,
                Port = config.Port <= 0 ? DefaultPort : config.Port.ToString(),
                Protocol = protocol.Value,
                AmiUsername = FirstNonEmpty(config.AmiUsername, Properties.Settings.Default.asteriskAmiUsername),
                ExtenContext = FirstNonEmpty(config.Context, Properties.Settings.Default.asteriskContext, DefaultContext),
                EnvironmentExtension = extension.EnvironmentValue,
                HostSource = host,
                ProtocolSource = protocol,
                CrmUrlSource = crmUrl,
                StartCrmSource = startCrm,
                UseOutlookSource = useOutlook,
                ExtensionSource = extension,
                HasStoredPassword = AsteriskSecretStore.HasStoredPassword(),
                HasConfigPasswordFallback = false
            };
        }

        /// <summary>
        /// Writes the resolved connection values into appSettings keys. astExten and astPeerID both
        /// receive the first active extension, or empty when none is active. Only host and protocol
        /// can come from the environment; port, user name and context are taken from the file
        /// alone.
        /// </summary>
        public static void ApplyRuntimeConfiguration()
        {
            SeedUserSettingsFromCurrentSources();

            AsteriskSettingsFile config = AsteriskSettingsFileStore.LoadOrCreate();
            EnvBackedValueSnapshot host = ResolveAsteriskHost(config);
            EnvBackedValueSnapshot protocol = ResolveAsteriskProtocol(config);
            Copy2CallEnvironmentReadResult envExtension = Copy2CallEnvironmentService.ReadEnvVarWithSource(Copy2CallEnvironmentService.Extension);
            List<string> activeExtensions = GetActiveExtensionValues(config, envExtension);
            string firstExtension = activeExtensions.Count == 0 ? string.Empty : activeExtensions[0];

            SetAppSetting("astHost", host.Value);
            SetAppSetting("astPort", config.Port <= 0 ? DefaultPort : config.Port.ToString());
            SetAppSetting("astPeerType", protocol.Value);
            SetAppSetting("astUser", config.AmiUsername ?? string.Empty);
            SetAppSetting("astExtenContext", FirstNonEmpty(config.Context, DefaultContext));
            SetAppSetting("astExten", firstExtension);
            SetAppSetting("astPeerID", firstExtension);
        }

        /// <summary>
        /// Pushes CRM, Outlook and directory options into both user settings and appSettings,
        /// clears astPass, and then ends with ApplyRuntimeConfiguration. As a result, one call
        /// refreshes every appSettings entry this class writes. Booleans are stored as the strings
        /// "True" or "False".
        /// </summary>
        public static void ApplyEnvironmentSettings()
        {
            UnifiedCopy2CallConfig config = UnifiedConfigService.LoadCurrentConfigForDiagnostics();

            EnvBackedValueSnapshot crmUrl = ResolveCrmUrl(config);
            Properties.Settings.Default.CRMURL = crmUrl.Value;
            SetAppSetting("ScreenPopPath", crmUrl.Value);

            EnvBackedBoolSnapshot useOutlook = ResolveUseOutlook(config);
            Properties.Settings.Default.useOutlook = useOutlook.Value;
            SetAppSetting("useOutlook", useOutlook.Value ? "True" : "False");

            EnvBackedBoolSnapshot startCrm = ResolveStartCrm(config);
            Properties.Settings.Default.startCRM = startCrm.Value;
            SetAppSetting("startCRM", startCrm.Value ? "True" : "False");

            // The CRM exception number has no source mode. A non-blank environment value always
            // replaces the user setting; otherwise the existing user setting is copied into
            // appSettings unchanged.
            string crmExceptionNumber = Copy2CallEnvironmentService.ReadEnvVar(Copy2CallEnvironmentService.CrmDisabledPhone);
            if (!IsBlank(crmExceptionNumber))
            {
                Properties.Settings.Default.disableCRMphone = crmExceptionNumber;
                SetAppSetting("disableCRMphone", crmExceptionNumber);
            }
            else
            {
                SetAppSetting("disableCRMphone", Properties.Settings.Default.disableCRMphone);
            }

            // Directory defaults apply both when the section is absent and, field by field, when a
            // field is blank. For example, a blank SharedType gives "OUTLOOK", and a null
            // SharedPath becomes empty.
            if (config != null && config.Directory != null)
            {
                SetAppSetting("myDirectoryPath", FirstNonEmpty(config.Directory.LocalPath, "local.xml"));
                SetAppSetting("sharedDirectoryPath", config.Directory.SharedPath ?? string.Empty);
                SetAppSetting("sharedDirectoryType", FirstNonEmpty(config.Directory.SharedType, "OUTLOOK"));
            }
            else
            {
                SetAppSetting("myDirectoryPath", "local.xml");
                SetAppSetting("sharedDirectoryPath", string.Empty);
                SetAppSetting("sharedDirectoryType", "OUTLOOK");
            }

            // astPass is always set to empty here; GetRuntimeSettings reads the password from
            // AsteriskSecretStore instead.
            SetAppSetting("astPass", string.Empty);
            ApplyRuntimeConfiguration();
        }

        /// <summary>
        /// Accepts extension text but only records a diagnostic entry saying write-back is skipped;
        /// no environment variable or setting is changed.
        /// </summary>
        public static void WriteMappedEnvironmentFromSettings(string extensionText)
        {
            StartupDiagnostic.Log("settings_env_writeback_skipped", "reason=unified-json-config; mappedEnvWriteBack=disabled");
        }

        /// <summary>
        /// Loads the file and the extension environment variable fresh on each call, then applies
        /// the shared extension rule.
        /// </summary>
        public static List<string> GetActiveExtensionValues()
        {
            AsteriskSettingsFile config = AsteriskSettingsFileStore.LoadOrCreate();
            Copy2CallEnvironmentReadResult envExtension = Copy2CallEnvironmentService.ReadEnvVarWithSource(Copy2CallEnvironmentService.Extension);
            return GetActiveExtensionValues(config, envExtension);
        }

        /// <summary>
        /// True when extensions come from the settings file rather than the environment variable.
        /// </summary>
        public static bool ActiveExtensionsUseLocalJson()
        {
            AsteriskSettingsFile config = AsteriskSettingsFileStore.LoadOrCreate();
            Copy2CallEnvironmentReadResult envExtension = Copy2CallEnvironmentService.ReadEnvVarWithSource(Copy2CallEnvironmentService.Extension);
            return SettingsExtensionsAreActive(config, envExtension);
        }

        /// <summary>
        /// File extensions are active when the file's UseSettingsExtensions flag is set or its
        /// extension source mode is local. A null file always selects the environment side.
        /// </summary>
        private static bool SettingsExtensionsAreActive(
            AsteriskSettingsFile config,
            Copy2CallEnvironmentReadResult environmentExtension)
        {
            if (config == null)
            {
                return false;
            }

            return config.UseSettingsExtensions
                || SettingSourceMode.IsLocal(config.ExtensionsSourceMode);
        }

        /// <summary>
        /// When the file side is active, returns the trimmed non-blank file extensions, so ["101",
        /// " ", "102 "] gives ["101", "102"]. Otherwise returns a one-item list holding the trimmed
        /// environment value, or an empty list when the variable is missing. The file side wins
        /// even when its list is empty, so an empty result does not mean the variable is unset.
        /// </summary>
        private static List<string> GetActiveExtensionValues(
            AsteriskSettingsFile config,
            Copy2CallEnvironmentReadResult environmentExtension)
        {
            if (SettingsExtensionsAreActive(config, environmentExtension))
            {
                return NormalizeExtensions(config.GetExtensionValues());
            }

            if (environmentExtension == null || !environmentExtension.Present)
            {
                return new List<string>();
            }

            return new List<string> { environmentExtension.Value.Trim() };
        }

        /// <summary>
        /// Each parameterless resolver reloads its source on every call and delegates to the
        /// matching overload below.
        /// </summary>
        public static EnvBackedValueSnapshot ResolveAsteriskHost()
        {
            return ResolveAsteriskHost(AsteriskSettingsFileStore.LoadOrCreate());
        }

        public static EnvBackedValueSnapshot ResolveAsteriskProtocol()
        {
            return ResolveAsteriskProtocol(AsteriskSettingsFileStore.LoadOrCreate());
        }

        public static EnvBackedValueSnapshot ResolveCrmUrl()
        {
            return ResolveCrmUrl(UnifiedConfigService.LoadCurrentConfigForDiagnostics());
        }

        public static EnvBackedBoolSnapshot ResolveStartCrm()
        {
            return ResolveStartCrm(UnifiedConfigService.LoadCurrentConfigForDiagnostics());
        }

        public static EnvBackedBoolSnapshot ResolveUseOutlook()
        {
            return ResolveUseOutlook(UnifiedConfigService.LoadCurrentConfigForDiagnostics());
        }

        public static EnvBackedValueSnapshot ResolveExtension()
        {
            return ResolveExtension(AsteriskSettingsFileStore.LoadOrCreate());
        }

        /// <summary>
        /// A null file falls back to the host and source mode held in user settings. There is no
        /// default host, so an unset host resolves to empty.
        /// </summary>
        private static EnvBackedValueSnapshot ResolveAsteriskHost(AsteriskSettingsFile config)
        {
            string localValue = config == null ? Properties.Settings.Default.asteriskHost : config.Host;
            string sourceMode = config == null ? Properties.Settings.Default.asteriskHostSourceMode : config.HostSourceMode;
            return ResolveString(Copy2CallEnvironmentService.AsteriskIp, localValue, sourceMode, string.Empty);
        }

        /// <summary>
        /// Both the local value and the effective value pass through NormalizeProtocol. An
        /// environment value of "pjsip" therefore yields "PJSIP", while anything else, such as
        /// "IAX2", yields "SIP".
        /// </summary>
        private static EnvBackedValueSnapshot ResolveAsteriskProtocol(AsteriskSettingsFile config)
        {
            string localValue = config == null ? Properties.Settings.Default.asteriskProtocol : config.Protocol;
            string sourceMode = config == null ? Properties.Settings.Default.asteriskProtocolSourceMode : config.ProtocolSourceMode;
            return ResolveString(
                Copy2CallEnvironmentService.Protocol,
                localValue,
                sourceMode,
                DefaultProtocol,
                NormalizeProtocol);
        }

        /// <summary>
        /// A null unified config or a missing CRM section makes both the URL and its source mode
        /// come from user settings.
        /// </summary>
        private static EnvBackedValueSnapshot ResolveCrmUrl(UnifiedCopy2CallConfig config)
        {
            string localValue = config == null || config.CRM == null ? Properties.Settings.Default.CRMURL : config.CRM.Url;
            string sourceMode = config == null || config.CRM == null ? Properties.Settings.Default.crmUrlSourceMode : config.CRM.UrlSourceMode;
            return ResolveString(Copy2CallEnvironmentService.CrmUrl, localValue, sourceMode, string.Empty);
        }

        /// <summary>
        /// Uses the same fallback as the CRM URL; an environment value that does not parse as a
        /// yes/no flag is ignored by ResolveBool.
        /// </summary>
        private static EnvBackedBoolSnapshot ResolveStartCrm(UnifiedCopy2CallConfig config)
        {
            bool localValue = config == null || config.CRM == null ? Properties.Settings.Default.startCRM : config.CRM.StartOnCall;
            string sourceMode = config == null || config.CRM == null ? Properties.Settings.Default.crmStartOnCallSourceMode : config.CRM.StartOnCallSourceMode;
            return ResolveBool(Copy2CallEnvironmentService.StartCrm, localValue, sourceMode);
        }

        private static EnvBackedBoolSnapshot ResolveUseOutlook(UnifiedCopy2CallConfig config)
        {
            bool localValue = config == null || config.Outlook == null ? Properties.Settings.Default.useOutlook : config.Outlook.UseOutlook;
            string sourceMode = config == null || config.Outlook == null ? Properties.Settings.Default.outlookUseOutlookSourceMode : config.Outlook.UseOutlookSourceMode;
            return ResolveBool(Copy2CallEnvironmentService.UseOutlook, localValue, sourceMode);
        }

        /// <summary>
        /// Starts from the user settings ext and enableExt, then lets the file override both. The
        /// file's first extension replaces the local value when its list is non-empty, and its flag
        /// or source mode chooses between "Local" and "Environment". Only the first extension is
        /// reported, matching the single value the environment variable can hold.
        /// </summary>
        private static EnvBackedValueSnapshot ResolveExtension(AsteriskSettingsFile config)
        {
            string localValue = Properties.Settings.Default.ext;
            string sourceMode = Properties.Settings.Default.enableExt ? "Local" : "Environment";
            if (config != null)
            {
                List<string> extensions = config.GetExtensionValues();
                if (extensions.Count > 0)
                {
                    localValue = extensions[0];
                }
                sourceMode = config.UseSettingsExtensions || SettingSourceMode.IsLocal(config.ExtensionsSourceMode)
                    ? "Local"
                    : "Environment";
            }

            return ResolveString(Copy2CallEnvironmentService.Extension, localValue, sourceMode, string.Empty);
        }

        /// <summary>
        /// Shared rule for text settings: the environment value wins only when the variable is
        /// non-blank and the source mode is not local. The local side is the trimmed local value,
        /// or the fallback when that is blank. For example, with env "pbx1" and local "pbx2", a
        /// non-local mode gives Value "pbx1" and Editable false. A local mode gives "pbx2",
        /// labelled as a local override.
        /// </summary>
        private static EnvBackedValueSnapshot ResolveString(
            string envName,
            string localValue,
            string sourceMode,
            string fallback,
            Func<string, string> normalizeValue = null)
        {
            Copy2CallEnvironmentReadResult envRead = Copy2CallEnvironmentService.ReadEnvVarWithSource(envName);
            string normalizedSourceMode = SettingSourceMode.Normalize(sourceMode);
            string normalizedLocal = FirstNonEmpty(localValue, fallback);
            if (normalizeValue != null)
            {
                normalizedLocal = normalizeValue(normalizedLocal);
            }

            bool usesEnvironment = envRead.Present && !SettingSourceMode.IsLocal(normalizedSourceMode);
            string effectiveValue = usesEnvironment ? envRead.Value : normalizedLocal;
            // This second pass covers the environment branch, whose raw value has not yet been
            // normalized.
            if (normalizeValue != null)
            {
                effectiveValue = normalizeValue(effectiveValue);
            }

            // Editable is always the inverse of UsesEnvironment, so a value supplied by the
            // environment is shown but locked.
            return new EnvBackedValueSnapshot
            {
                Value = effectiveValue,
                LocalValue = normalizedLocal,
                EnvironmentValue = envRead.Value,
                SourceMode = normalizedSourceMode,
                EnvironmentExists = envRead.Present,
                UsesEnvironment = usesEnvironment,
                Editable = !usesEnvironment,
                SourceLabel = BuildSourceLabel(usesEnvironment, envRead.Present, envRead.SourceLabel),
                EnvironmentSource = envRead.Source
            };
        }

        /// <summary>
        /// Applies the ResolveString rule and also requires the environment value to parse as a
        /// flag. For example, "Yes" overrides a local false. "2" or "maybe" is ignored and the
        /// local value stays in effect, although EnvironmentExists still reports the variable.
        /// </summary>
        private static EnvBackedBoolSnapshot ResolveBool(
            string envName,
            bool localValue,
            string sourceMode)
        {
            Copy2CallEnvironmentReadResult envRead = Copy2CallEnvironmentService.ReadEnvVarWithSource(envName);
            string normalizedSourceMode = SettingSourceMode.Normalize(sourceMode);
            bool envBool;
            bool envParsed = TryParseEnvBool(envRead.Value, out envBool);
            bool usesEnvironment = envRead.Present && envParsed && !SettingSourceMode.IsLocal(normalizedSourceMode);
            return new EnvBackedBoolSnapshot
            {
                Value = usesEnvironment ? envBool : localValue,
                LocalValue = localValue,
                EnvironmentValue = envRead.Value,
                SourceMode = normalizedSourceMode,
                EnvironmentExists = envRead.Present,
                UsesEnvironment = usesEnvironment,
                Editable = !usesEnvironment,
                SourceLabel = BuildSourceLabel(usesEnvironment, envRead.Present, envRead.SourceLabel),
                EnvironmentSource = envRead.Source
            };
        }

        /// <summary>
        /// Produces one of three labels: the environment's own label when it wins, a local-override
        /// label when a variable exists but the local side won, and a no-env label when no variable
        /// was found.
        /// </summary>
        private static string BuildSourceLabel(bool usesEnvironment, bool environmentExists, string envSourceLabel)
        {
            if (usesEnvironment)
            {
                return "Source: " + envSourceLabel;
            }

            return environmentExists ? "Source: Local JSON override" : "Source: Local JSON, no env found";
        }

        /// <summary>
        /// Treats any value starting with y or t (ignoring case), or exactly "1", as true, and any
        /// value starting with n or f, or exactly "0", as false. For example, "TRUE" and "yes" give
        /// true, "No" gives false, and "10" does not parse. Blank input returns false and leaves
        /// parsed false.
        /// </summary>
        private static bool TryParseEnvBool(string value, out bool parsed)
        {
            parsed = false;
            if (IsBlank(value))
            {
                return false;
            }

            string normalized = value.Trim();
            if (StartsWith(normalized, "y") || StartsWith(normalized, "t") || normalized == "1")
            {
                parsed = true;
                return true;
            }

            if (StartsWith(normalized, "n") || StartsWith(normalized, "f") || normalized == "0")
            {
                parsed = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refreshes only astExten and astPeerID from the current extension rule, leaving all other
        /// appSettings entries as they are.
        /// </summary>
        public static void ApplyExtensionSourceToConfiguration()
        {
            List<string> values = GetActiveExtensionValues();
            string firstExtension = values.Count == 0 ? string.Empty : values[0];
            SetAppSetting("astExten", firstExtension);
            SetAppSetting("astPeerID", firstExtension);
        }

        /// <summary>
        /// Builds the values used to open the manager connection. As a side effect, it rewrites the
        /// same appSettings keys as ApplyRuntimeConfiguration. The password comes from
        /// AsteriskSecretStore, with empty as the fallback.
        /// </summary>
        public static AsteriskRuntimeSettings GetRuntimeSettings()
        {
            SeedUserSettingsFromCurrentSources();

            AsteriskSettingsFile config = AsteriskSettingsFileStore.LoadOrCreate();
            EnvBackedValueSnapshot host = ResolveAsteriskHost(config);
            EnvBackedValueSnapshot protocol = ResolveAsteriskProtocol(config);
            Copy2CallEnvironmentReadResult envExtension = Copy2CallEnvironmentService.ReadEnvVarWithSource(Copy2CallEnvironmentService.Extension);

            List<string> activeExtensions = GetActiveExtensionValues(config, envExtension);
            bool usingSettingsExtensions = SettingsExtensionsAreActive(config, envExtension);
            string firstExtension = activeExtensions.Count == 0 ? string.Empty : activeExtensions[0];
            // This port text is parsed back into a number below, where ParsePort falls back to
            // 5038.
            string port = config.Port <= 0 ? DefaultPort : config.Port.ToString();
            string amiUsername = config.AmiUsername ?? string.Empty;
            string context = FirstNonEmpty(config.Context, DefaultContext);

            SetAppSetting("astHost", host.Value);
            SetAppSetting("astPort", port);
            SetAppSetting("astPeerType", protocol.Value);
            SetAppSetting("astUser", amiUsername);
            SetAppSetting("astExtenContext", context);
            SetAppSetting("astExten", firstExtension);
            SetAppSetting("astPeerID", firstExtension);
            string amiPassword = AsteriskSecretStore.GetPasswordOrFallback(string.Empty);

            return new AsteriskRuntimeSettings
            {
                Host = FirstNonEmpty(host.Value, string.Empty),
                Port = ParsePort(FirstNonEmpty(port, DefaultPort)),
                Protocol = FirstNonEmpty(protocol.Value, DefaultProtocol),
                AmiUsername = FirstNonEmpty(amiUsername, GetAppSetting("astuser")),
                AmiPassword = amiPassword,
                ExtenContext = context,
                Extensions = activeExtensions,
                UseSettingsExtensions = usingSettingsExtensions,
                SourceSummary = usingSettingsExtensions ? "local-json" : "environment"
            };
        }

        /// <summary>
        /// Always returns empty; no password is read from configuration.
        /// </summary>
        public static string GetConfigPasswordFallback()
        {
            return string.Empty;
        }

        /// <summary>
        /// Shows only the last four characters of the stored password, so "abcdef12" gives
        /// "...ef12". A password of four or fewer characters appears whole after the dots, and no
        /// password gives empty.
        /// </summary>
        public static string GetMaskedPasswordSuffixPlaceholder()
        {
            string currentValue = AsteriskSecretStore.GetPasswordOrFallback(string.Empty);
            if (IsBlank(currentValue))
            {
                return string.Empty;
            }

            string lastFour = currentValue.Length <= 4 ? currentValue : currentValue.Substring(currentValue.Length - 4);
            return "..." + lastFour;
        }

        /// <summary>
        /// Writes into ConfigurationManager.AppSettings and stores null as empty, so this class
        /// never writes a null value.
        /// </summary>
        public static void SetAppSetting(string key, string value)
        {
            ConfigurationManager.AppSettings[key] = value ?? string.Empty;
        }

        /// <summary>
        /// A missing key reads as empty, and any other value is returned trimmed.
        /// </summary>
        private static string GetAppSetting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            return value == null ? string.Empty : value.Trim();
        }

        private static List<string> NormalizeExtensions(IEnumerable<string> values)
        {
            return values
                .Where(value => !IsBlank(value))
                .Select(value => value.Trim())
                .ToList();
        }

        /// <summary>
        /// For example, "5040" gives 5040, while "0", "-1" or "abc" gives 5038.
        /// </summary>
        private static int ParsePort(string value)
        {
            int port;
            return int.TryParse(value, out port) && port > 0 ? port : 5038;
        }

        /// <summary>
        /// Only PJSIP is kept, matched without regard to case after trimming; null, blank or any
        /// other text becomes SIP.
        /// </summary>
        private static string NormalizeProtocol(string protocol)
        {
            return string.Equals((protocol ?? string.Empty).Trim(), "PJSIP", StringComparison.OrdinalIgnoreCase) ? "PJSIP" : DefaultProtocol;
        }

        private static bool StartsWith(string value, string expectedPrefix)
        {
            return !IsBlank(value) && value.Trim().StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBlank(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Returns the first non-blank argument, trimmed, so (null, " ctx ") gives "ctx". If every
        /// argument is blank, or none is given, the result is empty.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!IsBlank(value))
                {
                    return value.Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A null list, an index out of range or a null item all give empty.
        /// </summary>
        private static string GetListValue(IList<string> values, int index)
        {
            return values == null || index < 0 || index >= values.Count ? string.Empty : values[index] ?? string.Empty;
        }
    }

    /// <summary>
    /// Display model filled by GetSettingsSnapshot, holding plain values plus per-setting source
    /// details; Port is kept as text.
    /// </summary>
    internal sealed class AsteriskSettingsSnapshot
    {
        public string Host { get; set; }
        public string Port { get; set; }
        public string Protocol { get; set; }
        public string AmiUsername { get; set; }
        public string ExtenContext { get; set; }
        public string EnvironmentExtension { get; set; }
        public EnvBackedValueSnapshot HostSource { get; set; }
        public EnvBackedValueSnapshot ProtocolSource { get; set; }
        public EnvBackedValueSnapshot CrmUrlSource { get; set; }
        public EnvBackedBoolSnapshot StartCrmSource { get; set; }
        public EnvBackedBoolSnapshot UseOutlookSource { get; set; }
        public EnvBackedValueSnapshot ExtensionSource { get; set; }
        public bool HasStoredPassword { get; set; }
        public bool HasConfigPasswordFallback { get; set; }
    }
}
