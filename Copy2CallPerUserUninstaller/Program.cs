/*
 * Uninstalls the per-user copy under the roaming profile by running fixed steps from Main: it
 * shuts down running instances, then deletes shortcuts, the protocol key, the named program files
 * and the uninstall key, and finally hands the UNINSTALL folder to a delayed command. The static
 * path fields set first by InitializePaths are shared by every step, including Log. Each step
 * catches and logs its own failures, so later steps still run. Only an exception escaping that
 * handling reaches Main's catch and produces exit code 1. Shutdown escalates through three stages,
 * and after each one it polls for processes whose executable path matches the target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Copy2CallPerUserUninstaller
{
    internal static class Program
    {
        /// <summary>
        /// Used as the name passed to the process lookup; candidates are then filtered by full
        /// module path, so same-named programs elsewhere are left alone.
        /// </summary>
        private const string AppName = "Copy2Call";
        private const string DisplayVersion = "3.6.11";

        /// <summary>
        /// Set once by InitializePaths. Until then they are null, and Log would fail silently
        /// inside its own catch, so nothing would be written.
        /// </summary>
        private static string _targetDir;
        private static string _targetExe;
        private static string _uninstallDir;
        private static string _logDir;
        private static string _logPath;

        /// <summary>
        /// Both key paths are relative to HKEY_CURRENT_USER, so no elevation is involved.
        /// </summary>
        private const string ProtocolKeyPath = @"Software\Classes\copy2call";
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Copy2Call.PerUser_is1";

        [STAThread]
        private static void Main(string[] args)
        {
            // Runs first because logging and every removal step read these fields.
            InitializePaths();

            // Any one of the three switches suppresses both the confirmation and the result
            // dialogs. Matching ignores case but requires the whole argument, so "/silent" counts
            // and "/SILENT=1" does not.
            bool silent = HasSwitch(args, "/SILENT") || HasSwitch(args, "/VERYSILENT") || HasSwitch(args, "/QUIET");

            try
            {
                // LOGS sits inside the target folder but is never deleted, so the log survives the
                // uninstall.
                Directory.CreateDirectory(_logDir);
                Log("Copy2Call per-user uninstall started. Version: " + DisplayVersion);

                if (!silent)
                {
                    // Button2 is No, so pressing Enter cancels.
                    DialogResult answer = MessageBox.Show(
                        "Uninstall Copy2Call application files?\r\n\r\nUser settings, DATA, LOGS, BACKUP, and secrets will be preserved.",
                        "Copy2Call Uninstall",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);

                    if (answer != DialogResult.Yes)
                    {
                        Log("Uninstall cancelled by user.");
                        // Cancelling returns exit code 0, the same as success.
                        Environment.Exit(0);
                    }
                }

                // Processes are closed before the files are deleted, because a running executable
                // cannot be deleted. The folder removal is scheduled last so it follows everything
                // else.
                CloseCopy2CallProcesses();
                RemoveShortcuts();
                RemoveProtocolRegistration();
                RemoveInstalledApplicationFiles();
                RemoveUninstallRegistration();
                ScheduleUninstallFolderRemoval();

                Log("Copy2Call per-user uninstall completed. User data was preserved.");

                if (!silent)
                {
                    MessageBox.Show(
                        "Copy2Call application files were removed.\r\n\r\nUser settings and data were preserved.",
                        "Copy2Call Uninstall",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                try
                {
                    Log("Uninstall failed: " + ex.GetType().FullName + ": " + ex.Message);
                    Log(ex.StackTrace ?? "");
                }
                catch
                {
                }

                // In silent mode a failure shows only through exit code 1 and the log.
                if (!silent)
                {
                    MessageBox.Show(
                        "Copy2Call uninstall failed:\r\n" + ex.Message,
                        "Copy2Call Uninstall",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                Environment.Exit(1);
            }
        }

        private static void InitializePaths()
        {
            // Resolves to %APPDATA%\COPY2CALL; every other path here is built under it.
            _targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "COPY2CALL");
            _targetExe = Path.Combine(_targetDir, "copy2call.exe");
            _uninstallDir = Path.Combine(_targetDir, "UNINSTALL");
            _logDir = Path.Combine(_targetDir, "LOGS");
            _logPath = Path.Combine(_logDir, "Copy2CallUninstall.log");
        }

        private static bool HasSwitch(string[] args, string switchName)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], switchName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Opens, appends and closes the file on each call, so earlier lines stay on disk even if a
        /// later step hangs. Every error is swallowed, so logging can never abort the uninstall.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(_logDir);
                // Local time in 24-hour format, followed by the message and a newline.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine;
                File.AppendAllText(_logPath, line, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static void CloseCopy2CallProcesses()
        {
            // A missing executable skips all three stages, force-close included.
            if (!File.Exists(_targetExe))
            {
                Log("Clean shutdown skipped, target EXE missing.");
                return;
            }

            // Each stage is followed by a poll of up to 5 seconds. The sequence stops at the first
            // poll that finds no matching process.
            RequestCleanShutdown();

            if (WaitForCopy2CallExit(5000, "after /shutdown"))
                return;

            RequestWindowCloseForTargetProcesses();

            if (WaitForCopy2CallExit(5000, "after main-window close"))
                return;

            ForceCloseTargetProcesses();
            WaitForCopy2CallExit(5000, "after force-close");
        }

        private static void RequestCleanShutdown()
        {
            try
            {
                // Starts the target executable with /shutdown, without a shell or a window. The
                // helper gets 5 seconds and is killed if it has not exited. Its exit code is only
                // logged and never checked.
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = _targetExe;
                psi.Arguments = "/shutdown";
                psi.WorkingDirectory = _targetDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process proc = Process.Start(psi))
                {
                    if (proc == null)
                    {
                        Log("Copy2Call /shutdown did not start.");
                        return;
                    }

                    if (!proc.WaitForExit(5000))
                    {
                        Log("Copy2Call /shutdown helper timed out.");
                        TryKillProcess(proc, "shutdown helper");
                        return;
                    }

                    Log("Copy2Call /shutdown exit code: " + proc.ExitCode);
                }
            }
            catch (Exception ex)
            {
                Log("Copy2Call /shutdown failed: " + ex.Message);
            }
        }

        private static bool WaitForCopy2CallExit(int milliseconds, string reason)
        {
            // The poll runs every 500 ms, so a 5000 ms budget makes at most about ten checks. It
            // returns true as soon as one check finds no matching process.
            DateTime deadline = DateTime.Now.AddMilliseconds(milliseconds);

            while (DateTime.Now < deadline)
            {
                // Each check enumerates processes afresh, so instances started during the wait are
                // counted too. The processes found are disposed at once; only their count is used.
                List<Process> running = GetTargetCopy2CallProcesses();
                running.ForEach(proc => proc.Dispose());
                if (running.Count == 0)
                {
                    Log("Copy2Call exited " + reason + ".");
                    return true;
                }

                Thread.Sleep(500);
            }

            Log("Copy2Call is still running " + reason + ".");
            return false;
        }

        private static void RequestWindowCloseForTargetProcesses()
        {
            List<Process> procs = GetTargetCopy2CallProcesses();
            for (int i = 0; i < procs.Count; i++)
            {
                Process proc = procs[i];
                try
                {
                    // A process with no main window cannot receive a close request here. Only the
                    // later force-close reaches it.
                    if (proc.MainWindowHandle == IntPtr.Zero)
                    {
                        Log("Main-window close skipped for PID " + proc.Id + ": no main window.");
                        continue;
                    }

                    // CloseMainWindow only posts a close request, and its boolean result is
                    // logged. The actual exit is confirmed by the following wait.
                    Log("Main-window close requested for PID " + proc.Id + ": " + proc.CloseMainWindow());
                }
                catch (Exception ex)
                {
                    Log("Main-window close failed: " + ex.Message);
                }
                finally
                {
                    // Disposed whether the request succeeded, was skipped or threw.
                    proc.Dispose();
                }
            }
        }

        private static void ForceCloseTargetProcesses()
        {
            List<Process> procs = GetTargetCopy2CallProcesses();
            for (int i = 0; i < procs.Count; i++)
            {
                using (Process proc = procs[i])
                {
                    TryKillProcess(proc, "target Copy2Call PID " + SafeProcessId(proc));
                }
            }
        }

        /// <summary>
        /// Serves both the hung /shutdown helper and matching instances. It waits up to 5 seconds
        /// after Kill and logs whether the process exited. An access error, or a process that exits
        /// between the check and the kill, is logged rather than thrown.
        /// </summary>
        private static void TryKillProcess(Process process, string description)
        {
            try
            {
                if (process.HasExited)
                {
                    Log("Force-close skipped, already exited: " + description);
                    return;
                }

                process.Kill();
                process.WaitForExit(5000);
                Log("Force-close requested for " + description + ". Exited: " + process.HasExited);
            }
            catch (Exception ex)
            {
                Log("Force-close failed for " + description + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Processes that do not match are disposed here. The caller owns the returned ones and
        /// must dispose them.
        /// </summary>
        private static List<Process> GetTargetCopy2CallProcesses()
        {
            List<Process> result = new List<Process>();
            Process[] all = Process.GetProcessesByName(AppName);

            for (int i = 0; i < all.Length; i++)
            {
                Process proc = all[i];

                if (IsTargetCopy2CallProcess(proc))
                    result.Add(proc);
                else
                    proc.Dispose();
            }

            return result;
        }

        private static bool IsTargetCopy2CallProcess(Process process)
        {
            try
            {
                // MainModule can throw, for instance when access to the process is denied. Such a
                // process is logged and treated as not a target, so it is never closed or killed.
                string moduleFile = process.MainModule.FileName;
                return PathsEqual(moduleFile, _targetExe);
            }
            catch (Exception ex)
            {
                Log("Could not read Copy2Call process path for PID " + SafeProcessId(process) + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns -1 as a log-only placeholder when the ID cannot be read.
        /// </summary>
        private static int SafeProcessId(Process process)
        {
            try { return process.Id; }
            catch { return -1; }
        }

        /// <summary>
        /// Normalises both paths, strips trailing separators and compares them ignoring case. For
        /// example, "C:\a\copy2call.exe" and "c:\A\COPY2CALL.EXE" are equal. If GetFullPath throws,
        /// for example on invalid characters, the raw strings are compared instead.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            try
            {
                string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
                string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The same shortcut name is removed from the Start menu Programs, Startup and desktop
        /// folders. Each deletion succeeds or fails on its own.
        /// </summary>
        private static void RemoveShortcuts()
        {
            DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Copy2Call.lnk"));
            DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Copy2Call.lnk"));
            DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Copy2Call.lnk"));
        }

        private static void RemoveProtocolRegistration()
        {
            try
            {
                // Passing false means an absent key is not an error. The success line is logged in
                // that case too.
                Registry.CurrentUser.DeleteSubKeyTree(ProtocolKeyPath, false);
                Log("Protocol registration removed: HKCU\\Software\\Classes\\copy2call");
            }
            catch (Exception ex)
            {
                Log("Protocol registration remove failed: " + ex.Message);
            }
        }

        private static void RemoveInstalledApplicationFiles()
        {
            // Only these named files are removed. The folder itself and any other content, such as
            // DATA and LOGS, stay. Both executable casings are listed, and on a case-insensitive
            // file system the second usually no longer exists, so File.Exists skips it.
            DeleteFileIfExists(Path.Combine(_targetDir, "copy2call.exe"));
            DeleteFileIfExists(Path.Combine(_targetDir, "Copy2Call.exe"));
            DeleteFileIfExists(Path.Combine(_targetDir, "AsterNET.dll"));
            DeleteFileIfExists(Path.Combine(_targetDir, "Gma.System.MouseKeyHook.dll"));
            DeleteFileIfExists(Path.Combine(_targetDir, "version"));
            DeleteFileIfExists(Path.Combine(_targetDir, "unins000.exe"));
            DeleteFileIfExists(Path.Combine(_targetDir, "unins000.dat"));
        }

        private static void DeleteFileIfExists(string path)
        {
            try
            {
                // A missing file is skipped without a log entry. A failed delete is logged and
                // never thrown, so the remaining files are still tried.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Log("Deleted file: " + path);
                }
            }
            catch (Exception ex)
            {
                Log("Delete failed for " + path + ": " + ex.Message);
            }
        }

        private static void RemoveUninstallRegistration()
        {
            try
            {
                // As with the protocol key, a missing key is not an error. Removing it drops the
                // per-user entry from the installed-apps list.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
                Log("Uninstall registration removed: HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Copy2Call.PerUser_is1");
            }
            catch (Exception ex)
            {
                Log("Uninstall registration remove failed: " + ex.Message);
            }
        }

        private static void ScheduleUninstallFolderRemoval()
        {
            try
            {
                // Nothing is scheduled when the folder is absent.
                if (!Directory.Exists(_uninstallDir))
                    return;

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                // ping -n 3 sends three pings about a second apart, delaying the command roughly
                // two seconds. That gives this process time to reach Environment.Exit before rmdir
                // /s /q deletes the folder and everything in it.
                psi.Arguments = "/c ping -n 3 127.0.0.1 > nul & rmdir /s /q \"" + _uninstallDir + "\"";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                // The command is not waited on, so the log line below records only that it was
                // started, not whether the removal succeeded.
                Process.Start(psi);

                Log("Scheduled uninstall folder removal: " + _uninstallDir);
            }
            catch (Exception ex)
            {
                Log("Schedule uninstall folder removal failed: " + ex.Message);
            }
        }
    }
}
