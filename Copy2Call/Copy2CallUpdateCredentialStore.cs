/*
 * Keeps the passwords of update sources, one per CredentialKey, in a file of its own under the
 * runtime root, so the JSON config holds only the key and the user name. Each password is
 * protected with DPAPI for the current Windows user, as the AMI password is. The file has one line
 * per key: the key, a tab and the Base64 of the protected bytes. The code holds no default NAS
 * password, so nothing is ever seeded; a password gets here only from the update paths dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Copy2Call
{
    internal static class Copy2CallUpdateCredentialStore
    {
        private static readonly object SyncRoot = new object();

        public static string CredentialPath
        {
            get { return Path.Combine(UnifiedConfigService.RuntimeRoot, "update-credentials.dat"); }
        }

        /// <summary>
        /// Gives every source with a user name but no CredentialKey a key of its own, so its
        /// password can be kept, and logs each key that has no stored password. No password is
        /// written: there is no default one to write.
        /// </summary>
        public static void EnsureDefaultNasPasswords(UpdateConfigSection updateConfig)
        {
            if (updateConfig == null || updateConfig.Sources == null) return;
            foreach (UpdateSourceConfig source in updateConfig.Sources)
            {
                if (source == null) continue;
                if (!string.IsNullOrWhiteSpace(source.Username)) EnsureCredentialKey(source);
                if (!string.IsNullOrWhiteSpace(source.CredentialKey) && !HasPassword(source.CredentialKey))
                {
                    Copy2CallSelfUpdateLog.Write("update_credential_missing", "key=" + source.CredentialKey + "; path=" + source.Path);
                }
            }
        }

        /// <summary>
        /// Returns the source's CredentialKey, first setting it from the source Id (or a new id
        /// when the source has none) if it is blank.
        /// </summary>
        public static string EnsureCredentialKey(UpdateSourceConfig source)
        {
            if (string.IsNullOrWhiteSpace(source.CredentialKey))
            {
                source.CredentialKey = "update-source-" + (string.IsNullOrWhiteSpace(source.Id) ? Guid.NewGuid().ToString("N") : source.Id.Trim());
            }
            return source.CredentialKey;
        }

        public static bool HasPassword(string key)
        {
            string password;
            return TryReadPassword(key, out password);
        }

        /// <summary>
        /// False when the key is blank, has no entry, or its entry cannot be decrypted for this
        /// user (which is logged).
        /// </summary>
        public static bool TryReadPassword(string key, out string password)
        {
            password = null;
            if (string.IsNullOrWhiteSpace(key)) return false;
            lock (SyncRoot)
            {
                string protectedText;
                if (!ReadEntries().TryGetValue(key, out protectedText)) return false;
                try
                {
                    byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
                    password = Encoding.UTF8.GetString(clear);
                    return true;
                }
                catch (Exception ex)
                {
                    Copy2CallSelfUpdateLog.Write("update_credential_unreadable", "key=" + key + "; type=" + ex.GetType().Name);
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds or replaces the key's entry and rewrites the file through a temporary file.
        /// </summary>
        public static void SavePassword(string key, string password)
        {
            lock (SyncRoot)
            {
                Dictionary<string, string> entries = ReadEntries();
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? string.Empty), null, DataProtectionScope.CurrentUser);
                entries[key] = Convert.ToBase64String(protectedBytes);

                Directory.CreateDirectory(UnifiedConfigService.RuntimeRoot);
                string tempPath = CredentialPath + ".tmp";
                File.WriteAllLines(tempPath, entries.Select(delegate(KeyValuePair<string, string> e) { return e.Key + "\t" + e.Value; }));
                if (File.Exists(CredentialPath)) File.Delete(CredentialPath);
                File.Move(tempPath, CredentialPath);
                Copy2CallSelfUpdateLog.Write("update_credential_saved", "key=" + key);
            }
        }

        private static Dictionary<string, string> ReadEntries()
        {
            Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(CredentialPath)) return entries;
            foreach (string line in File.ReadAllLines(CredentialPath))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0) entries[line.Substring(0, tab)] = line.Substring(tab + 1).Trim();
            }
            return entries;
        }
    }
}
