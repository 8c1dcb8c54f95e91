/*
 * Keeps two pieces of desktop plumbing: a startup diagnostic log under the roaming
 * application-data folder, and the per-user Startup-folder shortcut that launches the app at
 * sign-in. The log opens lazily on the first call that needs it. Old files are pruned first,
 * writes are serialized through one lock, a timer flushes every five seconds, and process exit or
 * domain unload closes it. The shortcut helper reads and writes .lnk files through the
 * WScript.Shell COM object by late binding and releases each COM object after use. The two
 * snapshot classes are plain property bags with no behavior here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Copy2Call
{
    /// <summary>
    /// Plain property bag for a text setting that may come from a local value or an environment
    /// variable. Nothing here computes or checks its fields, so whoever fills it decides how Value
    /// relates to LocalValue and EnvironmentValue.
    /// </summary>
    internal sealed class EnvBackedValueSnapshot
    {
        public string Value { get; set; }
        public string LocalValue { get; set; }
        public string EnvironmentValue { get; set; }
        public string SourceMode { get; set; }
        public bool EnvironmentExists { get; set; }
        public bool UsesEnvironment { get; set; }
        public bool Editable { get; set; }
        public string SourceLabel { get; set; }
        public EnvironmentVariableTarget? EnvironmentSource { get; set; }
    }

    /// <summary>
    /// Boolean counterpart of EnvBackedValueSnapshot: Value and LocalValue are bools, while
    /// EnvironmentValue stays a string, so the environment's raw text is kept as text.
    /// </summary>
    internal sealed class EnvBackedBoolSnapshot
    {
        public bool Value { get; set; }
        public bool LocalValue { get; set; }
        public string EnvironmentValue { get; set; }
        public string SourceMode { get; set; }
        public bool EnvironmentExists { get; set; }
        public bool UsesEnvironment { get; set; }
        public bool Editable { get; set; }
        public string SourceLabel { get; set; }
        public EnvironmentVariableTarget? EnvironmentSource { get; set; }
    }

    /// <summary>
    /// Static, process-wide log for timing startup. When diagnostics are disabled, writing and
    /// flushing do nothing and LogPath is empty, so callers never need to check first.
    /// </summary>
    internal static class StartupDiagnostic
    {
        private const int FlushIntervalMilliseconds = 5000;
        private const int RetainedLogFileCount = 10;
        private const int RetainedLogDays = 30;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Started when the class is first touched. The elapsed column in each line counts
        /// milliseconds from that moment, not from process start, which is why ProcessStartTime is
        /// recorded separately.
        /// </summary>
        private static readonly Stopwatch Stopwatch = Stopwatch.StartNew();
        private static readonly DateTime ProcessStartTime = Process.GetCurrentProcess().StartTime;
        /// <summary>
        /// Read once from the environment at type initialization; changing the variable later has
        /// no effect for the rest of the process.
        /// </summary>
        private static readonly bool DiagnosticsEnabled = ResolveDiagnosticsEnabled();

        private static string logPath;
        private static StreamWriter logWriter;
        private static System.Threading.Timer flushTimer;
        private static bool shutdownFlushRegistered;

        /// <summary>
        /// Reading the path opens the log if it is not open yet, so merely asking for it creates
        /// the file.
        /// </summary>
        public static string LogPath
        {
            get
            {
                if (!DiagnosticsEnabled)
                {
                    return string.Empty;
                }

                EnsureInitialized();
                return logPath;
            }
        }

        /// <summary>
        /// Writes a marker with the caller's stage name and the process start time in round-trip
        /// format, giving each file an anchor for the relative timings that follow.
        /// </summary>
        public static void Initialize(string stageName)
        {
            if (!DiagnosticsEnabled)
            {
                return;
            }

            EnsureInitialized();
            Log("diagnostic_initialized", "stage=" + stageName + "; processStart=" + ProcessStartTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Meant for a using block: the scope logs name_start now and name_end with durationMs when
        /// disposed. For example, Stage("load") yields load_start, then load_end durationMs=42.
        /// </summary>
        public static IDisposable Stage(string stageName)
        {
            return new StageScope(stageName);
        }

        public static void Log(string stageName, string details = "")
        {
            if (!DiagnosticsEnabled)
            {
                return;
            }

            EnsureInitialized();

            // Builds one tab-separated line: local timestamp, elapsed milliseconds right-aligned
            // to ten characters, T plus the managed thread id, the stage name, and a tab plus
            // details only when details has visible text. Invariant culture keeps the number
            // formats the same on every locale.
            var line = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:o}\t{1,10}\tT{2}\t{3}{4}",
                DateTime.Now,
                Stopwatch.ElapsedMilliseconds,
                System.Threading.Thread.CurrentThread.ManagedThreadId,
                stageName,
                string.IsNullOrWhiteSpace(details) ? string.Empty : ("\t" + details));

            // The line is built outside the lock and only the write is serialized, so the timer's
            // Flush and writers on other threads never interleave inside the StreamWriter.
            lock (SyncRoot)
            {
                if (logWriter != null)
                {
                    logWriter.WriteLine(line);
                }
            }
        }

        public static void Flush()
        {
            if (!DiagnosticsEnabled)
            {
                return;
            }

            lock (SyncRoot)
            {
                if (logWriter != null)
                {
                    logWriter.Flush();
                }
            }
        }

        /// <summary>
        /// Logs whether the file exists, its size and its last write time. If reading the file info
        /// throws, only the exception's type name is logged, never its message.
        /// </summary>
        public static void LogFileProbe(string stageName, string filePath)
        {
            try
            {
                var file = new FileInfo(filePath);
                if (file.Exists)
                {
                    Log(
                        stageName,
                        "exists=yes; sizeBytes=" + file.Length + "; lastWrite=" + file.LastWriteTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    Log(stageName, "exists=no; sizeBytes=0");
                }
            }
            catch (Exception ex)
            {
                Log(stageName, "probeError=" + ex.GetType().Name);
            }
        }

        private sealed class StageScope : IDisposable
        {
            private readonly string stageName;
            private readonly Stopwatch stageStopwatch;

            public StageScope(string stageName)
            {
                this.stageName = stageName;
                stageStopwatch = Stopwatch.StartNew();
                Log(stageName + "_start");
            }

            public void Dispose()
            {
                stageStopwatch.Stop();
                Log(stageName + "_end", "durationMs=" + stageStopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Double-checked opening: the unlocked test keeps the common path lock-free, and the
        /// repeat test inside the lock stops two threads from both creating a file and a timer.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (!DiagnosticsEnabled)
            {
                return;
            }

            if (!string.IsNullOrEmpty(logPath) && logWriter != null)
            {
                return;
            }

            lock (SyncRoot)
            {
                if (!string.IsNullOrEmpty(logPath) && logWriter != null)
                {
                    return;
                }

                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var appFolder = Path.Combine(appData, "COPY2CALL");
                var logsRoot = Path.Combine(appFolder, "LOGS");
                Directory.CreateDirectory(logsRoot);
                // Pruning runs before the new file is named, so the file about to be created is
                // never counted among the ten kept.
                RotateLogs(logsRoot);

                // One file per start, named to the second as
                // startup-diagnostic-yyyyMMdd-HHmmss.log; FileMode.Append makes two opens in the
                // same second share one file.
                logPath = Path.Combine(
                    logsRoot,
                    "startup-diagnostic-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".log");

                // FileShare.ReadWrite lets other programs open the file while this writer holds
                // it, and UTF8Encoding(false) writes no byte-order mark.
                logWriter = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new System.Text.UTF8Encoding(false));
                // Apart from explicit Flush calls, buffered lines reach disk only through this
                // timer and the shutdown handlers, so a crash loses at most about five seconds of
                // output.
                flushTimer = new System.Threading.Timer(
                    _ => Flush(),
                    null,
                    FlushIntervalMilliseconds,
                    FlushIntervalMilliseconds);
                RegisterShutdownFlush();
            }
        }

        /// <summary>
        /// Checks COPY2CALL_STARTUP_DIAGNOSTIC first and falls back to COPY2CALL_DIAGNOSTIC_LOG
        /// only when the first is blank. Logging stays on unless the chosen value, trimmed and
        /// compared case-insensitively, is 0, N, NO, FALSE or OFF. For example, " off " disables
        /// it, while "yes", any other text, or neither variable being set leaves it on.
        /// </summary>
        private static bool ResolveDiagnosticsEnabled()
        {
            var value = Environment.GetEnvironmentVariable("COPY2CALL_STARTUP_DIAGNOSTIC");
            if (string.IsNullOrWhiteSpace(value))
            {
                value = Environment.GetEnvironmentVariable("COPY2CALL_DIAGNOSTIC_LOG");
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            value = value.Trim();
            return !value.Equals("0", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("N", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("NO", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("OFF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The flag stops repeated initialization from subscribing the handlers twice; callers
        /// reach this only under SyncRoot, which serializes the flag test.
        /// </summary>
        private static void RegisterShutdownFlush()
        {
            if (shutdownFlushRegistered)
            {
                return;
            }

            shutdownFlushRegistered = true;
            AppDomain.CurrentDomain.ProcessExit += (s, e) => FlushAndClose();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => FlushAndClose();
        }

        /// <summary>
        /// Takes the lock so a timer callback or a Log call cannot touch the writer while it is
        /// disposed. The timer is detached and disposed first; the writer is then flushed, closed
        /// and set to null.
        /// </summary>
        private static void FlushAndClose()
        {
            if (!DiagnosticsEnabled)
            {
                return;
            }

            lock (SyncRoot)
            {
                var timer = flushTimer;
                flushTimer = null;
                if (timer != null)
                {
                    timer.Dispose();
                }

                if (logWriter != null)
                {
                    logWriter.Flush();
                    logWriter.Dispose();
                    logWriter = null;
                }
            }
        }

        /// <summary>
        /// Keeps a file only when it is both among the ten most recently written and written within
        /// the last 30 days. For example, with twelve files all a week old, the two oldest are
        /// deleted, and a file 31 days old is deleted even if it is among the newest ten. Any
        /// failure, such as a locked file, ends pruning silently so logging still starts.
        /// </summary>
        private static void RotateLogs(string logsRoot)
        {
            try
            {
                var cutoffUtc = DateTime.UtcNow.AddDays(-RetainedLogDays);
                var files = new DirectoryInfo(logsRoot)
                    .GetFiles("startup-diagnostic-*.log")
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .ToArray();
                var filesToKeep = files.Take(RetainedLogFileCount).Select(file => file.FullName).ToArray();

                foreach (var file in files)
                {
                    var shouldKeep = filesToKeep.Contains(file.FullName, StringComparer.OrdinalIgnoreCase);
                    var isRecent = file.LastWriteTimeUtc >= cutoffUtc;
                    if (shouldKeep && isRecent)
                    {
                        continue;
                    }

                    file.Delete();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Outcome of a shortcut change; a null message is stored as empty, so callers can show
    /// ErrorMessage without a null check.
    /// </summary>
    internal sealed class StartupShortcutResult
    {
        public StartupShortcutResult(bool success, string errorMessage)
        {
            Success = success;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    /// <summary>
    /// Manages the app's shortcut in the current user's Startup folder. A shortcut is recognized
    /// either by a file name containing Copy2Call or by a target that resolves to copy2call.exe.
    /// </summary>
    internal static class StartupShortcutHelper
    {
        private const string ShortcutFileName = "Copy2Call.lnk";

        public static string StartupFolderPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Startup); }
        }

        /// <summary>
        /// New shortcuts always point to this fixed path, whatever path the running process was
        /// started from.
        /// </summary>
        public static string RuntimeExePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "COPY2CALL",
                    "copy2call.exe");
            }
        }

        private static string DesiredShortcutPath
        {
            get { return Path.Combine(StartupFolderPath, ShortcutFileName); }
        }

        /// <summary>
        /// True only when some matching shortcut actually targets copy2call.exe; a shortcut matched
        /// by name alone that points elsewhere does not count.
        /// </summary>
        public static bool IsStartupEnabled()
        {
            foreach (var shortcut in FindCopy2CallStartupShortcuts())
            {
                var target = GetShortcutTargetPath(shortcut);
                if (IsCopy2CallShortcutTarget(target))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes or overwrites Copy2Call.lnk first, then removes any other matching shortcut that
        /// passes the removal check. Any exception becomes a failed result carrying its message
        /// instead of propagating.
        /// </summary>
        public static StartupShortcutResult EnableStartup()
        {
            try
            {
                Directory.CreateDirectory(StartupFolderPath);
                CreateOrRepairShortcut(DesiredShortcutPath);

                foreach (var shortcut in FindCopy2CallStartupShortcuts())
                {
                    if (!string.Equals(shortcut, DesiredShortcutPath, StringComparison.OrdinalIgnoreCase))
                    {
                        RemoveSafeCopy2CallShortcut(shortcut);
                    }
                }

                return new StartupShortcutResult(true, string.Empty);
            }
            catch (Exception ex)
            {
                return new StartupShortcutResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Shortcuts matched by name but aimed at another program, or aimed at copy2call.exe under
        /// another name, fail the removal check and are left in place.
        /// </summary>
        public static StartupShortcutResult DisableStartup()
        {
            try
            {
                foreach (var shortcut in FindCopy2CallStartupShortcuts())
                {
                    RemoveSafeCopy2CallShortcut(shortcut);
                }

                return new StartupShortcutResult(true, string.Empty);
            }
            catch (Exception ex)
            {
                return new StartupShortcutResult(false, ex.Message);
            }
        }

        /// <summary>
        /// Lazy sequence over the Startup folder's .lnk files, empty when the folder does not
        /// exist; each candidate's target is read through a new COM shell object.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> FindCopy2CallStartupShortcuts()
        {
            if (!Directory.Exists(StartupFolderPath))
            {
                yield break;
            }

            foreach (var shortcut in Directory.GetFiles(StartupFolderPath, "*.lnk"))
            {
                var fileName = Path.GetFileNameWithoutExtension(shortcut);
                var target = GetShortcutTargetPath(shortcut);
                if (fileName.IndexOf("Copy2Call", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    IsCopy2CallShortcutTarget(target))
                {
                    yield return shortcut;
                }
            }
        }

        /// <summary>
        /// Deletes only the standard Copy2Call.lnk, or a shortcut whose name contains Copy2Call and
        /// whose target also resolves to copy2call.exe. Requiring both conditions leaves other
        /// users' shortcuts untouched.
        /// </summary>
        private static void RemoveSafeCopy2CallShortcut(string shortcutPath)
        {
            var fileName = Path.GetFileNameWithoutExtension(shortcutPath);
            var target = GetShortcutTargetPath(shortcutPath);
            var safeToRemove = string.Equals(shortcutPath, DesiredShortcutPath, StringComparison.OrdinalIgnoreCase) ||
                               (fileName.IndexOf("Copy2Call", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                IsCopy2CallShortcutTarget(target));

            if (safeToRemove && File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }
        }

        /// <summary>
        /// Expands environment variables and normalizes to a full path, then accepts an exact match
        /// with RuntimeExePath or any target whose file name is copy2call.exe, ignoring case. For
        /// example, %APPDATA%\COPY2CALL\copy2call.exe and D:\Tools\COPY2CALL.EXE both match, while
        /// a blank or malformed path returns false.
        /// </summary>
        private static bool IsCopy2CallShortcutTarget(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return false;
            }

            string expandedTarget;
            string expectedPath;
            try
            {
                expandedTarget = Path.GetFullPath(Environment.ExpandEnvironmentVariables(targetPath));
                expectedPath = Path.GetFullPath(RuntimeExePath);
            }
            catch
            {
                return false;
            }

            var fileName = Path.GetFileName(expandedTarget);
            if (!string.Equals(expandedTarget, expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(fileName, "copy2call.exe", StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        /// <summary>
        /// CreateShortcut loads an existing .lnk or starts a new one, so setting the properties and
        /// calling Save repairs a stale shortcut as well as creating a missing one. A missing
        /// ProgID throws, and EnableStartup turns that into a failed result.
        /// </summary>
        private static void CreateOrRepairShortcut(string shortcutPath)
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                throw new InvalidOperationException("WScript.Shell is not available.");
            }

            var shell = Activator.CreateInstance(shellType);
            object shortcut = null;
            try
            {
                shortcut = shellType.InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath });

                SetComProperty(shortcut, "TargetPath", RuntimeExePath);
                SetComProperty(shortcut, "WorkingDirectory", Path.GetDirectoryName(RuntimeExePath));
                SetComProperty(shortcut, "Description", "Copy2Call");
                shortcut.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
            }
            finally
            {
                // Releasing in finally, shortcut before shell, drops the COM references even when
                // a property set or Save throws; a null shortcut is skipped.
                ReleaseComObject(shortcut);
                ReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Reads a shortcut's target without saving it. A missing file, an unregistered
        /// WScript.Shell or a COM failure while reading yields an empty string, which
        /// IsCopy2CallShortcutTarget treats as no match.
        /// </summary>
        private static string GetShortcutTargetPath(string shortcutPath)
        {
            if (!File.Exists(shortcutPath))
            {
                return string.Empty;
            }

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                return string.Empty;
            }

            var shell = Activator.CreateInstance(shellType);
            object shortcut = null;
            try
            {
                shortcut = shellType.InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath });

                var targetObj = shortcut.GetType().InvokeMember(
                    "TargetPath",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    null);

                return targetObj == null ? string.Empty : Convert.ToString(targetObj);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                ReleaseComObject(shortcut);
                ReleaseComObject(shell);
            }
        }

        private static void SetComProperty(object instance, string propertyName, object value)
        {
            instance.GetType().InvokeMember(
                propertyName,
                System.Reflection.BindingFlags.SetProperty,
                null,
                instance,
                new object[] { value });
        }

        /// <summary>
        /// Skips null and non-COM objects so it can be called unconditionally from finally blocks.
        /// </summary>
        private static void ReleaseComObject(object instance)
        {
            if (instance != null && System.Runtime.InteropServices.Marshal.IsComObject(instance))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(instance);
            }
        }
    }
}
