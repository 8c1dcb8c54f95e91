/*
 * Updates: the automatic check at start and the manual check of the settings dialog read a folder
 * source of the config's Update section (its "version" file and setup program), and UPDATE PATH
 * edits the sources kept in Copy2Call.settings.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Copy2Call.Tests
{
    /// <summary>
    /// Shares the runtime folder collection, so it never runs alongside the other tests of the
    /// running program.
    /// </summary>
    [Collection("Copy2Call runtime folder")]
    public class UpdateTests
    {
        /// <summary>
        /// strVersion is a constant, so GetRawConstantValue reads it from metadata. Parsed as a
        /// Version, it is the number that the sources' version files are compared with.
        /// </summary>
        private static readonly Version Running = new Version((string)typeof(Copy2Call).GetField("strVersion", BindingFlags.Static | BindingFlags.NonPublic).GetRawConstantValue());
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder under the
        /// temp path and never sees another test's version file or marker.
        /// </summary>
        private readonly string source = Path.Combine(Path.GetTempPath(), "c2c-update-" + Guid.NewGuid().ToString("N"));

        private string Marker
        {
            get { return Path.Combine(source, "setup-ran"); }
        }

        /// <summary>A source folder holding the version file and a setup program that leaves a marker.</summary>
        private void MakeSource(Version version)
        {
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "version"), version + "\n");
            string setup = Path.Combine(source, "Copy2Call-setup-auto.exe");
            // The setup program is a shell script with an .exe name. When it runs, it writes "ran"
            // into the marker file, which is how the tests learn that the program started it.
            File.WriteAllText(setup, "#!/bin/sh\necho ran > '" + Marker + "'\n");
            // chmod +x makes the script executable, and WaitForExit holds until that is done
            // before any check can start it.
            Process.Start("chmod", "+x " + setup).WaitForExit();
        }

        /// <summary>Starts the program with the folder as its one update source, after the start's automatic check has run.</summary>
        private void StartWithSource()
        {
            // The source is added in the start hook, so it is already in the config when the
            // program runs its automatic check at start.
            RunningApp.Start(() =>
            {
                UpdateConfigSection update = UnifiedConfigService.LoadUpdateSettings();
                update.Sources.Add(new UpdateSourceConfig { Id = "test-folder", Type = "Path", Path = source, Enabled = true, Order = 1 });
                UnifiedConfigService.SaveUpdateSettings(update, "test-setup");
            });
            // A set LastAutoCheckUtc shows that the start's check has finished, so it cannot
            // overlap the manual check a test makes next.
            RunningApp.WaitFor(() => UnifiedConfigService.LoadUpdateSettings().LastAutoCheckUtc != null, "the automatic update check");
        }

        private static void Click(Form form, string button)
        {
            // The click is posted, because the buttons open boxes or dialogs that would block a
            // synchronous Invoke.
            form.BeginInvoke(new Action(() => RunningApp.Field<Button>(form, button).PerformClick()));
        }

        private static void Close(FrmSettings dialog)
        {
            Click(dialog, "btnCancel");
            RunningApp.WaitFor(() => dialog.IsDisposed, "the settings dialog to close");
        }

        /// <summary>Clicks FULL UPDATE, which closes the settings dialog and starts the check, and answers the program's box.</summary>
        private static string ManualCheck()
        {
            FrmSettings dialog = RunningApp.OpenSettings();
            Click(dialog, "btnFullUpdate");
            // Yes accepts the offer when a newer version is found. For the other outcomes, only
            // the box text matters.
            string text = RunningApp.AnswerMessageBox(DialogResult.Yes);
            RunningApp.WaitFor(() => dialog.IsDisposed, "the settings dialog to close");
            return text;
        }

        [Fact]
        public void ManualCheckOffersANewerVersionAndStartsItsSetupProgram()
        {
            // The source starts at the running version, so the automatic check at start finds
            // nothing to install. Only after that is the version raised.
            MakeSource(Running);
            StartWithSource();
            // One build above the running version, for example 2.3.4 becomes 2.3.5, which the
            // manual check has to offer.
            Version newer = new Version(Running.Major, Running.Minor, Running.Build + 1);
            // Written without a trailing newline, unlike MakeSource, so the version file is read
            // in both forms.
            File.WriteAllText(Path.Combine(source, "version"), newer.ToString());

            Assert.Contains("Copy2Call " + newer + " is available", ManualCheck());

            RunningApp.WaitFor(() => File.Exists(Marker), "the setup program to run");
        }

        [Theory]
        [InlineData(true, "Copy2Call is up to date")]
        [InlineData(false, "No update source could be read")]
        public void ManualCheckReportsUpToDateOrAnUnreadableSource(bool readable, string expected)
        {
            // When readable is false, the folder is never made, and the one source points at a
            // path that does not exist.
            if (readable) MakeSource(Running);
            StartWithSource();

            Assert.Contains(expected, ManualCheck());
            // Neither outcome may start the setup program.
            Assert.False(File.Exists(Marker));
        }

        [Fact]
        public void AutomaticCheckRunsOnceAtStartAndRecordsItsTimeInTheJson()
        {
            MakeSource(Running);
            // Taken before the start. The range below allows one second of slack for the time
            // stored in the config.
            DateTime before = DateTime.UtcNow;
            StartWithSource();

            string json = File.ReadAllText(UnifiedConfigService.ConfigPath);
            // ToString(3) keeps the major, minor and build parts, the form the JSON records.
            Assert.Contains("\"LastAutoCheckVersion\":\"" + Running.ToString(3) + "\"", json);
            Assert.InRange(DateTime.Parse(UnifiedConfigService.LoadUpdateSettings().LastAutoCheckUtc).ToUniversalTime(), before.AddSeconds(-1), DateTime.UtcNow);
            // Calling the Shown handler again acts as a second showing of the window. The log must
            // record a skip for it, and exactly one automatic check start overall.
            RunningApp.Call("Copy2Call_Shown", null, EventArgs.Empty);
            string[] log = File.ReadAllLines(Copy2CallSelfUpdateLog.LogPath);
            Assert.Contains(log, l => l.Contains("automatic_update_check_skip") && l.Contains("trigger=ui_shown"));
            Assert.Single(log, l => l.Contains("update_check_start") && l.Contains("mode=automatic"));
        }

        [Fact]
        public void UpdatePathKeepsAnEditedSourceInTheJsonOnOkAndNotOnCancel()
        {
            StartWithSource();
            FrmSettings settings = RunningApp.OpenSettings();
            try
            {
                // OK writes the new path into the JSON, while the password goes only to the
                // credential store.
                EditFirstSource(settings, source + "-ok", "ok-password", "btnOk");
                string json = File.ReadAllText(UnifiedConfigService.ConfigPath);
                Assert.Contains("\"Path\":\"" + source + "-ok\"", json);
                Assert.DoesNotContain("ok-password", json);
                Assert.Equal("ok-password", StoredPassword());

                // A later Cancel leaves the JSON exactly as OK wrote it, and leaves the password
                // stored by OK in place.
                EditFirstSource(settings, source + "-cancel", "cancel-password", "btnCancel");
                Assert.Equal(json, File.ReadAllText(UnifiedConfigService.ConfigPath));
                Assert.Equal("ok-password", StoredPassword());
            }
            finally
            {
                // The dialog is closed even when an assert fails, so the next test finds no
                // settings dialog open.
                Close(settings);
            }
        }

        private static string StoredPassword()
        {
            string password;
            // Single also proves that the config still holds only one source. Its CredentialKey is
            // the key the password is stored under.
            Copy2CallUpdateCredentialStore.TryReadPassword(UnifiedConfigService.LoadUpdateSettings().Sources.Single().CredentialKey, out password);
            return password;
        }

        /// <summary>Opens UPDATE PATH, types a path and password into the first source and closes it with the given button.</summary>
        private static void EditFirstSource(FrmSettings settings, string path, string password, string button)
        {
            Click(settings, "btnUpdatePath");
            Form paths = null;
            // The paths dialog opens from a posted click, so it is polled until it exists and is
            // visible. The assignment inside the lambda hands the form out.
            RunningApp.WaitFor(() => (paths = Application.OpenForms.OfType<UpdatePathsForm>().FirstOrDefault()) != null && paths.Visible, "the update paths dialog");
            paths.Invoke(new Action(() =>
            {
                DataGridView grid = RunningApp.Field<DataGridView>(paths, "gridSources");
                // Row 0 is the single source that StartWithSource added.
                grid.Rows[0].Cells["colPath"].Value = path;
                grid.Rows[0].Cells["colPassword"].Value = password;
            }));
            Click(paths, button);
            RunningApp.WaitFor(() => paths.IsDisposed, "the update paths dialog to close");
        }
    }
}
