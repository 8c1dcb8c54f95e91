/*
 * The per-user uninstaller, run through its own Main on a per-user install made by hand.
 */
using System.IO;
using Xunit;

namespace Copy2Call.Tests
{
    /// <summary>
    /// These tests sit outside the shared runtime folder collection, because each run builds its
    /// own install under a fresh home from ProcessRun.NewHome.
    /// </summary>
    public class UninstallerTests
    {
        /// <summary>
        /// Both keys are written to the Mono registry under the test home, so the uninstaller
        /// started with that home finds them as current-user keys.
        /// </summary>
        private const string ProtocolKey = @"Software\Classes\copy2call";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Copy2Call.PerUser_is1";

        [Fact]
        public void SilentUninstallRemovesProgramFilesAndKeysAndKeepsUserData()
        {
            string home = ProcessRun.NewHome();
            string root = Path.Combine(home, ".config", "COPY2CALL");
            // Mirrors a per-user install: the program files sit at the root, and the DATA, LOGS
            // and BACKUP folders sit beside them.
            foreach (string folder in new[] { "DATA", "LOGS", "BACKUP" })
                Directory.CreateDirectory(Path.Combine(root, folder));
            string[] programFiles = { "copy2call.exe", "AsterNET.dll", "Gma.System.MouseKeyHook.dll", "version" };
            foreach (string file in programFiles)
                File.WriteAllText(Path.Combine(root, file), "x");
            // A user file in DATA, which must survive the uninstall with its content unchanged.
            File.WriteAllText(Path.Combine(root, "DATA", "history2.csv"), "kept");
            ProcessRun.WriteMonoRegistryValue(home, ProtocolKey, "", "URL:copy2call Protocol");
            ProcessRun.WriteMonoRegistryValue(home, UninstallKey, "DisplayName", "Copy2Call");

            // /SILENT runs the uninstaller without questions, so the exit code, the files and the
            // keys are all there is to check.
            ProcessRun run = ProcessRun.Run(ProcessRun.BuiltFile("Copy2CallPerUserUninstaller.exe"), "/SILENT", home);

            Assert.Equal(0, run.ExitCode);
            foreach (string file in programFiles)
                Assert.False(File.Exists(Path.Combine(root, file)), file + " should be removed");
            Assert.False(ProcessRun.MonoRegistryKeyExists(home, ProtocolKey));
            Assert.False(ProcessRun.MonoRegistryKeyExists(home, UninstallKey));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(root, "DATA", "history2.csv")));
            Assert.True(Directory.Exists(Path.Combine(root, "BACKUP")));
            // The uninstall log is written into LOGS, which is kept along with the rest of the
            // user data.
            string log = File.ReadAllText(Path.Combine(root, "LOGS", "Copy2CallUninstall.log"));
            Assert.Contains("per-user uninstall completed", log);
        }
    }
}
