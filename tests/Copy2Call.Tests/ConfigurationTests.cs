/*
 * The configuration layer, run in this process against the program's own code: /config-migrate,
 * /config-dry-run, the settings provider, the environment-versus-local rules of the Asterisk
 * settings and the protected password store. All of them share the runtime folder under the test
 * HOME, the process environment and Properties.Settings.Default, so they run one after another in
 * one collection, each starting from an empty runtime folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Copy2Call.Properties;
using Xunit;

namespace Copy2Call.Tests
{
    /// <summary>
    /// xUnit runs every test class that names this same collection one at a time, never in
    /// parallel, so any further class touching the runtime folder, these variables or
    /// Settings.Default must carry this exact name to join the order.
    /// </summary>
    [Collection("Copy2Call runtime folder")]
    public class ConfigurationTests
    {
        /// <summary>
        /// The three variables the Asterisk settings read for host, protocol and extensions;
        /// StartClean removes each one, so a value set by one test never reaches the next.
        /// </summary>
        private static readonly string[] EnvironmentNames = { "A_C2C_IP", "A_C2C_PROTOCOL", "A_C2C_EXT" };

        /// <summary>
        /// The getter reads UnifiedConfigService.RuntimeRoot on every access instead of keeping a
        /// copy, so each use sees the current value.
        /// </summary>
        private static string Root
        {
            get { return UnifiedConfigService.RuntimeRoot; }
        }

        /// <summary>Stops the program, empties the runtime folder (only ever under the temporary test HOME) and every cache over it.</summary>
        private static void StartClean()
        {
            // A program left running by an earlier test would read and write the same folder.
            RunningApp.Stop();
            // The assertion runs before the recursive delete, so a Root outside the system temp
            // path throws here and nothing is deleted.
            Assert.StartsWith(Path.GetTempPath(), Root);
            // The delete is recursive, so the settings JSON, logs, secret file and any leftover
            // directory such as the one made at path + ".tmp" all go; the Exists check keeps a
            // first run from throwing DirectoryNotFoundException.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            // Setting a variable to null removes it from this process's environment.
            foreach (string name in EnvironmentNames) Environment.SetEnvironmentVariable(name, null);
            // The cache is reset and Settings.Default reloaded only after the folder and variables
            // are gone, so both start from the empty state.
            UnifiedConfigService.ResetCacheForTests();
            Settings.Default.Reload();
        }

        /// <summary>
        /// Returns the full text of each log file whose name matches the wildcard, in the order
        /// Directory.GetFiles gives; an empty array when none match.
        /// </summary>
        private static string[] LogTexts(string pattern)
        {
            return Directory.GetFiles(UnifiedConfigService.LogsRoot, pattern).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void ConfigMigrateCreatesJsonAndLogThenValidatesTheExistingFile()
        {
            StartClean();

            // On an empty folder the first run must report json-created, create
            // Copy2Call.settings.json and write a migration log that names initial-migration.
            UnifiedConfigMigrationResult first = UnifiedConfigService.RunMigrationCommand(Settings.Default.Properties);

            Assert.True(first.Success);
            Assert.Equal("json-created", first.Action);
            Assert.True(File.Exists(Path.Combine(Root, "Copy2Call.settings.json")));
            Assert.Contains(LogTexts("Copy2CallConfigMigration_*.txt"), text => text.Contains("Action: initial-migration"));
            string json = File.ReadAllText(UnifiedConfigService.ConfigPath);
            // The checks are compact substrings, so they expect no space after each colon; the
            // values are the defaults Settings.Default holds after StartClean.
            Assert.Contains("\"AmiUsername\":\"copy2call\"", json);
            Assert.Contains("\"Context\":\"from-internal\"", json);

            // With the file now present, the second run must not recreate it: JsonExistedBefore is
            // true and the action becomes json-existing-validated.
            UnifiedConfigMigrationResult second = UnifiedConfigService.RunMigrationCommand(Settings.Default.Properties);

            Assert.True(second.Success);
            Assert.True(second.JsonExistedBefore);
            Assert.Equal("json-existing-validated", second.Action);
            Assert.Contains(LogTexts("Copy2CallConfigMigration_*.txt"), text => text.Contains("Action: json-existing-validated"));
        }

        [Fact]
        public void SettingsAreSavedToAndReloadedFromTheJsonFile()
        {
            StartClean();
            // After StartClean the context is the default from-internal, the same value the
            // migration test finds in the JSON.
            Assert.Equal("from-internal", Settings.Default.asteriskContext);

            Settings.Default.asteriskContext = "ctx-saved";
            Settings.Default.usedAccounts = new System.Collections.Specialized.StringCollection { "Mailbox A" };
            // Save must reach the JSON file: ReloadCurrentConfig then shows the new context and
            // the single used account.
            Settings.Default.Save();

            UnifiedCopy2CallConfig config = UnifiedConfigService.ReloadCurrentConfig(Settings.Default.Properties);
            Assert.Equal("ctx-saved", config.Asterisk.Context);
            Assert.Equal(new[] { "Mailbox A" }, config.Outlook.UsedAccounts);

            // The UI and Directory sections have no setting of their own; a save keeps what the file holds.
            string path = UnifiedConfigService.ConfigPath;
            // This hand edit depends on the compact text the save wrote; if either search text is
            // missing, Replace changes nothing and the asserts below fail.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"ActiveTab\":\"\"", "\"ActiveTab\":\"tabHistory\"").Replace("\"LocalPath\":\"local.xml\"", "\"LocalPath\":\"my-directory.xml\""));
            Settings.Default.searchPhones = true;
            // This save changes only searchPhones; the asserts check it lands in Search while the
            // hand-edited UI and Directory values survive.
            Settings.Default.Save();
            config = UnifiedConfigService.ReloadCurrentConfig(Settings.Default.Properties);
            Assert.True(config.Search.SearchPhones);
            Assert.Equal("tabHistory", config.UI.ActiveTab);
            Assert.Equal("my-directory.xml", config.Directory.LocalPath);

            // The write goes through the Asterisk settings store, not Settings.Default; after
            // Reload the context must show the file's value and usedAccounts must still hold the
            // one entry saved earlier.
            AsteriskSettingsFile file = AsteriskSettingsFileStore.LoadOrCreate();
            file.Context = "ctx-from-file";
            AsteriskSettingsFileStore.Save(file, "test");
            Settings.Default.Reload();
            Assert.Equal("ctx-from-file", Settings.Default.asteriskContext);
            Assert.Equal("Mailbox A", Settings.Default.usedAccounts.Cast<string>().Single());

            // An older-schema file is still read when its repair save cannot write the side file.
            File.WriteAllText(path, File.ReadAllText(path).Replace("{\"SchemaVersion\":4,", "{\"SchemaVersion\":3,"));
            // A directory named like the side file is left in place; the reload must still return
            // the stored values, and the file must still say SchemaVersion 3, so it was not
            // rewritten.
            Directory.CreateDirectory(path + ".tmp");
            config = UnifiedConfigService.ReloadCurrentConfig(Settings.Default.Properties);
            Assert.Equal("ctx-from-file", config.Asterisk.Context);
            Assert.Contains("\"SchemaVersion\":3,", File.ReadAllText(path));
        }

        [Fact]
        public void ConfigDryRunWritesReportAndPreviewWithoutTouchingTheJson()
        {
            StartClean();

            // ErrorMessage becomes the assertion message, so a failed dry run shows its own
            // reason.
            UnifiedConfigDryRunResult result = UnifiedConfigDryRunCollector.Run();

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Contains("Real target config not written", File.ReadAllText(result.ReportPath));
            Assert.Contains("\"DryRunPreview\":true", File.ReadAllText(result.PreviewJsonPath));
            // The report and the preview marked DryRunPreview are written, yet ConfigPath must
            // still not exist.
            Assert.False(File.Exists(UnifiedConfigService.ConfigPath));
        }

        [Fact]
        public void HostAndProtocolComeFromTheEnvironmentUnlessTheirModeIsLocal()
        {
            StartClean();
            // The finally block clears the variables set here even when an assertion fails.
            try
            {
                AsteriskSettingsFile file = AsteriskSettingsFileStore.LoadOrCreate();
                file.Host = "pbx-local";
                file.Protocol = "SIP";
                AsteriskSettingsFileStore.Save(file, "test");

                // With no environment variables set, the host comes from the saved file.
                Assert.Equal("pbx-local", AsteriskSettingsService.ResolveAsteriskHost().Value);
                Environment.SetEnvironmentVariable("A_C2C_IP", "127.0.0.1");
                Environment.SetEnvironmentVariable("A_C2C_PROTOCOL", "pjsip");
                EnvBackedValueSnapshot host = AsteriskSettingsService.ResolveAsteriskHost();
                Assert.Equal("127.0.0.1", host.Value);
                Assert.False(host.Editable);
                Assert.Equal("PJSIP", AsteriskSettingsService.ResolveAsteriskProtocol().Value);

                file = AsteriskSettingsFileStore.LoadOrCreate();
                // Local modes turn precedence back to the file while the variables are still set,
                // and the host's SourceLabel names the local JSON override.
                file.HostSourceMode = "Local";
                file.ProtocolSourceMode = "Local";
                AsteriskSettingsFileStore.Save(file, "test");

                host = AsteriskSettingsService.ResolveAsteriskHost();
                Assert.Equal("pbx-local", host.Value);
                Assert.Equal("Source: Local JSON override", host.SourceLabel);
                Assert.Equal("SIP", AsteriskSettingsService.ResolveAsteriskProtocol().Value);
            }
            finally
            {
                StartClean();
            }
        }

        [Fact]
        public void ExtensionsComeFromTheEnvironmentUnlessSettingsExtensionsAreOn()
        {
            StartClean();
            try
            {
                // With neither a variable nor a file there are no extensions.
                Assert.Empty(AsteriskSettingsService.GetActiveExtensionValues());
                // The padded " 201 " must come back trimmed as "201".
                Environment.SetEnvironmentVariable("A_C2C_EXT", " 201 ");
                Assert.Equal(new[] { "201" }, AsteriskSettingsService.GetActiveExtensionValues());

                AsteriskSettingsFile file = AsteriskSettingsFileStore.LoadOrCreate();
                file.UseSettingsExtensions = true;
                // The blank entry is dropped and "102 " trimmed, and with UseSettingsExtensions on
                // these two win over A_C2C_EXT, which still holds 201.
                file.SetExtensionValues(new System.Collections.Generic.List<string> { "101", " ", "102 " });
                AsteriskSettingsFileStore.Save(file, "test");

                Assert.Equal(new[] { "101", "102" }, AsteriskSettingsService.GetActiveExtensionValues());
                Assert.True(AsteriskSettingsService.ActiveExtensionsUseLocalJson());
            }
            finally
            {
                StartClean();
            }
        }

        [Fact]
        public void RuntimeSettingsReachTheOneWritableAppSettingsCollection()
        {
            StartClean();
            // The shim is installed before the runtime settings are read; the asserts expect host
            // and extension to appear in ConfigurationManager.AppSettings as astHost and
            // astPeerID.
            MonoAppSettingsShim.Install();
            try
            {
                Environment.SetEnvironmentVariable("A_C2C_IP", "127.0.0.1");
                Environment.SetEnvironmentVariable("A_C2C_EXT", "201");

                AsteriskRuntimeSettings settings = AsteriskSettingsService.GetRuntimeSettings();

                Assert.Equal("127.0.0.1", settings.Host);
                // No port is configured, so 5038 is expected; with only environment values the
                // summary is "environment", and no password exists yet.
                Assert.Equal(5038, settings.Port);
                Assert.Equal("environment", settings.SourceSummary);
                Assert.False(settings.HasPassword);
                // Two reads of AppSettings must give the same instance, so a value written through
                // one is seen through the other.
                Assert.Same(ConfigurationManager.AppSettings, ConfigurationManager.AppSettings);
                Assert.Equal("127.0.0.1", ConfigurationManager.AppSettings["astHost"]);
                Assert.Equal("201", ConfigurationManager.AppSettings["astPeerID"]);
            }
            finally
            {
                StartClean();
            }
        }

        [Fact]
        public void SavedPasswordIsStoredProtectedAndReadsBack()
        {
            StartClean();
            Assert.False(AsteriskSecretStore.HasStoredPassword());

            AsteriskSecretStore.SavePassword("s3cret-ami");

            Assert.True(AsteriskSecretStore.HasStoredPassword());
            // The secret file must not hold the password as plain text, yet TryReadPassword
            // returns it unchanged.
            Assert.DoesNotContain("s3cret-ami", File.ReadAllText(AsteriskSecretStore.SecretPath));
            string password;
            Assert.True(AsteriskSecretStore.TryReadPassword(out password));
            Assert.Equal("s3cret-ami", password);
            Assert.True(AsteriskSettingsService.GetSettingsSnapshot().HasStoredPassword);
            // The migration command must also report the stored password as saved.
            Assert.True(UnifiedConfigService.RunMigrationCommand(Settings.Default.Properties).PasswordSaved);

            // Three arbitrary bytes are not a readable stored password, so the call must return
            // the fallback instead of throwing.
            File.WriteAllBytes(AsteriskSecretStore.SecretPath, new byte[] { 1, 2, 3 });
            Assert.Equal("fallback", AsteriskSecretStore.GetPasswordOrFallback("fallback"));
        }

        [Fact]
        public void RestoreDefaultUsesOnlyTheConfiguredStandardPassword()
        {
            StartClean();

            // With the exe config as the test run has it, seeding stores nothing and Restore
            // returns false.
            AsteriskSecretStore.EnsureStandardPasswordSeeded();
            Assert.False(AsteriskSecretStore.HasStoredPassword());
            Assert.False(AsteriskSecretStore.RestoreStandardPassword());

            // This edits the test process's own exe config; its text is kept first so the finally
            // block can write it back.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string original = File.ReadAllText(config.FilePath);
            // The astPass key must exist in appSettings: for a missing key the indexer gives null
            // and setting Value throws NullReferenceException.
            config.AppSettings.Settings["astPass"].Value = "standard-from-config";
            config.Save();
            try
            {
                // Seeding after the change stores the configured value, so it reads back even with
                // an empty fallback.
                AsteriskSecretStore.EnsureStandardPasswordSeeded();
                Assert.Equal("standard-from-config", AsteriskSecretStore.GetPasswordOrFallback(string.Empty));
                // After another password overwrites it, Restore must return true and bring back
                // the configured standard value.
                AsteriskSecretStore.SavePassword("changed");
                Assert.True(AsteriskSecretStore.RestoreStandardPassword());
                Assert.Equal("standard-from-config", AsteriskSecretStore.GetPasswordOrFallback(string.Empty));
            }
            finally
            {
                // Writing back the saved text leaves the exe config unchanged for later tests; the
                // next StartClean removes the stored secret.
                File.WriteAllText(config.FilePath, original);
            }
        }
    }
}
