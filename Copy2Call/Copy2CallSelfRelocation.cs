/*
 * Makes the program run from a fixed runtime location. When started from any other path, it copies
 * itself and a few sibling files into Copy2CallUpdateDefaults.RuntimeRoot, starts that copy with
 * the same arguments, and returns true so the caller can exit. The copy is made only when the
 * runtime file is missing, its version can't be read, or the running file's version is higher.
 * Each step is logged through Copy2CallSelfUpdateLog, and any exception becomes a logged false, so
 * startup goes on from the current path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Copy2Call
{
    internal static class Copy2CallSelfRelocation
    {
        /// <summary>
        /// Returns true only after the runtime copy has been started; false means keep running
        /// here, whether relocation is switched off, already in place, or failed.
        /// </summary>
        public static bool TryRelocateToAppData(string[] args)
        {
            // Declared before the try so the catch can log it; it stays empty if reading the
            // process module throws.
            string currentPath = string.Empty;
            try
            {
                if (IsDisabledForTest())
                {
                    Copy2CallSelfUpdateLog.Write("self_relocation", "needed=False; reason=test-disable-env");
                    return false;
                }

                currentPath = Process.GetCurrentProcess().MainModule.FileName;
                string canonicalPath = Copy2CallUpdateDefaults.RuntimeExePath;
                Copy2CallSelfUpdateLog.Write("startup_path", "current=" + currentPath + "; appDataRuntime=" + canonicalPath);

                // A process started by StartCanonicalRuntime passes this check if it calls here
                // again, so relaunching stops after one hop.
                if (IsCanonicalRuntimePath(currentPath, canonicalPath))
                {
                    Copy2CallSelfUpdateLog.Write("self_relocation", "needed=False");
                    return false;
                }

                Directory.CreateDirectory(Copy2CallUpdateDefaults.RuntimeRoot);
                Version currentVersion = ReadFileVersion(currentPath);
                Version appDataVersion = File.Exists(canonicalPath) ? ReadFileVersion(canonicalPath) : null;
                bool copyExternal = !File.Exists(canonicalPath) || appDataVersion == null || (currentVersion != null && currentVersion.CompareTo(appDataVersion) > 0);

                Copy2CallSelfUpdateLog.Write("self_relocation", "needed=True; externalVersion=" + VersionText(currentVersion) + "; appDataVersion=" + VersionText(appDataVersion) + "; copyExternal=" + copyExternal.ToString());

                if (copyExternal)
                {
                    CopyRuntimePayloadFromExternalFolder(currentPath, canonicalPath);
                }

                // Started even when nothing was copied, so an older external file hands over to
                // the newer runtime copy.
                StartCanonicalRuntime(canonicalPath, args);
                return true;
            }
            catch (Exception ex)
            {
                Copy2CallSelfUpdateLog.Write("self_relocation_failed", "current=" + currentPath + "; type=" + ex.GetType().Name + "; message=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts 1, Y or TRUE in any case; an unset or other value leaves relocation on.
        /// </summary>
        private static bool IsDisabledForTest()
        {
            string value = Environment.GetEnvironmentVariable("COPY2CALL_DISABLE_SELF_RELOCATION_FOR_TEST");
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares normalized full paths case-insensitively, so relative segments or differing
        /// case don't force a relocation; if normalizing throws, the raw strings are compared
        /// instead.
        /// </summary>
        private static bool IsCanonicalRuntimePath(string currentPath, string canonicalPath)
        {
            try
            {
                return string.Equals(Path.GetFullPath(currentPath), Path.GetFullPath(canonicalPath), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(currentPath, canonicalPath, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The executable goes first, then each listed sibling that exists beside it; a failing
        /// copy throws out to TryRelocateToAppData, which skips the later files and the start.
        /// </summary>
        private static void CopyRuntimePayloadFromExternalFolder(string currentPath, string canonicalPath)
        {
            CopyFileAtomic(currentPath, canonicalPath);
            CopySiblingIfPresent(currentPath, "AsterNET.dll");
            CopySiblingIfPresent(currentPath, "Gma.System.MouseKeyHook.dll");
            CopySiblingIfPresent(currentPath, "version");
            CopySiblingIfPresent(currentPath, "Copy2Call-setup-auto.exe");
        }

        private static void CopySiblingIfPresent(string currentPath, string fileName)
        {
            string source = Path.Combine(Path.GetDirectoryName(currentPath) ?? string.Empty, fileName);
            if (!File.Exists(source)) return;
            string destination = Path.Combine(Copy2CallUpdateDefaults.RuntimeRoot, fileName);
            CopyFileAtomic(source, destination);
        }

        /// <summary>
        /// Copies to destination + ".tmp" first, so a failed copy leaves the old destination in
        /// place; the delete is needed because File.Move throws when the target exists.
        /// </summary>
        private static void CopyFileAtomic(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string tempPath = destination + ".tmp";
            File.Copy(source, tempPath, true);
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(tempPath, destination);
            Copy2CallSelfUpdateLog.Write("self_relocation_copy", "source=" + source + "; destination=" + destination);
        }

        private static void StartCanonicalRuntime(string canonicalPath, string[] args)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = canonicalPath,
                WorkingDirectory = Copy2CallUpdateDefaults.RuntimeRoot,
                UseShellExecute = true,
                Arguments = BuildArgumentString(args),
                WindowStyle = ProcessWindowStyle.Hidden
            });
            Copy2CallSelfUpdateLog.Write("self_relocation_start_appdata", "path=" + canonicalPath + "; argsCount=" + (args == null ? 0 : args.Length).ToString());
        }

        private static string BuildArgumentString(string[] args)
        {
            if (args == null || args.Length == 0) return string.Empty;
            string[] quoted = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                quoted[i] = QuoteArgument(args[i]);
            }
            return string.Join(" ", quoted);
        }

        /// <summary>
        /// Example: C:\dir\ becomes "C:\dir\\" and say "hi" becomes "say \"hi\""; every argument is
        /// quoted, even without spaces, and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null) return "\"\"";
            // Backslashes before a quote or at the end are doubled, so they stay literal inside
            // the quotes.
            return "\"" + System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        private static Version ReadFileVersion(string path)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                Version version;
                return Version.TryParse(NormalizeVersion(info.FileVersion), out version) ? version : null;
            }
            catch
            {
                return null;
            }
        }

        private static string NormalizeVersion(string versionText)
        {
            if (string.IsNullOrWhiteSpace(versionText)) return "0.0.0.0";
            string[] parts = versionText.Split('.');
            while (parts.Length < 4)
            {
                versionText += ".0";
                parts = versionText.Split('.');
            }
            return string.Join(".", parts, 0, 4);
        }

        private static string VersionText(Version version)
        {
            return version == null ? "<missing>" : version.ToString();
        }
    }
}
