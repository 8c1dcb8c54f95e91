/*
 * Keeps every setting in one JSON file under the per-user roaming application-data folder and
 * serves it through a cache keyed on the file's last-write time. Every public call takes the
 * SyncRoot lock. It then either reads through EnsureConfigLoaded, which creates, repairs or
 * rebuilds the file as needed, or reads a fresh on-disk snapshot, changes one section and writes
 * it back with SaveConfig. SaveConfig backs up the old file, writes through a temporary file and
 * records the new write time, so the cache does not treat its own write as an outside change.
 * NormalizeConfig runs on every load and save, filling missing sections and clamping values, and a
 * thread-local SettingsSaveScope limits which flat settings a settings-provider save may touch.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace Copy2Call
{
    internal static class UnifiedConfigService
    {
        /// <summary>
        /// Backup names in SaveConfig and BackupMalformedJson repeat this name as a literal prefix,
        /// so renaming the constant leaves those names unchanged.
        /// </summary>
        private const string ConfigFileName = "Copy2Call.settings.json";
        /// <summary>
        /// Stamped into CreatedByVersion and Metadata.AppVersion by
        /// BuildConfigFromSettingsDictionary, NormalizeConfig and SaveConfig.
        /// </summary>
        private const string AppVersion = "3.6.11";
        /// <summary>
        /// A loaded file needs an upgrade when its SchemaVersion is lower than this or its
        /// ConfigMode differs from JsonOnlyConfigMode (ignoring case); such a file is rewritten on
        /// load, and NormalizeConfig raises the version and forces the mode.
        /// </summary>
        private const int JsonOnlySchemaVersion = 4;
        private const string JsonOnlyConfigMode = "JsonOnly";
        /// <summary>
        /// Every public member locks this object; the private helpers read and write cachedConfig
        /// and cachedConfigLastWriteUtc without locking and rely on being called from inside that
        /// lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// cachedConfig is reused only while cachedConfigLastWriteUtc equals the file's current
        /// write time. SaveConfig refreshes that time after each write, so a change from elsewhere
        /// (a new write time) forces a reload while this class's own saves keep the cache.
        /// </summary>
        private static UnifiedCopy2CallConfig cachedConfig;
        private static DateTime cachedConfigLastWriteUtc = DateTime.MinValue;
        /// <summary>
        /// ThreadStatic gives each thread its own scope, so a scope opened on one thread never
        /// filters saves made on another; nested scopes form a stack through previousScope.
        /// </summary>
        [ThreadStatic]
        private static SettingsSaveScope activeSettingsSaveScope;

        /// <summary>
        /// All other paths hang off this root; the directories are created on demand by
        /// EnsureConfigLoaded, SaveConfig and the backup and log helpers.
        /// </summary>
        public static string RuntimeRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "COPY2CALL");
            }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(RuntimeRoot, ConfigFileName); }
        }

        public static string BackupRoot
        {
            get { return Path.Combine(RuntimeRoot, "BACKUP"); }
        }

        public static string LogsRoot
        {
            get { return Path.Combine(RuntimeRoot, "LOGS"); }
        }

        /// <summary>
        /// Projects the cached config onto a flat name-to-string map keyed by the property names in
        /// properties; properties the config mapping does not cover keep their declared default
        /// values.
        /// </summary>
        public static Dictionary<string, string> LoadSerializedSettings(SettingsPropertyCollection properties)
        {
            lock (SyncRoot) { return ToSettingsDictionary(EnsureConfigLoaded(properties), properties); }
        }

        /// <summary>
        /// Merges the incoming serialized values onto the current config and writes the whole file.
        /// Without an active scope every value is applied; with one, only names the scope allows
        /// are applied, and dirty values it filters out appear only in the diagnostic log.
        /// </summary>
        public static void SaveSerializedSettings(SettingsPropertyValueCollection values, SettingsPropertyCollection properties)
        {
            lock (SyncRoot)
            {
                var scope = activeSettingsSaveScope;
                // A scoped save starts from a fresh disk snapshot rather than the cache, so values
                // written to the file since the last load are kept for every name the scope
                // excludes.
                var currentConfig = scope == null
                    ? EnsureConfigLoaded(properties)
                    : LoadConfigSnapshotForScopedSave(properties);
                var data = ToSettingsDictionary(currentConfig, properties);
                var applied = new List<string>();
                var ignoredDirty = new List<string>();
                foreach (SettingsPropertyValue value in values)
                {
                    // Allows ignores case and rejects blank names; an empty allowed set applies
                    // nothing, yet the file is still backed up and rewritten.
                    if (scope != null && !scope.Allows(value.Name))
                    {
                        if (value.IsDirty) ignoredDirty.Add(value.Name);
                        continue;
                    }
                    // A null serialized value becomes an empty string, which
                    // BuildConfigFromSettingsDictionary turns into that key's default; for example
                    // txtHistoryItems "" becomes 100 through ParseInt.
                    data[value.Name] = value.SerializedValue == null
                        ? string.Empty
                        : Convert.ToString(value.SerializedValue, CultureInfo.InvariantCulture);
                    applied.Add(value.Name);
                }

                // Copied so the rebuilt config keeps its migration history; PreserveStableMetadata
                // below copies it again from currentConfig.
                var previousMigrated = currentConfig.Metadata == null || currentConfig.Metadata.MigratedFrom == null
                    ? new List<string>()
                    : new List<string>(currentConfig.Metadata.MigratedFrom);
                // The config is rebuilt from the flat map, so fields without a flat key (update
                // sources, last auto-check, auto-seed flag, creation time, the UI and Directory
                // sections) come out at defaults until the next call restores them. Startup and
                // Protocol are recomputed from StartupShortcutHelper.
                cachedConfig = BuildConfigFromSettingsDictionary(data, previousMigrated, false, GetDefaultAppSettings());
                // Must run after the rebuild and before SaveConfig; without it every settings save
                // would reset the fields listed above.
                PreserveStableMetadata(cachedConfig, currentConfig);
                // The reason also becomes part of the backup file name in SaveConfig.
                var reason = scope == null ? "settings-save" : "settings-save-scoped-" + scope.Reason;
                SaveConfig(cachedConfig, reason, true);
                if (scope != null)
                {
                    StartupDiagnostic.Log(
                        "settings_scoped_save",
                        "reason=" + scope.Reason +
                        "; allowed=" + string.Join(",", scope.AllowedSettingNames.ToArray()) +
                        "; applied=" + string.Join(",", applied.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()) +
                        "; ignoredDirty=" + string.Join(",", ignoredDirty.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()));
                }
            }
        }

        /// <summary>
        /// Returns a scope that becomes active on the calling thread immediately and stays active
        /// until disposed; wrap it in a using block around a settings save so only the listed names
        /// reach the file. Dispose restores whichever scope was active before, so nested scopes
        /// must be disposed in reverse order of creation.
        /// </summary>
        public static IDisposable BeginScopedSettingsSave(IEnumerable<string> allowedSettingNames, string reason)
        {
            return new SettingsSaveScope(allowedSettingNames, reason);
        }

        public static bool ConfigExists()
        {
            return File.Exists(ConfigPath);
        }

        /// <summary>
        /// properties is null here, so if the file must be created or rebuilt, it is built from
        /// internal defaults and environment variables only.
        /// </summary>
        public static UnifiedCopy2CallConfig LoadCurrentConfigForDiagnostics()
        {
            lock (SyncRoot) { return EnsureConfigLoaded(null); }
        }

        /// <summary>
        /// Clearing both cache fields forces EnsureConfigLoaded to re-read the file even when its
        /// write time is unchanged.
        /// </summary>
        public static UnifiedCopy2CallConfig ReloadCurrentConfig(SettingsPropertyCollection properties)
        {
            lock (SyncRoot)
            {
                cachedConfig = null;
                cachedConfigLastWriteUtc = DateTime.MinValue;
                return EnsureConfigLoaded(properties);
            }
        }

        public static void ResetCacheForTests()
        {
            lock (SyncRoot)
            {
                cachedConfig = null;
                cachedConfigLastWriteUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Served from the cache, so it reflects the last loaded or saved state.
        /// </summary>
        public static AsteriskSettingsFile LoadAsteriskSettings()
        {
            lock (SyncRoot) { return ToAsteriskSettingsFile(EnsureConfigLoaded(null)); }
        }

        /// <summary>
        /// Applies only the Asterisk and Extensions parts of the given object onto a fresh disk
        /// snapshot. The other sections are deep-copied first and put back afterwards, so
        /// normalizing during the apply step cannot alter them; a null argument resets the Asterisk
        /// fields to their defaults.
        /// </summary>
        public static void SaveAsteriskSettings(AsteriskSettingsFile asteriskSettings, string reason)
        {
            lock (SyncRoot)
            {
                // Fresh snapshot, so values written to the file since the last load survive this
                // save.
                var config = LoadConfigSnapshotForScopedSave(null);
                var outlook = CloneSection(config.Outlook);
                var crm = CloneSection(config.CRM);
                var search = CloneSection(config.Search);
                var history = CloneSection(config.History);
                var startup = CloneSection(config.Startup);
                var protocol = CloneSection(config.Protocol);
                var update = CloneSection(config.Update);
                var directory = CloneSection(config.Directory);
                var ui = CloneSection(config.UI);
                // Mutates config in place, because NormalizeConfig returns the same instance for a
                // non-null argument.
                ApplyAsteriskSettingsFile(config, asteriskSettings);
                config.Outlook = outlook;
                config.CRM = crm;
                config.Search = search;
                config.History = history;
                config.Startup = startup;
                config.Protocol = protocol;
                config.Update = update;
                config.Directory = directory;
                config.UI = ui;
                cachedConfig = NormalizeConfig(config);
                // A blank reason falls back to a fixed label, while the log below records the
                // reason exactly as passed.
                SaveConfig(cachedConfig, string.IsNullOrWhiteSpace(reason) ? "settings-asterisk-tab-save" : reason, true);
                StartupDiagnostic.Log(
                    "asterisk_settings_saved_unified_json",
                    "path=" + ConfigPath +
                    "; reason=" + reason +
                    "; sectionSafePreserve=Outlook,CRM,Search,History,Startup,Protocol,Update,Directory,UI");
            }
        }

        /// <summary>
        /// Returns a deep copy, so callers can edit it without touching the cache.
        /// </summary>
        public static UpdateConfigSection LoadUpdateSettings()
        {
            lock (SyncRoot) { return CloneSection(EnsureConfigLoaded(null).Update); }
        }

        /// <summary>
        /// Replaces the whole Update section; a null argument yields an empty section, which
        /// NormalizeConfig then completes.
        /// </summary>
        public static void SaveUpdateSettings(UpdateConfigSection updateSettings, string reason)
        {
            lock (SyncRoot)
            {
                var config = LoadConfigSnapshotForScopedSave(null);
                config.Update = updateSettings ?? new UpdateConfigSection();
                cachedConfig = NormalizeConfig(config);
                SaveConfig(cachedConfig, string.IsNullOrWhiteSpace(reason) ? "settings-update-paths-save" : reason, true);
                StartupDiagnostic.Log("update_settings_saved_unified_json", "path=" + ConfigPath + "; reason=" + reason);
            }
        }

        /// <summary>
        /// Stores the current UTC time in round-trip "o" format and the version string, with null
        /// becoming empty; PreserveStableMetadata carries both fields across later
        /// settings-provider saves.
        /// </summary>
        public static void RecordAutoUpdateCheck(string appVersion, string reason)
        {
            lock (SyncRoot)
            {
                var config = LoadConfigSnapshotForScopedSave(null);
                config.Update = config.Update ?? new UpdateConfigSection();
                config.Update.LastAutoCheckUtc = DateTime.UtcNow.ToString("o");
                config.Update.LastAutoCheckVersion = appVersion ?? string.Empty;
                cachedConfig = NormalizeConfig(config);
                SaveConfig(cachedConfig, string.IsNullOrWhiteSpace(reason) ? "self-update-auto-check" : reason, true);
                StartupDiagnostic.Log("self_update_auto_check_recorded", "version=" + appVersion + "; reason=" + reason);
            }
        }

        /// <summary>
        /// Read-only check: true only when A_USER_EMAIL is set and passes IsPlausibleEmail, no
        /// non-blank used account is listed, and the auto-seed flag is not yet set. It uses the
        /// cached config, whereas SeedOutlookUsedAccountFromAUserEmailMatch checks again against a
        /// fresh snapshot before writing.
        /// </summary>
        public static bool ShouldAttemptOutlookAutoSeedFromAUserEmail()
        {
            lock (SyncRoot)
            {
                var envRead = Copy2CallEnvironmentService.ReadEnvVarWithSource("A_USER_EMAIL");
                if (!envRead.Present || !IsPlausibleEmail(envRead.Value))
                {
                    StartupDiagnostic.Log(
                        "outlook_a_user_email_auto_seed_skip",
                        "reason=" + (envRead.Present ? "invalidEmail" : "envMissing") +
                        "; envSource=" + envRead.SourceLabel);
                    return false;
                }

                var config = EnsureConfigLoaded(null);
                var usedCount = CountUsedOutlookAccounts(config);
                var alreadyDone = config.Outlook != null && config.Outlook.AutoSeedFromAUserEmailDone;
                StartupDiagnostic.Log(
                    "outlook_a_user_email_auto_seed_state",
                    "envPresent=true; envSource=" + envRead.SourceLabel +
                    "; usedAccountsCount=" + usedCount +
                    "; autoSeedDone=" + alreadyDone);
                return usedCount == 0 && !alreadyDone;
            }
        }

        /// <summary>
        /// Adds matchedAccount as the first used account, at most once. The checks run in a fixed
        /// order and the first that fails sets Status and returns without saving: missing or
        /// implausible email, existing used accounts, flag already set, blank match.
        /// </summary>
        public static OutlookAutoSeedResult SeedOutlookUsedAccountFromAUserEmailMatch(string matchedAccount, string reason)
        {
            lock (SyncRoot)
            {
                var result = new OutlookAutoSeedResult();
                var envRead = Copy2CallEnvironmentService.ReadEnvVarWithSource("A_USER_EMAIL");
                result.AUserEmailPresent = envRead.Present;
                result.AUserEmailSource = envRead.SourceLabel;
                if (!envRead.Present || !IsPlausibleEmail(envRead.Value))
                {
                    result.Status = envRead.Present ? "invalid-email" : "env-missing";
                    return result;
                }

                // A fresh snapshot, so the used-account and flag checks see the file as it is now,
                // not the cache.
                var config = LoadConfigSnapshotForScopedSave(null);
                var usedCount = CountUsedOutlookAccounts(config);
                result.UsedAccountsBefore = usedCount;
                result.AutoSeedAlreadyDone = config.Outlook != null && config.Outlook.AutoSeedFromAUserEmailDone;
                if (usedCount > 0)
                {
                    result.Status = "existing-used-accounts-preserved";
                    return result;
                }
                if (result.AutoSeedAlreadyDone)
                {
                    result.Status = "auto-seed-already-done";
                    return result;
                }
                if (string.IsNullOrWhiteSpace(matchedAccount))
                {
                    result.Status = "no-match";
                    return result;
                }

                config.Outlook = config.Outlook ?? new OutlookConfigSection();
                config.Outlook.UsedAccounts = config.Outlook.UsedAccounts ?? new List<string>();
                var account = matchedAccount.Trim();
                config.Outlook.UsedAccounts.Add(account);
                // Once set, the flag stops every later call from seeding again, even if the
                // account is removed afterwards.
                config.Outlook.AutoSeedFromAUserEmailDone = true;
                // UseOutlook is switched on only when A_C2C_USE_OL is not defined, leaving an
                // explicit environment choice alone.
                if (!Copy2CallEnvironmentService.HasEnvVar("A_C2C_USE_OL"))
                {
                    config.Outlook.UseOutlook = true;
                }

                cachedConfig = NormalizeConfig(config);
                SaveConfig(
                    cachedConfig,
                    string.IsNullOrWhiteSpace(reason) ? "outlook-a-user-email-auto-seed" : reason,
                    true);
                result.Status = "seeded";
                result.Seeded = true;
                // Counted from the saved config; the earlier checks guarantee zero before, so this
                // is 1.
                result.UsedAccountsAfter = CountUsedOutlookAccounts(cachedConfig);
                result.LocalUseOutlook = cachedConfig.Outlook != null && cachedConfig.Outlook.UseOutlook;
                return result;
            }
        }

        /// <summary>
        /// Sets the auto-seed flag without adding an account; returns false and writes nothing when
        /// the flag was already set, and true after a save.
        /// </summary>
        public static bool MarkOutlookAutoSeedFromAUserEmailDone(string reason)
        {
            lock (SyncRoot)
            {
                var config = LoadConfigSnapshotForScopedSave(null);
                config.Outlook = config.Outlook ?? new OutlookConfigSection();
                // The early return keeps repeated calls from backing up and rewriting the file.
                if (config.Outlook.AutoSeedFromAUserEmailDone) return false;
                config.Outlook.AutoSeedFromAUserEmailDone = true;
                cachedConfig = NormalizeConfig(config);
                SaveConfig(
                    cachedConfig,
                    string.IsNullOrWhiteSpace(reason) ? "outlook-a-user-email-auto-seed-done" : reason,
                    true);
                StartupDiagnostic.Log("outlook_a_user_email_auto_seed_mark_done", "reason=" + reason);
                return true;
            }
        }

        /// <summary>
        /// Forces a fresh load, creating the file when it is missing, and reports the outcome. The
        /// extra migration log is written only when the file existed both before and after; the
        /// creation case is already logged by EnsureConfigLoaded as initial-migration.
        /// </summary>
        public static UnifiedConfigMigrationResult RunMigrationCommand(SettingsPropertyCollection properties)
        {
            lock (SyncRoot)
            {
                // Checked before the load, because EnsureConfigLoaded creates a missing file.
                var hadJson = File.Exists(ConfigPath);
                // Clearing cachedConfig alone defeats the cache, since EnsureConfigLoaded reuses
                // it only when it is non-null.
                cachedConfig = null;
                AsteriskSecretStore.EnsureStandardPasswordSeeded();
                var config = EnsureConfigLoaded(properties);
                var jsonExistsAfter = File.Exists(ConfigPath);
                var action = hadJson ? "json-existing-validated" : "json-created";
                if (hadJson && jsonExistsAfter)
                {
                    WriteMigrationLog(
                        action,
                        config,
                        "JSON existed before /config-migrate and was normalized in JSON-only mode if needed. Asterisk settings are stored inside Copy2Call.settings.json.");
                }

                // Success means only that the file exists after the load.
                return new UnifiedConfigMigrationResult
                {
                    Success = jsonExistsAfter,
                    JsonExistedBefore = hadJson,
                    JsonExistsAfter = jsonExistsAfter,
                    JsonPath = ConfigPath,
                    Action = action,
                    PasswordSaved = config != null && config.Asterisk != null && config.Asterisk.AmiPasswordSaved,
                    MigratedFrom = config.Metadata == null || config.Metadata.MigratedFrom == null
                        ? new List<string>()
                        : new List<string>(config.Metadata.MigratedFrom)
                };
            }
        }

        /// <summary>
        /// Returns the cached config while the file's write time matches; otherwise it reloads with
        /// three outcomes. An existing file is read, normalized and rewritten when its schema or
        /// Outlook fields need repair; a file that cannot be read or processed is backed up and
        /// replaced; a missing file is created. Each rewrite writes a migration log, and properties
        /// only affects the defaults used for a new config.
        /// </summary>
        private static UnifiedCopy2CallConfig EnsureConfigLoaded(SettingsPropertyCollection properties)
        {
            var lastWriteUtc = GetConfigLastWriteUtc();
            if (cachedConfig != null && cachedConfigLastWriteUtc == lastWriteUtc)
            {
                return cachedConfig;
            }

            // Cleared first, so an exception escaping below leaves no stale config paired with the
            // old timestamp.
            cachedConfig = null;
            Directory.CreateDirectory(RuntimeRoot);
            Directory.CreateDirectory(BackupRoot);
            Directory.CreateDirectory(LogsRoot);
            AsteriskSecretStore.EnsureStandardPasswordSeeded();

            if (File.Exists(ConfigPath))
            {
                try
                {
                    var loaded = ReadConfig(ConfigPath);
                    // Both checks run on the raw loaded object, before NormalizeConfig repairs the
                    // fields and forces version and mode; after normalizing they would always be
                    // false.
                    var shouldRepairOutlookFields = ShouldRepairOutlookFields(loaded == null || loaded.Outlook == null ? null : loaded.Outlook.Fields);
                    var shouldUpgradeSchema = loaded == null || loaded.SchemaVersion < JsonOnlySchemaVersion ||
                                              !string.Equals(loaded.ConfigMode, JsonOnlyConfigMode, StringComparison.OrdinalIgnoreCase);
                    cachedConfig = NormalizeConfig(loaded);
                    // Recorded before any repair save; SaveConfig overwrites it with the time of
                    // the new write.
                    cachedConfigLastWriteUtc = GetConfigLastWriteUtc();
                    if (shouldRepairOutlookFields || shouldUpgradeSchema)
                    {
                        // When both conditions hold, the Outlook repair supplies the label.
                        var action = shouldRepairOutlookFields
                            ? "outlook-fields-safe-defaults-json-only-schema"
                            : "json-only-schema-upgrade";
                        SaveConfig(cachedConfig, action, true);
                        WriteMigrationLog(
                            action,
                            cachedConfig,
                            shouldRepairOutlookFields
                                ? "Outlook field visibility was empty or only FullName was enabled; restored safe default visible columns while normalizing JSON-only schema."
                                : "Existing JSON was normalized to v3.6.11 JSON-only schema. Legacy config/user.config/Asterisk.settings.json were not read.");
                    }
                    return cachedConfig;
                }
                catch (Exception ex)
                {
                    // A file that was read and normalized stays in use when only its repair save
                    // failed; the repair is tried again on the next load.
                    if (cachedConfig != null) return cachedConfig;
                    // The damaged file is copied aside before anything overwrites it.
                    var backup = BackupMalformedJson(ex);
                    cachedConfig = BuildMigrationConfig(properties, "malformed-json");
                    // No backup here: BackupMalformedJson has already copied the damaged file.
                    SaveConfig(cachedConfig, "malformed-json-recreated", false);
                    WriteMigrationLog(
                        "malformed-json-recreated",
                        cachedConfig,
                        "Malformed JSON was backed up to " + backup + ". Clean JSON was created from environment variables and internal defaults only. Error type: " + ex.GetType().Name);
                    return cachedConfig;
                }
            }

            // File missing: build from property defaults, internal defaults and environment, then
            // write without a backup since nothing exists to back up.
            cachedConfig = BuildMigrationConfig(properties, "missing-json");
            SaveConfig(cachedConfig, "initial-migration", false);
            WriteMigrationLog(
                "initial-migration",
                cachedConfig,
                "Created JSON-only config because it was missing. Legacy config/user.config/Asterisk.settings.json were not read.");
            return cachedConfig;
        }

        /// <summary>
        /// Builds a first-run config in layers: property defaults, then internal defaults filling
        /// only blank keys, then non-blank environment values replacing them, then every
        /// source-mode key forced to Environment. For example, with properties null and A_C2C_EXT
        /// set to 201, ext starts empty from the internal defaults and ends as 201.
        /// </summary>
        private static UnifiedCopy2CallConfig BuildMigrationConfig(SettingsPropertyCollection properties, string reason)
        {
            var data = GetDefaultValues(properties);
            // The first entry records why the config was built, such as missing-json or
            // malformed-json.
            var migratedFrom = new List<string> { "json-only-initialization:" + reason };
            AddSourceIfPresent(migratedFrom, "environment variables", HasRelevantEnvironment());

            var settings = new Dictionary<string, string>(data, StringComparer.OrdinalIgnoreCase);
            ApplyInternalJsonOnlyDefaults(settings);
            ApplyEnvironmentInitialDefaults(settings);
            AsteriskSecretStore.EnsureStandardPasswordSeeded();
            return BuildConfigFromSettingsDictionary(settings, migratedFrom, false, GetDefaultAppSettings());
        }

        /// <summary>
        /// Fills only keys that are missing or blank, so a non-blank declared property default
        /// always wins over these values.
        /// </summary>
        private static void ApplyInternalJsonOnlyDefaults(Dictionary<string, string> settings)
        {
            SetIfMissing(settings, "asteriskHost", string.Empty);
            SetIfMissing(settings, "asteriskHostSourceMode", "Environment");
            SetIfMissing(settings, "asteriskPort", "5038");
            SetIfMissing(settings, "asteriskProtocol", "SIP");
            SetIfMissing(settings, "asteriskProtocolSourceMode", "Environment");
            SetIfMissing(settings, "asteriskAmiUsername", "copy2call");
            SetIfMissing(settings, "asteriskContext", "from-internal");
            SetIfMissing(settings, "enableExt", "False");
            SetIfMissing(settings, "ext", string.Empty);
            SetIfMissing(settings, "ext2", string.Empty);
            SetIfMissing(settings, "ext3", string.Empty);
            SetIfMissing(settings, "ext4", string.Empty);

            SetIfMissing(settings, "CRMURL", string.Empty);
            SetIfMissing(settings, "crmUrlSourceMode", "Environment");
            SetIfMissing(settings, "enableURL", "False");
            SetIfMissing(settings, "startCRM", "False");
            SetIfMissing(settings, "crmStartOnCallSourceMode", "Environment");
            SetIfMissing(settings, "enableContextMenu", "True");
            SetIfMissing(settings, "openTicket_CRMURL", string.Empty);
            SetIfMissing(settings, "disableCRMphone", string.Empty);

            SetIfMissing(settings, "useOutlook", "False");
            SetIfMissing(settings, "outlookUseOutlookSourceMode", "Environment");
            SetIfMissing(settings, "usedAccounts", string.Empty);
            SetIfMissing(settings, "showFullName", "True");
            SetIfMissing(settings, "showNickname", "True");
            SetIfMissing(settings, "showMobileTelephone", "True");
            SetIfMissing(settings, "showCompanyTelephone", "False");
            SetIfMissing(settings, "showHomeTelephone", "True");
            SetIfMissing(settings, "showHomeTelephone2", "False");
            SetIfMissing(settings, "showBusinessTelephone", "True");
            SetIfMissing(settings, "showBusinessTelephone2", "False");
            SetIfMissing(settings, "showOtherTelephone", "False");
            SetIfMissing(settings, "showPrimaryTelephone", "False");
            SetIfMissing(settings, "showCompanyName", "False");
            SetIfMissing(settings, "showEmail", "True");
            SetIfMissing(settings, "enableOLRefresh", "True");
            SetIfMissing(settings, "OLRefreshTime", "30");

            SetIfMissing(settings, "searchPhones", "False");
            SetIfMissing(settings, "txtHistoryItems", "100");
            SetIfMissing(settings, "cbH_Answered", "False");
            SetIfMissing(settings, "cbH_NotAnswered", "False");
            SetIfMissing(settings, "cbH_Inbound", "False");
            SetIfMissing(settings, "cbH_Outbound", "False");

            SetIfMissing(settings, "update_url", "https://downloads.example/REP/C2C/C2C DOWNLOAD.cmd");
        }

        /// <summary>
        /// Replaces a value only with a non-blank environment value, so unset or unrecognized
        /// variables leave the earlier value. The source-mode keys are set unconditionally, so a
        /// first-run config always marks those settings as environment-driven.
        /// </summary>
        private static void ApplyEnvironmentInitialDefaults(Dictionary<string, string> settings)
        {
            SetIfPresent(settings, "asteriskHost", ReadEnv("A_C2C_IP"));
            SetIfPresent(settings, "asteriskProtocol", NormalizeProtocol(ReadEnv("A_C2C_PROTOCOL")));
            SetIfPresent(settings, "ext", ReadEnv("A_C2C_EXT"));
            SetIfPresent(settings, "CRMURL", ReadEnv("A_C2C_ADDR"));
            // For example A_C2C_START_CRM set to Yes gives "True" through EnvYnToBoolString.
            SetIfPresent(settings, "startCRM", EnvYnToBoolString("A_C2C_START_CRM"));
            SetIfPresent(settings, "useOutlook", EnvYnToBoolString("A_C2C_USE_OL"));
            SetIfPresent(settings, "disableCRMphone", ReadEnv("A_C2C_NOT_OPEN_CRM_NUMBER"));

            Set(settings, "asteriskHostSourceMode", "Environment");
            Set(settings, "asteriskProtocolSourceMode", "Environment");
            Set(settings, "crmUrlSourceMode", "Environment");
            Set(settings, "crmStartOnCallSourceMode", "Environment");
            Set(settings, "outlookUseOutlookSourceMode", "Environment");
        }

        /// <summary>
        /// Whitespace-only counts as missing, because Get trims.
        /// </summary>
        private static void SetIfMissing(Dictionary<string, string> settings, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(Get(settings, key)))
            {
                Set(settings, key, value);
            }
        }

        private static void SetIfPresent(Dictionary<string, string> settings, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                Set(settings, key, value);
            }
        }

        /// <summary>
        /// Reads the file directly, bypassing the cache, so a targeted save merges onto what is on
        /// disk now; the cache timestamp is left alone because callers replace cachedConfig and
        /// SaveConfig records the new time. A missing or unreadable file falls back to
        /// EnsureConfigLoaded, which creates or rebuilds it.
        /// </summary>
        private static UnifiedCopy2CallConfig LoadConfigSnapshotForScopedSave(SettingsPropertyCollection properties)
        {
            if (File.Exists(ConfigPath))
            {
                try { return NormalizeConfig(ReadConfig(ConfigPath)); }
                catch { }
            }
            return EnsureConfigLoaded(properties);
        }

        /// <summary>
        /// Copies fields that have no flat settings key from the config as it was before a rebuild.
        /// A blank CreatedUtc or CreatedByVersion in source leaves the target's value;
        /// MigratedFrom, the auto-seed flag, the update sources and last-check fields and the UI and
        /// Directory sections are always copied, a missing sources list becoming empty. Does
        /// nothing when either config or its Metadata is null.
        /// </summary>
        private static void PreserveStableMetadata(UnifiedCopy2CallConfig target, UnifiedCopy2CallConfig source)
        {
            if (target == null || source == null || target.Metadata == null || source.Metadata == null) return;
            if (!string.IsNullOrWhiteSpace(source.Metadata.CreatedUtc))
            {
                target.Metadata.CreatedUtc = source.Metadata.CreatedUtc;
            }
            if (!string.IsNullOrWhiteSpace(source.CreatedByVersion))
            {
                target.CreatedByVersion = source.CreatedByVersion;
            }
            target.Metadata.MigratedFrom = source.Metadata.MigratedFrom == null
                ? new List<string>()
                : new List<string>(source.Metadata.MigratedFrom);
            if (target.Outlook != null && source.Outlook != null)
            {
                target.Outlook.AutoSeedFromAUserEmailDone = source.Outlook.AutoSeedFromAUserEmailDone;
            }
            if (target.Update != null && source.Update != null)
            {
                target.Update.Sources = CloneSection(source.Update.Sources) ?? new List<UpdateSourceConfig>();
                target.Update.LastAutoCheckUtc = source.Update.LastAutoCheckUtc;
                target.Update.LastAutoCheckVersion = source.Update.LastAutoCheckVersion;
            }
            target.UI = CloneSection(source.UI) ?? target.UI;
            target.Directory = CloneSection(source.Directory) ?? target.Directory;
        }

        /// <summary>
        /// Deep copy by a JSON round trip through the same serializer the file uses, so the copy
        /// holds exactly what would be persisted; null gives null.
        /// </summary>
        private static T CloneSection<T>(T value) where T : class
        {
            if (value == null) return null;
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Deserialize<T>(serializer.Serialize(value));
        }

        /// <summary>
        /// Maps the flat string settings onto a new config, then normalizes it. Blank or unparsable
        /// values fall back to the default given in each ParseBool or ParseInt call, and key
        /// lookups follow the dictionary's own comparer. dryRunPreview is passed to CreateEmpty
        /// unchanged.
        /// </summary>
        private static UnifiedCopy2CallConfig BuildConfigFromSettingsDictionary(
            Dictionary<string, string> settings,
            List<string> migratedFrom,
            bool dryRunPreview,
            Dictionary<string, string> appSettings)
        {
            var config = UnifiedCopy2CallConfig.CreateEmpty(dryRunPreview);
            var now = DateTime.UtcNow.ToString("o");
            config.SchemaVersion = JsonOnlySchemaVersion;
            config.ConfigVersion = 1;
            config.ConfigMode = JsonOnlyConfigMode;
            config.CreatedByVersion = AppVersion;
            config.Metadata.AppVersion = AppVersion;
            // Keeps a creation time only if CreateEmpty supplied one; otherwise it shares the
            // timestamp used for UpdatedUtc.
            config.Metadata.CreatedUtc = string.IsNullOrWhiteSpace(config.Metadata.CreatedUtc) ? now : config.Metadata.CreatedUtc;
            config.Metadata.UpdatedUtc = now;
            // Duplicates are removed ignoring case, keeping the first spelling.
            config.Metadata.MigratedFrom = migratedFrom == null
                ? new List<string>()
                : migratedFrom.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            config.Asterisk.Host = Get(settings, "asteriskHost");
            config.Asterisk.HostSourceMode = SettingSourceMode.Normalize(Get(settings, "asteriskHostSourceMode"));
            // Non-numeric, zero or negative ports become 5038.
            config.Asterisk.Port = ParseInt(Get(settings, "asteriskPort"), 5038);
            config.Asterisk.Protocol = NormalizeProtocol(Get(settings, "asteriskProtocol"));
            config.Asterisk.ProtocolSourceMode = SettingSourceMode.Normalize(Get(settings, "asteriskProtocolSourceMode"));
            config.Asterisk.AmiUsername = Get(settings, "asteriskAmiUsername");
            // Taken from the secret store, not from the settings map.
            config.Asterisk.AmiPasswordSaved = AsteriskSecretStore.HasStoredPassword();
            config.Asterisk.Context = FirstNonEmpty(Get(settings, "asteriskContext"), "from-internal");

            config.Extensions.UseSettingsExtensions = ParseBool(Get(settings, "enableExt"), false);
            // Derived from enableExt: a true value gives Local, anything else Environment.
            config.Extensions.SourceMode = config.Extensions.UseSettingsExtensions ? "Local" : "Environment";
            config.Extensions.Values = new List<string>
            {
                Get(settings, "ext"),
                Get(settings, "ext2"),
                Get(settings, "ext3"),
                Get(settings, "ext4")
            };
            // Read from the environment at build time, independent of the settings map.
            config.Extensions.EnvironmentExtensionLastSeen = ReadEnv("A_C2C_EXT");

            config.CRM.Url = Get(settings, "CRMURL");
            config.CRM.UrlSourceMode = SettingSourceMode.Normalize(Get(settings, "crmUrlSourceMode"));
            config.CRM.UseCustomUrl = ParseBool(Get(settings, "enableURL"), false);
            config.CRM.StartOnCall = ParseBool(Get(settings, "startCRM"), false);
            config.CRM.StartOnCallSourceMode = SettingSourceMode.Normalize(Get(settings, "crmStartOnCallSourceMode"));
            config.CRM.ShowContextMenu = ParseBool(Get(settings, "enableContextMenu"), false);
            config.CRM.NewTicketUrl = Get(settings, "openTicket_CRMURL");
            // The stored string may separate numbers with ';', ',' or line breaks.
            config.CRM.DisabledPhoneNumbers = SplitList(Get(settings, "disableCRMphone"));

            config.Outlook.UseOutlook = ParseBool(Get(settings, "useOutlook"), false);
            config.Outlook.UseOutlookSourceMode = SettingSourceMode.Normalize(Get(settings, "outlookUseOutlookSourceMode"));
            // Accepts both the ArrayOfString XML that SerializeStringCollection writes and a plain
            // delimited list.
            config.Outlook.UsedAccounts = ParseStringCollection(Get(settings, "usedAccounts"));
            config.Outlook.Fields.FullName = ParseBool(Get(settings, "showFullName"), true);
            config.Outlook.Fields.Nickname = ParseBool(Get(settings, "showNickname"), true);
            config.Outlook.Fields.MobilePhone = ParseBool(Get(settings, "showMobileTelephone"), true);
            config.Outlook.Fields.HomePhone = ParseBool(Get(settings, "showHomeTelephone"), true);
            config.Outlook.Fields.HomePhone2 = ParseBool(Get(settings, "showHomeTelephone2"), false);
            config.Outlook.Fields.WorkPhone = ParseBool(Get(settings, "showBusinessTelephone"), true);
            config.Outlook.Fields.WorkPhone2 = ParseBool(Get(settings, "showBusinessTelephone2"), false);
            config.Outlook.Fields.OtherPhone = ParseBool(Get(settings, "showOtherTelephone"), false);
            config.Outlook.Fields.PrimaryPhone = ParseBool(Get(settings, "showPrimaryTelephone"), false);
            config.Outlook.Fields.CompanyMainPhone = ParseBool(Get(settings, "showCompanyTelephone"), false);
            config.Outlook.Fields.CompanyName = ParseBool(Get(settings, "showCompanyName"), false);
            config.Outlook.Fields.Email = ParseBool(Get(settings, "showEmail"), true);
            config.Outlook.AutoRefresh.Enabled = ParseBool(Get(settings, "enableOLRefresh"), true);
            config.Outlook.AutoRefresh.Minutes = ParseInt(Get(settings, "OLRefreshTime"), 30);

            config.History.MaxItems = ParseInt(Get(settings, "txtHistoryItems"), 100);
            config.Search.SearchPhones = ParseBool(Get(settings, "searchPhones"), false);
            config.History.Filters.Answered = ParseBool(Get(settings, "cbH_Answered"), false);
            config.History.Filters.NotAnswered = ParseBool(Get(settings, "cbH_NotAnswered"), false);
            config.History.Filters.Inbound = ParseBool(Get(settings, "cbH_Inbound"), false);
            config.History.Filters.Outbound = ParseBool(Get(settings, "cbH_Outbound"), false);
            config.UI.ActiveTab = string.Empty;

            config.Startup.UseActualShortcutState = true;
            // Taken from StartupShortcutHelper when the config is built, never from the settings
            // map.
            config.Startup.ActualShortcutEnabled = StartupShortcutHelper.IsStartupEnabled();
            config.Protocol.RegisterCopy2CallProtocol = true;
            config.Protocol.RegistryKeyPresent = false;
            config.Protocol.CommandPresent = false;
            config.Update.Url = Get(settings, "update_url");
            // Directory values come from the app-settings map, with local.xml and OUTLOOK as
            // fallbacks when blank.
            config.Directory.LocalPath = FirstNonEmpty(Get(appSettings, "myDirectoryPath"), "local.xml");
            config.Directory.SharedPath = Get(appSettings, "sharedDirectoryPath");
            config.Directory.SharedType = FirstNonEmpty(Get(appSettings, "sharedDirectoryType"), "OUTLOOK");
            return NormalizeConfig(config);
        }

        /// <summary>
        /// Flattens the Asterisk and Extensions sections into the settings-file object; the
        /// password flag is read from the secret store at call time rather than copied.
        /// </summary>
        private static AsteriskSettingsFile ToAsteriskSettingsFile(UnifiedCopy2CallConfig config)
        {
            config = NormalizeConfig(config);
            var file = new AsteriskSettingsFile
            {
                SchemaVersion = config.SchemaVersion,
                ConfigVersion = config.ConfigVersion,
                Host = config.Asterisk.Host,
                HostSourceMode = config.Asterisk.HostSourceMode,
                Port = config.Asterisk.Port,
                Protocol = config.Asterisk.Protocol,
                ProtocolSourceMode = config.Asterisk.ProtocolSourceMode,
                AmiUsername = config.Asterisk.AmiUsername,
                AmiPasswordSaved = AsteriskSecretStore.HasStoredPassword(),
                Context = config.Asterisk.Context,
                UseSettingsExtensions = config.Extensions.UseSettingsExtensions,
                ExtensionsSourceMode = config.Extensions.SourceMode,
                EnvironmentExtensionLastSeen = config.Extensions.EnvironmentExtensionLastSeen
            };
            file.SetExtensionValues(config.Extensions.Values);
            return file;
        }

        /// <summary>
        /// Writes the Asterisk and Extensions fields of config from asteriskSettings. Null input
        /// acts as an empty object, giving port 5038, SIP and from-internal, and extensions become
        /// Local when either the boolean or a local source mode is set.
        /// </summary>
        private static void ApplyAsteriskSettingsFile(UnifiedCopy2CallConfig config, AsteriskSettingsFile asteriskSettings)
        {
            // Reassigning the parameter still updates the caller's object, since NormalizeConfig
            // returns the same instance for non-null input.
            config = NormalizeConfig(config);
            asteriskSettings = asteriskSettings ?? new AsteriskSettingsFile();
            config.Asterisk.Host = asteriskSettings.Host ?? string.Empty;
            config.Asterisk.HostSourceMode = SettingSourceMode.Normalize(asteriskSettings.HostSourceMode);
            // A port of zero or less becomes 5038.
            config.Asterisk.Port = asteriskSettings.Port <= 0 ? 5038 : asteriskSettings.Port;
            config.Asterisk.Protocol = NormalizeProtocol(asteriskSettings.Protocol);
            config.Asterisk.ProtocolSourceMode = SettingSourceMode.Normalize(asteriskSettings.ProtocolSourceMode);
            config.Asterisk.AmiUsername = asteriskSettings.AmiUsername ?? string.Empty;
            config.Asterisk.AmiPasswordSaved = AsteriskSecretStore.HasStoredPassword();
            config.Asterisk.Context = FirstNonEmpty(asteriskSettings.Context, "from-internal");
            config.Extensions.Values = asteriskSettings.GetExtensionValues();
            config.Extensions.UseSettingsExtensions = asteriskSettings.UseSettingsExtensions || SettingSourceMode.IsLocal(asteriskSettings.ExtensionsSourceMode);
            config.Extensions.SourceMode = config.Extensions.UseSettingsExtensions ? "Local" : "Environment";
            config.Extensions.EnvironmentExtensionLastSeen = asteriskSettings.EnvironmentExtensionLastSeen ?? string.Empty;
        }

        /// <summary>
        /// Inverse of BuildConfigFromSettingsDictionary for the keys it knows: starts from the
        /// declared property defaults and overwrites every mapped key, so any other property keeps
        /// its default. Booleans are written as "True"/"False" and numbers in invariant culture, so
        /// ParseBool and ParseInt read them back unchanged.
        /// </summary>
        private static Dictionary<string, string> ToSettingsDictionary(
            UnifiedCopy2CallConfig config,
            SettingsPropertyCollection properties)
        {
            config = NormalizeConfig(config);
            var data = GetDefaultValues(properties);
            Set(data, "startCRM", BoolString(config.CRM.StartOnCall));
            Set(data, "crmStartOnCallSourceMode", SettingSourceMode.Normalize(config.CRM.StartOnCallSourceMode));
            Set(data, "CRMURL", config.CRM.Url);
            Set(data, "crmUrlSourceMode", SettingSourceMode.Normalize(config.CRM.UrlSourceMode));
            Set(data, "ext", GetListValue(config.Extensions.Values, 0));
            Set(data, "enableExt", BoolString(config.Extensions.UseSettingsExtensions));
            Set(data, "enableURL", BoolString(config.CRM.UseCustomUrl));
            Set(data, "showFullName", BoolString(config.Outlook.Fields.FullName));
            Set(data, "showMobileTelephone", BoolString(config.Outlook.Fields.MobilePhone));
            Set(data, "showHomeTelephone", BoolString(config.Outlook.Fields.HomePhone));
            Set(data, "showBusinessTelephone", BoolString(config.Outlook.Fields.WorkPhone));
            Set(data, "showNickname", BoolString(config.Outlook.Fields.Nickname));
            Set(data, "useOutlook", BoolString(config.Outlook.UseOutlook));
            Set(data, "outlookUseOutlookSourceMode", SettingSourceMode.Normalize(config.Outlook.UseOutlookSourceMode));
            Set(data, "showEmail", BoolString(config.Outlook.Fields.Email));
            Set(data, "showHomeTelephone2", BoolString(config.Outlook.Fields.HomePhone2));
            Set(data, "showBusinessTelephone2", BoolString(config.Outlook.Fields.WorkPhone2));
            Set(data, "showCompanyTelephone", BoolString(config.Outlook.Fields.CompanyMainPhone));
            Set(data, "showCompanyName", BoolString(config.Outlook.Fields.CompanyName));
            Set(data, "showPrimaryTelephone", BoolString(config.Outlook.Fields.PrimaryPhone));
            Set(data, "showOtherTelephone", BoolString(config.Outlook.Fields.OtherPhone));
            Set(data, "cbH_Answered", BoolString(config.History.Filters.Answered));
            Set(data, "cbH_NotAnswered", BoolString(config.History.Filters.NotAnswered));
            Set(data, "cbH_Inbound", BoolString(config.History.Filters.Inbound));
            Set(data, "cbH_Outbound", BoolString(config.History.Filters.Outbound));
            Set(data, "searchPhones", BoolString(config.Search.SearchPhones));
            Set(data, "txtHistoryItems", config.History.MaxItems.ToString(CultureInfo.InvariantCulture));
            Set(data, "enableOLRefresh", BoolString(config.Outlook.AutoRefresh.Enabled));
            Set(data, "OLRefreshTime", config.Outlook.AutoRefresh.Minutes.ToString(CultureInfo.InvariantCulture));
            Set(data, "enableContextMenu", BoolString(config.CRM.ShowContextMenu));
            Set(data, "openTicket_CRMURL", config.CRM.NewTicketUrl);
            // Joined with ';', which SplitList splits back; a null list gives an empty string.
            Set(data, "disableCRMphone", config.CRM.DisabledPhoneNumbers == null ? string.Empty : string.Join(";", config.CRM.DisabledPhoneNumbers.ToArray()));
            Set(data, "ext2", GetListValue(config.Extensions.Values, 1));
            Set(data, "ext3", GetListValue(config.Extensions.Values, 2));
            Set(data, "ext4", GetListValue(config.Extensions.Values, 3));
            Set(data, "asteriskHost", config.Asterisk.Host);
            Set(data, "asteriskHostSourceMode", SettingSourceMode.Normalize(config.Asterisk.HostSourceMode));
            Set(data, "asteriskPort", config.Asterisk.Port.ToString(CultureInfo.InvariantCulture));
            Set(data, "asteriskProtocol", config.Asterisk.Protocol);
            Set(data, "asteriskProtocolSourceMode", SettingSourceMode.Normalize(config.Asterisk.ProtocolSourceMode));
            Set(data, "asteriskAmiUsername", config.Asterisk.AmiUsername);
            Set(data, "asteriskContext", config.Asterisk.Context);
            // Stored as the ArrayOfString XML text that ParseStringCollection reads back.
            Set(data, "usedAccounts", SerializeStringCollection(config.Outlook.UsedAccounts));
            Set(data, "update_url", config.Update.Url);
            return data;
        }

        /// <summary>
        /// Fills every missing section and list and clamps values, mutating config in place; null
        /// input gets a new empty config. Returns the same instance it was given when non-null,
        /// which callers such as ApplyAsteriskSettingsFile and SaveConfig rely on.
        /// </summary>
        private static UnifiedCopy2CallConfig NormalizeConfig(UnifiedCopy2CallConfig config)
        {
            if (config == null)
            {
                config = UnifiedCopy2CallConfig.CreateEmpty(false);
            }

            // Raises older schema versions and leaves higher ones as they are.
            if (config.SchemaVersion < JsonOnlySchemaVersion) config.SchemaVersion = JsonOnlySchemaVersion;
            if (config.ConfigVersion <= 0) config.ConfigVersion = 1;
            config.ConfigMode = JsonOnlyConfigMode;
            config.CreatedByVersion = string.IsNullOrWhiteSpace(config.CreatedByVersion) ? AppVersion : config.CreatedByVersion;
            if (config.Metadata == null) config.Metadata = new ConfigMetadataSection(false);
            if (string.IsNullOrWhiteSpace(config.Metadata.AppVersion)) config.Metadata.AppVersion = AppVersion;
            if (string.IsNullOrWhiteSpace(config.Metadata.CreatedUtc))
            {
                config.Metadata.CreatedUtc = DateTime.UtcNow.ToString("o");
            }
            // A missing UpdatedUtc takes CreatedUtc.
            config.Metadata.UpdatedUtc = string.IsNullOrWhiteSpace(config.Metadata.UpdatedUtc)
                ? config.Metadata.CreatedUtc
                : config.Metadata.UpdatedUtc;
            config.Metadata.MigratedFrom = config.Metadata.MigratedFrom ?? new List<string>();
            config.Asterisk = config.Asterisk ?? new AsteriskConfigSection();
            config.Asterisk.HostSourceMode = SettingSourceMode.Normalize(config.Asterisk.HostSourceMode);
            config.Asterisk.ProtocolSourceMode = SettingSourceMode.Normalize(config.Asterisk.ProtocolSourceMode);
            config.Extensions = config.Extensions ?? new ExtensionsConfigSection();
            // SourceMode and UseSettingsExtensions are made to agree with Local winning:
            // SourceMode Environment with UseSettingsExtensions true becomes Local and true.
            config.Extensions.SourceMode = SettingSourceMode.IsLocal(config.Extensions.SourceMode) || config.Extensions.UseSettingsExtensions ? "Local" : "Environment";
            config.Extensions.UseSettingsExtensions = SettingSourceMode.IsLocal(config.Extensions.SourceMode);
            config.Extensions.Values = config.Extensions.Values ?? new List<string>();
            while (config.Extensions.Values.Count < 4) config.Extensions.Values.Add(string.Empty);
            config.CRM = config.CRM ?? new CrmConfigSection();
            config.CRM.UrlSourceMode = SettingSourceMode.Normalize(config.CRM.UrlSourceMode);
            config.CRM.StartOnCallSourceMode = SettingSourceMode.Normalize(config.CRM.StartOnCallSourceMode);
            config.CRM.DisabledPhoneNumbers = config.CRM.DisabledPhoneNumbers ?? new List<string>();
            config.Outlook = config.Outlook ?? new OutlookConfigSection();
            config.Outlook.UseOutlookSourceMode = SettingSourceMode.Normalize(config.Outlook.UseOutlookSourceMode);
            config.Outlook.UsedAccounts = config.Outlook.UsedAccounts ?? new List<string>();
            config.Outlook.Fields = config.Outlook.Fields ?? new OutlookFieldsConfigSection();
            // Repairs when no detail column other than FullName is visible.
            if (ShouldRepairOutlookFields(config.Outlook.Fields))
            {
                ApplySafeOutlookFieldDefaults(config.Outlook.Fields);
            }
            config.Outlook.AutoRefresh = config.Outlook.AutoRefresh ?? new OutlookAutoRefreshConfigSection();
            config.UI = config.UI ?? new UiConfigSection();
            config.Search = config.Search ?? new SearchConfigSection();
            config.Startup = config.Startup ?? new StartupConfigSection();
            config.History = config.History ?? new HistoryConfigSection();
            config.History.Filters = config.History.Filters ?? new HistoryFiltersConfigSection();
            config.Protocol = config.Protocol ?? new ProtocolConfigSection();
            config.Update = config.Update ?? new UpdateConfigSection();
            Copy2CallUpdateDefaults.EnsureDefaultSources(config.Update);
            config.Directory = config.Directory ?? new DirectoryConfigSection();

            // Nonpositive port, refresh minutes and history count fall back to 5038, 30 and 100.
            if (config.Asterisk.Port <= 0) config.Asterisk.Port = 5038;
            config.Asterisk.Protocol = NormalizeProtocol(config.Asterisk.Protocol);
            config.Asterisk.Context = FirstNonEmpty(config.Asterisk.Context, "from-internal");
            config.Outlook.AutoRefresh.Minutes = config.Outlook.AutoRefresh.Minutes <= 0 ? 30 : config.Outlook.AutoRefresh.Minutes;
            config.History.MaxItems = config.History.MaxItems <= 0 ? 100 : config.History.MaxItems;
            // Always forced true, whatever the file says.
            config.Startup.UseActualShortcutState = true;
            config.Protocol.RegisterCopy2CallProtocol = true;
            config.Directory.LocalPath = FirstNonEmpty(config.Directory.LocalPath, "local.xml");
            config.Directory.SharedType = FirstNonEmpty(config.Directory.SharedType, "OUTLOOK");
            return config;
        }

        /// <summary>
        /// FullName is not counted, so a field set where only FullName is visible still needs
        /// repair; a null set always does.
        /// </summary>
        private static bool ShouldRepairOutlookFields(OutlookFieldsConfigSection fields)
        {
            return fields == null || !HasVisibleOutlookDetailField(fields);
        }

        private static bool HasVisibleOutlookDetailField(OutlookFieldsConfigSection fields)
        {
            return fields.Nickname
                || fields.MobilePhone
                || fields.HomePhone
                || fields.HomePhone2
                || fields.WorkPhone
                || fields.WorkPhone2
                || fields.OtherPhone
                || fields.PrimaryPhone
                || fields.CompanyMainPhone
                || fields.CompanyName
                || fields.Email;
        }

        private static void ApplySafeOutlookFieldDefaults(OutlookFieldsConfigSection fields)
        {
            fields.ApplySafeDefaults();
        }

        /// <summary>
        /// Read and parse errors propagate to the caller, which decides whether the file counts as
        /// malformed.
        /// </summary>
        private static UnifiedCopy2CallConfig ReadConfig(string path)
        {
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            var json = File.ReadAllText(path, Encoding.UTF8);
            return serializer.Deserialize<UnifiedCopy2CallConfig>(json);
        }

        /// <summary>
        /// Returns DateTime.MinValue when the file is absent or its time cannot be read; a cached
        /// config is then reused only if its recorded time is also MinValue.
        /// </summary>
        private static DateTime GetConfigLastWriteUtc()
        {
            try
            {
                return File.Exists(ConfigPath) ? File.GetLastWriteTimeUtc(ConfigPath) : DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Normalizes and stamps the config, optionally copies the current file into BACKUP, writes
        /// to a .tmp file and swaps it in, then records the new write time. config is mutated in
        /// place, so the caller's cached object gets the same stamps.
        /// </summary>
        private static void SaveConfig(UnifiedCopy2CallConfig config, string reason, bool backupExisting)
        {
            Directory.CreateDirectory(RuntimeRoot);
            Directory.CreateDirectory(BackupRoot);
            config = NormalizeConfig(config);
            config.Metadata.AppVersion = AppVersion;
            config.Metadata.UpdatedUtc = DateTime.UtcNow.ToString("o");
            config.Metadata.DryRunPreview = false;
            // Recomputed on every save, so the flag reflects the secret store at write time.
            config.Asterisk.AmiPasswordSaved = AsteriskSecretStore.HasStoredPassword();

            if (backupExisting && File.Exists(ConfigPath))
            {
                // Timestamp has one-second resolution; GetUniqueBackupPath adds a suffix when two
                // saves with the same reason fall in the same second.
                var backup = Path.Combine(BackupRoot, "Copy2Call.settings.json.backup-before-" + reason + "-" + Timestamp() + ".json");
                backup = GetUniqueBackupPath(backup);
                // Copies without overwrite, so an existing target throws rather than replacing an
                // older backup.
                File.Copy(ConfigPath, backup, false);
            }

            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            var json = serializer.Serialize(config);
            var tempPath = ConfigPath + ".tmp";
            // The new content is written in full to a side file first, so the real file is
            // replaced only once it is complete.
            File.WriteAllText(tempPath, json, Encoding.UTF8);

            if (File.Exists(ConfigPath))
            {
                try
                {
                    // Swaps the temp file into place; the null backup name keeps no extra copy.
                    File.Replace(tempPath, ConfigPath, null);
                }
                catch
                {
                    // If the swap throws, overwrite by copy and remove the temp file.
                    File.Copy(tempPath, ConfigPath, true);
                    File.Delete(tempPath);
                }
            }
            else
            {
                // First write: nothing to replace, so a plain move.
                File.Move(tempPath, ConfigPath);
            }

            StartupDiagnostic.Log("unified_config_saved", "reason=" + reason + "; path=" + ConfigPath);
            // Must come last: recording the time of this write keeps EnsureConfigLoaded from
            // treating it as an outside change and reloading.
            cachedConfigLastWriteUtc = GetConfigLastWriteUtc();
        }

        /// <summary>
        /// Copies the unreadable file to a uniquely named backup and returns the path for the
        /// migration log; a failed copy is swallowed and reported as a placeholder instead.
        /// </summary>
        private static string BackupMalformedJson(Exception ex)
        {
            Directory.CreateDirectory(BackupRoot);
            var backup = Path.Combine(BackupRoot, "Copy2Call.settings.json.malformed-" + Timestamp() + ".json");
            backup = GetUniqueBackupPath(backup);
            try { File.Copy(ConfigPath, backup, false); }
            catch { backup = "<backup failed>"; }
            StartupDiagnostic.Log("unified_config_malformed", "type=" + ex.GetType().Name + "; backup=" + backup);
            return backup;
        }

        /// <summary>
        /// Returns path unchanged if free; otherwise tries name-2 through name-999, then falls back
        /// to a GUID suffix. Example: with x.json and x-2.json taken, the result is x-3.json.
        /// </summary>
        private static string GetUniqueBackupPath(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            var directory = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            for (var index = 2; index < 1000; index++)
            {
                var candidate = Path.Combine(directory, name + "-" + index + extension);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return Path.Combine(directory, name + "-" + Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Writes a readable summary to LOGS holding only the action, note, migration sources and
        /// two yes/no flags, no setting values. Every exception is swallowed, so logging can never
        /// break a load or save.
        /// </summary>
        private static void WriteMigrationLog(string action, UnifiedCopy2CallConfig config, string note)
        {
            try
            {
                Directory.CreateDirectory(LogsRoot);
                var logPath = Path.Combine(LogsRoot, "Copy2CallConfigMigration_" + Timestamp() + ".txt");
                var sb = new StringBuilder();
                sb.AppendLine("Copy2Call unified JSON config migration");
                sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.AppendLine("Action: " + action);
                sb.AppendLine("JSON path: " + ConfigPath);
                sb.AppendLine("App version: 3.6.11");
                sb.AppendLine("Note: " + note);
                sb.AppendLine("Active source model: Environment variables are effective only for mapped settings in Environment source mode; Local source mode uses Copy2Call.settings.json; legacy config files and Asterisk.settings.json are ignored in active mode; Registry is not a settings source.");
                sb.AppendLine("Password: DPAPI status only, no plaintext secret logged.");
                sb.AppendLine("Migrated from:");
                foreach (var item in config.Metadata.MigratedFrom)
                {
                    sb.AppendLine("- " + item);
                }
                sb.AppendLine("Settings created/managed:");
                sb.AppendLine("- Asterisk: Host, Port, Protocol, AMI Username, Context, PasswordSaved metadata");
                sb.AppendLine("- Extensions: UseSettingsExtensions, Extension 1-4, EnvironmentExtensionLastSeen");
                sb.AppendLine("- CRM: URL, enable URL, StartOnCall, context menu, ticket URL, disabled phone list");
                sb.AppendLine("- Outlook: UseOutlook, used accounts, field toggles, auto refresh");
                sb.AppendLine("- Search and History preferences");
                sb.AppendLine("- Startup shortcut status metadata and protocol metadata");
                sb.AppendLine("- Update and Directory defaults");
                sb.AppendLine("Conflicts found: value-level conflicts are not logged here to avoid exposing local data; use /config-dry-run for masked conflict diagnostics.");
                sb.AppendLine("Asterisk password saved: " + (config.Asterisk.AmiPasswordSaved ? "yes" : "no"));
                sb.AppendLine("Use Settings Extensions: " + (config.Extensions.UseSettingsExtensions ? "yes" : "no"));
                sb.AppendLine("Startup source of truth: current-user Startup shortcut.");
                File.WriteAllText(logPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// One entry per declared property, with its default as an invariant-culture string and a
        /// null default becoming empty. Null properties give an empty map, leaving the internal
        /// defaults to fill every key; lookups ignore case.
        /// </summary>
        private static Dictionary<string, string> GetDefaultValues(SettingsPropertyCollection properties)
        {
            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (properties == null)
            {
                return data;
            }
            foreach (SettingsProperty property in properties)
            {
                data[property.Name] = property.DefaultValue == null
                    ? string.Empty
                    : Convert.ToString(property.DefaultValue, CultureInfo.InvariantCulture);
            }
            return data;
        }

        /// <summary>
        /// A fixed table, not read from any file; this class uses only its three directory keys.
        /// </summary>
        private static Dictionary<string, string> GetDefaultAppSettings()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "myDirectoryPath", "local.xml" },
                { "sharedDirectoryPath", string.Empty },
                { "sharedDirectoryType", "OUTLOOK" },
                { "ScreenPopPath", string.Empty },
                { "astHost", string.Empty },
                { "astPort", "5038" },
                { "astPeerType", "SIP" },
                { "astUser", "copy2call" },
                { "astExten", string.Empty },
                { "astPeerID", string.Empty },
                { "astExtenContext", "from-internal" }
            };
        }

        private static IEnumerable<string> BooleanSettings()
        {
            return new[]
            {
                "showFullName", "showMobileTelephone", "showHomeTelephone", "showBusinessTelephone",
                "showNickname", "showEmail", "showHomeTelephone2", "showBusinessTelephone2",
                "showCompanyTelephone", "showCompanyName", "showPrimaryTelephone", "showOtherTelephone",
                "cbH_Answered", "cbH_NotAnswered", "cbH_Inbound", "cbH_Outbound", "searchPhones",
                "enableOLRefresh"
            };
        }

        /// <summary>
        /// True when any of these six variables is non-blank; it only decides whether the
        /// environment is listed in MigratedFrom.
        /// </summary>
        private static bool HasRelevantEnvironment()
        {
            return !string.IsNullOrWhiteSpace(ReadEnv("A_C2C_IP"))
                || !string.IsNullOrWhiteSpace(ReadEnv("A_C2C_EXT"))
                || !string.IsNullOrWhiteSpace(ReadEnv("A_C2C_PROTOCOL"))
                || !string.IsNullOrWhiteSpace(ReadEnv("A_C2C_START_CRM"))
                || !string.IsNullOrWhiteSpace(ReadEnv("A_C2C_USE_OL"))
                || !string.IsNullOrWhiteSpace(ReadEnv("A_C2C_ADDR"));
        }

        /// <summary>
        /// Counts non-blank entries only, so a list holding just empty strings counts as zero.
        /// </summary>
        private static int CountUsedOutlookAccounts(UnifiedCopy2CallConfig config)
        {
            if (config == null || config.Outlook == null || config.Outlook.UsedAccounts == null)
            {
                return 0;
            }

            return config.Outlook.UsedAccounts.Count(account => !string.IsNullOrWhiteSpace(account));
        }

        private static bool IsPlausibleEmail(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var text = value.Trim();
            var atIndex = text.IndexOf('@');
            return atIndex > 0 && atIndex < text.Length - 3 && text.IndexOf('@', atIndex + 1) < 0
                && text.IndexOf('.', atIndex + 1) > atIndex + 1;
        }

        /// <summary>
        /// The Contains check is case-sensitive; BuildConfigFromSettingsDictionary later removes
        /// duplicates that differ only in case.
        /// </summary>
        private static void AddSourceIfPresent(List<string> sources, string source, bool present)
        {
            if (present && !sources.Contains(source))
            {
                sources.Add(source);
            }
        }

        private static string ReadEnv(string name)
        {
            return Copy2CallEnvironmentService.ReadEnvVar(name);
        }

        /// <summary>
        /// Maps a yes/no style variable to "True", "False" or empty. y and n match as prefixes, so
        /// Yes gives "True" and No gives "False"; a value such as maybe, or an unset variable,
        /// gives empty, which SetIfPresent ignores.
        /// </summary>
        private static string EnvYnToBoolString(string name)
        {
            var value = ReadEnv(name);
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            if (value.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("1", StringComparison.OrdinalIgnoreCase)) return "True";
            if (value.Trim().StartsWith("n", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("0", StringComparison.OrdinalIgnoreCase)) return "False";
            return string.Empty;
        }

        /// <summary>
        /// Missing keys, null values and a null map all read as empty, and values are trimmed, so
        /// callers never get null.
        /// </summary>
        private static string Get(Dictionary<string, string> values, string key)
        {
            if (values == null || string.IsNullOrWhiteSpace(key)) return string.Empty;
            string value;
            return values.TryGetValue(key, out value) && value != null ? value.Trim() : string.Empty;
        }

        /// <summary>
        /// Stores the trimmed value with null becoming empty; a blank key or null map is ignored.
        /// </summary>
        private static void Set(Dictionary<string, string> values, string key, string value)
        {
            if (values == null || string.IsNullOrWhiteSpace(key)) return;
            values[key] = value == null ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Returns the first non-blank argument trimmed, or empty when there is none.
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
        /// Only PJSIP, in any case, survives; every other value, empty included, becomes SIP.
        /// </summary>
        private static string NormalizeProtocol(string protocol)
        {
            return string.Equals((protocol ?? string.Empty).Trim(), "PJSIP", StringComparison.OrdinalIgnoreCase) ? "PJSIP" : "SIP";
        }

        /// <summary>
        /// Tries bool.TryParse first, then 1/Y/YES and 0/N/NO ignoring case; anything else, blank
        /// included, gives defaultValue. Example: "yes" gives true, "2" gives the default.
        /// </summary>
        private static bool ParseBool(string value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            bool parsed;
            if (bool.TryParse(value, out parsed)) return parsed;
            var text = value.Trim();
            if (text.Equals("1", StringComparison.OrdinalIgnoreCase) || text.Equals("Y", StringComparison.OrdinalIgnoreCase) || text.Equals("YES", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Equals("0", StringComparison.OrdinalIgnoreCase) || text.Equals("N", StringComparison.OrdinalIgnoreCase) || text.Equals("NO", StringComparison.OrdinalIgnoreCase)) return false;
            return defaultValue;
        }

        /// <summary>
        /// Parsed in invariant culture; zero, negative or unparsable values give defaultValue, so
        /// "0" and "-5" both yield the fallback.
        /// </summary>
        private static int ParseInt(string value, int defaultValue)
        {
            int parsed;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0 ? parsed : defaultValue;
        }

        private static string BoolString(bool value)
        {
            return value ? "True" : "False";
        }

        /// <summary>
        /// Splits on ';', ',', CR and LF, trims, drops empties and removes duplicates that differ
        /// only in case, keeping the first. Example: "100, 200;100" gives ["100", "200"].
        /// </summary>
        private static List<string> SplitList(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return new List<string>();
            return value.Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Tries XML first and collects every element named string at any depth, trimmed and
        /// deduplicated ignoring case; only when parsing throws does it fall back to SplitList.
        /// Example: "a@x;b@y" is not XML, so it yields ["a@x", "b@y"]; well-formed XML without
        /// string elements yields an empty list with no fallback.
        /// </summary>
        private static List<string> ParseStringCollection(string serialized)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(serialized))
            {
                return result;
            }

            try
            {
                var document = XDocument.Parse(serialized);
                var items = document.Descendants().Where(element => element.Name.LocalName == "string");
                foreach (var item in items)
                {
                    var value = item.Value == null ? string.Empty : item.Value.Trim();
                    if (!string.IsNullOrWhiteSpace(value) && !result.Contains(value, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Add(value);
                    }
                }
                return result;
            }
            catch
            {
            }

            foreach (var value in SplitList(serialized))
            {
                if (!result.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(value);
                }
            }
            return result;
        }

        /// <summary>
        /// Trims, drops blanks and duplicates that differ only in case, then builds an
        /// ArrayOfString element with xsd and xsi namespace declarations and one string child per
        /// value.
        /// </summary>
        private static string SerializeStringCollection(IEnumerable<string> values)
        {
            var list = (values ?? new List<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var xsd = (XNamespace)"http://www.w3.org/2001/XMLSchema";
            var xsi = (XNamespace)"http://www.w3.org/2001/XMLSchema-instance";
            var root = new XElement(
                "ArrayOfString",
                new XAttribute(XNamespace.Xmlns + "xsd", xsd),
                new XAttribute(XNamespace.Xmlns + "xsi", xsi));
            foreach (var value in list)
            {
                root.Add(new XElement("string", value));
            }

            // The declaration is prepended on its own line because XDocument.ToString leaves it
            // out.
            var document = new XDocument(new XDeclaration("1.0", "utf-16", null), root);
            return document.Declaration + Environment.NewLine + document.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Out-of-range indexes and null entries give empty.
        /// </summary>
        private static string GetListValue(List<string> values, int index)
        {
            return values != null && index >= 0 && index < values.Count && values[index] != null ? values[index] : string.Empty;
        }

        /// <summary>
        /// Local time to the second, used in backup and log file names.
        /// </summary>
        private static string Timestamp()
        {
            return DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Thread-local filter for SaveSerializedSettings. The constructor activates the scope at
        /// once and remembers the one it replaced; Dispose restores that one.
        /// </summary>
        private sealed class SettingsSaveScope : IDisposable
        {
            private readonly SettingsSaveScope previousScope;
            private bool disposed;

            public SettingsSaveScope(IEnumerable<string> allowedSettingNames, string reason)
            {
                previousScope = activeSettingsSaveScope;
                // A null name list gives an empty set, which allows nothing; matching ignores
                // case.
                AllowedSettingNames = new HashSet<string>(allowedSettingNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                // Blank reasons become "unknown"; the reason appears in the save label, the backup
                // file name and the scoped-save log.
                Reason = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason.Trim();
                activeSettingsSaveScope = this;
            }

            public HashSet<string> AllowedSettingNames { get; private set; }
            public string Reason { get; private set; }
            public bool Allows(string settingName)
            {
                // Blank names are never allowed, even if the set holds a blank entry.
                return !string.IsNullOrWhiteSpace(settingName) && AllowedSettingNames.Contains(settingName);
            }
            public void Dispose()
            {
                // Repeated Dispose calls do nothing, so a second call cannot replace a scope
                // opened after the first.
                if (disposed) return;
                activeSettingsSaveScope = previousScope;
                disposed = true;
            }
        }
    }
}
