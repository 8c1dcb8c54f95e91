/*
 * Keeps the AMI password in one file under the runtime folder, protected with DPAPI for the
 * current user, so only that user on this machine can read it back. No plain copy is kept and
 * nothing is cached: every read decrypts the file. The standard password used for seeding and for
 * Restore Default is not part of the program; it comes from the deployment's configuration file
 * (appSettings key astPass), read from the file itself because the running program clears that
 * key in memory. Without one, seeding does nothing and restoring fails.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Copy2Call
{
    internal static class AsteriskSecretStore
    {
        private const string StandardPasswordKey = "astPass";

        public static string SecretPath
        {
            get { return Path.Combine(UnifiedConfigService.RuntimeRoot, "AsteriskAmiPassword.dpapi"); }
        }

        /// <summary>
        /// Stores the standard password once, when no password is stored yet and the deployment
        /// configures one. A failure is logged and leaves the store as it was.
        /// </summary>
        public static void EnsureStandardPasswordSeeded()
        {
            if (HasStoredPassword()) return;
            try
            {
                string standard = ReadStandardPassword();
                if (string.IsNullOrEmpty(standard)) return;
                SavePassword(standard);
                StartupDiagnostic.Log("asterisk_password_seeded", "value=<masked>");
            }
            catch (Exception ex)
            {
                StartupDiagnostic.Log("asterisk_password_seed_failed", "type=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// True when the protected file exists and is not empty, whether or not it can be read.
        /// </summary>
        public static bool HasStoredPassword()
        {
            var file = new FileInfo(SecretPath);
            return file.Exists && file.Length > 0;
        }

        public static string GetPasswordOrFallback(string fallback)
        {
            string password;
            return TryReadPassword(out password) ? password : fallback;
        }

        /// <summary>
        /// Protects the password and replaces the file through a temporary one.
        /// </summary>
        public static void SavePassword(string password)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? string.Empty), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(UnifiedConfigService.RuntimeRoot);
            string tempPath = SecretPath + ".tmp";
            File.WriteAllBytes(tempPath, protectedBytes);
            if (File.Exists(SecretPath)) File.Delete(SecretPath);
            File.Move(tempPath, SecretPath);
        }

        /// <summary>
        /// False, with an empty password, when no file is stored or it cannot be decrypted.
        /// </summary>
        public static bool TryReadPassword(out string password)
        {
            password = string.Empty;
            if (!HasStoredPassword()) return false;
            try
            {
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SecretPath), null, DataProtectionScope.CurrentUser);
                password = Encoding.UTF8.GetString(plain);
                return true;
            }
            catch (Exception ex)
            {
                StartupDiagnostic.Log("asterisk_password_read_failed", "type=" + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Stores the standard password over the current one; false when none is configured or
        /// storing fails.
        /// </summary>
        public static bool RestoreStandardPassword()
        {
            try
            {
                string standard = ReadStandardPassword();
                if (string.IsNullOrEmpty(standard)) return false;
                SavePassword(standard);
                return true;
            }
            catch (Exception ex)
            {
                StartupDiagnostic.Log("asterisk_password_restore_failed", "type=" + ex.GetType().Name);
                return false;
            }
        }

        private static string ReadStandardPassword()
        {
            KeyValueConfigurationElement element = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[StandardPasswordKey];
            return element == null ? string.Empty : element.Value;
        }
    }
}
