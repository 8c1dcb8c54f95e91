/*
 * Under Mono, ConfigurationManager.AppSettings hands out a new read-only copy of appSettings on
 * every read, so the values the program writes there at run time are refused. The .NET Framework
 * keeps one writable collection instead. Installed first thing in Main, and only under Mono, this
 * class wraps the configuration system of ConfigurationManager: appSettings comes back as one
 * cached collection made writable, and every other section is read as before.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Reflection;

namespace Copy2Call
{
    internal sealed class MonoAppSettingsShim : IInternalConfigSystem
    {
        private readonly IInternalConfigSystem inner;
        private readonly NameValueCollection appSettings;

        private MonoAppSettingsShim(IInternalConfigSystem inner, NameValueCollection appSettings)
        {
            this.inner = inner;
            this.appSettings = appSettings;
        }

        /// <summary>
        /// Does nothing outside Mono or when already installed.
        /// </summary>
        public static void Install()
        {
            if (Type.GetType("Mono.Runtime") == null) return;
            FieldInfo field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var current = field == null ? null : field.GetValue(null) as IInternalConfigSystem;
            if (current == null || current is MonoAppSettingsShim) return;

            // A fresh copy of the file's appSettings with the read-only flag of its base class
            // cleared.
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase)
                .GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(settings, false, null);
            field.SetValue(null, new MonoAppSettingsShim(current, settings));
        }

        public object GetSection(string configKey)
        {
            return configKey == "appSettings" ? appSettings : inner.GetSection(configKey);
        }

        public void RefreshConfig(string sectionName)
        {
            inner.RefreshConfig(sectionName);
        }

        public bool SupportsUserConfig
        {
            get { return inner.SupportsUserConfig; }
        }
    }
}
