/*
 * Appends timestamped event lines to selfupdate.log in Copy2CallUpdateDefaults.RuntimeRoot, one
 * writer at a time under a single lock. Before each write the current log is archived under a
 * timestamped name once it passes 2 MiB or hasn't been written for 14 days. Archives are pruned to
 * the three newest within that age. Every failure, rotation included, is swallowed, so callers can
 * log from catch blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Copy2Call
{
    internal static class Copy2CallSelfUpdateLog
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes; checked before appending, so the file can exceed it
        /// by one line.
        /// </summary>
        private const long MaxCurrentLogBytes = 2L * 1024L * 1024L;
        private const int RetentionDays = 14;
        private const int MaxRotatedLogs = 3;

        public static string LogPath
        {
            get { return Path.Combine(Copy2CallUpdateDefaults.RuntimeRoot, "selfupdate.log"); }
        }

        public static void Write(string eventName, string detail = "")
        {
            try
            {
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(Copy2CallUpdateDefaults.RuntimeRoot);
                    RotateIfNeeded();
                    // Only the detail is masked; the event name is written as given.
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + eventName + "] " + MaskSecrets(detail) + Environment.NewLine;
                    File.AppendAllText(LogPath, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                CleanupRotatedLogs();
                if (!File.Exists(LogPath)) return;

                FileInfo info = new FileInfo(LogPath);
                bool tooLarge = info.Length > MaxCurrentLogBytes;
                // Based on the last write time, so a log written to daily rotates only on size.
                bool tooOld = info.LastWriteTime < DateTime.Now.AddDays(-RetentionDays);
                if (!tooLarge && !tooOld) return;

                string archivedPath = Path.Combine(info.DirectoryName, "selfupdate-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                File.Move(LogPath, archivedPath);
                // Run again so the new archive counts toward the limit of three.
                CleanupRotatedLogs();
            }
            catch
            {
            }
        }

        private static void CleanupRotatedLogs()
        {
            try
            {
                string folder = Copy2CallUpdateDefaults.RuntimeRoot;
                if (!Directory.Exists(folder)) return;

                FileInfo[] rotated = new DirectoryInfo(folder)
                    .GetFiles("selfupdate-*.log")
                    .OrderByDescending(delegate(FileInfo file) { return file.LastWriteTimeUtc; })
                    .ToArray();
                DateTime oldestAllowed = DateTime.Now.AddDays(-RetentionDays);

                for (int i = 0; i < rotated.Length; i++)
                {
                    // Sorted newest first, so index 3 onward is deleted, as is any archive older
                    // than 14 days. Example: with five archives where the second is 20 days old,
                    // only indexes 0 and 2 remain.
                    if (i >= MaxRotatedLogs || rotated[i].LastWriteTime < oldestAllowed)
                    {
                        TryDelete(rotated[i].FullName);
                    }
                }
            }
            catch
            {
            }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch { }
        }

        private static string MaskSecrets(string detail)
        {
            if (string.IsNullOrEmpty(detail)) return string.Empty;
            string masked = detail.Replace("YOUR_PASSWORD_HERE", "<masked>");
            // Hides whatever follows Password= or password= up to the next semicolon, giving
            // Password=<masked>; other casings such as PASSWORD= are not matched.
            return Regex.Replace(masked, "(Password=|password=)[^;]*", "$1<masked>");
        }
    }
}
