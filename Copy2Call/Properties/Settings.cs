/*
 * The user settings of the application: 44 values with their types and defaults, the same defaults
 * UnifiedConfigService fills into a new Copy2Call.settings.json. Values are loaded and saved by
 * UnifiedJsonSettingsProvider, so Save, Reload and every read go through that JSON file and no
 * user.config is written.
 */
using System.Configuration;
using System.Diagnostics;

namespace Copy2Call.Properties
{
    /// <summary>
    /// Settings class in the shape of a designer-generated one; every setting is user-scoped.
    /// </summary>
    [SettingsProvider(typeof(UnifiedJsonSettingsProvider))]
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the new instance so that reads, writes and Save from several threads
        /// are serialized on it; the static initializer runs once, so the whole process shares this
        /// one object and its unsaved changes.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The one shared, synchronized instance the application reads and saves.
        /// </summary>
        public static Settings Default
        {
            // Returns the same object on every call, so a value set through one caller is seen by
            // every other caller, whether or not Save has been called yet.
            get { return defaultInstance; }
        }

        /// <summary>
        /// Each key string passed to this[...] must equal its property's name exactly. The base
        /// class registers the settings under the property names, and the JSON provider looks
        /// entries up by those names. Renaming a property but not its key string fails at run time.
        /// Renaming both means a value stored under the old name is no longer read.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool cbH_Answered { get { return (bool)this["cbH_Answered"]; } set { this["cbH_Answered"] = value; } }

        /// <summary>
        /// Bool defaults are written as the text "True" or "False". That text is converted to bool
        /// only when the JSON map has no entry for the setting; a stored entry replaces the default
        /// entirely.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool cbH_Inbound { get { return (bool)this["cbH_Inbound"]; } set { this["cbH_Inbound"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool cbH_NotAnswered { get { return (bool)this["cbH_NotAnswered"]; } set { this["cbH_NotAnswered"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool cbH_Outbound { get { return (bool)this["cbH_Outbound"]; } set { this["cbH_Outbound"] = value; } }

        /// <summary>
        /// One of the few bool settings whose default is True, together with enableOLRefresh,
        /// showBusinessTelephone, showEmail, showFullName, showHomeTelephone, showMobileTelephone
        /// and showNickname.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool enableContextMenu { get { return (bool)this["enableContextMenu"]; } set { this["enableContextMenu"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool enableExt { get { return (bool)this["enableExt"]; } set { this["enableExt"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool enableOLRefresh { get { return (bool)this["enableOLRefresh"]; } set { this["enableOLRefresh"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool enableURL { get { return (bool)this["enableURL"]; } set { this["enableURL"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool searchPhones { get { return (bool)this["searchPhones"]; } set { this["searchPhones"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool showBusinessTelephone { get { return (bool)this["showBusinessTelephone"]; } set { this["showBusinessTelephone"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool showBusinessTelephone2 { get { return (bool)this["showBusinessTelephone2"]; } set { this["showBusinessTelephone2"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool showCompanyName { get { return (bool)this["showCompanyName"]; } set { this["showCompanyName"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool showCompanyTelephone { get { return (bool)this["showCompanyTelephone"]; } set { this["showCompanyTelephone"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool showEmail { get { return (bool)this["showEmail"]; } set { this["showEmail"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool showFullName { get { return (bool)this["showFullName"]; } set { this["showFullName"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool showHomeTelephone { get { return (bool)this["showHomeTelephone"]; } set { this["showHomeTelephone"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool showHomeTelephone2 { get { return (bool)this["showHomeTelephone2"]; } set { this["showHomeTelephone2"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool showMobileTelephone { get { return (bool)this["showMobileTelephone"]; } set { this["showMobileTelephone"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool showNickname { get { return (bool)this["showNickname"]; } set { this["showNickname"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool showOtherTelephone { get { return (bool)this["showOtherTelephone"]; } set { this["showOtherTelephone"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool showPrimaryTelephone { get { return (bool)this["showPrimaryTelephone"]; } set { this["showPrimaryTelephone"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool startCRM { get { return (bool)this["startCRM"]; } set { this["startCRM"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("False")]
        public bool useOutlook { get { return (bool)this["useOutlook"]; } set { this["useOutlook"] = value; } }

        /// <summary>
        /// The only int setting. The cast to int holds because the stored text is deserialized to
        /// the declared property type before the getter sees it. When nothing is stored, the
        /// default text "30" becomes the number 30.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("30")]
        public int OLRefreshTime { get { return (int)this["OLRefreshTime"]; } set { this["OLRefreshTime"] = value; } }

        /// <summary>
        /// The only setting with no DefaultSettingValue. When the JSON map has no usedAccounts
        /// entry, there is no declared default to fall back on, so code that reads it should not
        /// count on it holding any items.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode]
        public global::System.Collections.Specialized.StringCollection usedAccounts { get { return (global::System.Collections.Specialized.StringCollection)this["usedAccounts"]; } set { this["usedAccounts"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("copy2call")]
        public string asteriskAmiUsername { get { return (string)this["asteriskAmiUsername"]; } set { this["asteriskAmiUsername"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("from-internal")]
        public string asteriskContext { get { return (string)this["asteriskContext"]; } set { this["asteriskContext"] = value; } }

        /// <summary>
        /// The empty default means that, until a host is stored, this returns an empty string
        /// rather than null. Code that checks it needs string.IsNullOrEmpty, not a null test.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string asteriskHost { get { return (string)this["asteriskHost"]; } set { this["asteriskHost"] = value; } }

        /// <summary>
        /// Each of the five *SourceMode settings defaults to the text "Environment". They are plain
        /// strings, so any other text stored in the JSON is returned unchanged, and the code that
        /// reads them decides what each value means.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Environment")]
        public string asteriskHostSourceMode { get { return (string)this["asteriskHostSourceMode"]; } set { this["asteriskHostSourceMode"] = value; } }

        /// <summary>
        /// Kept as a string even though it holds a port number. The default "5038" comes back as
        /// text, so a caller that needs a number must parse it and deal with stored text that is
        /// not numeric.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("5038")]
        public string asteriskPort { get { return (string)this["asteriskPort"]; } set { this["asteriskPort"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("SIP")]
        public string asteriskProtocol { get { return (string)this["asteriskProtocol"]; } set { this["asteriskProtocol"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Environment")]
        public string asteriskProtocolSourceMode { get { return (string)this["asteriskProtocolSourceMode"]; } set { this["asteriskProtocolSourceMode"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Environment")]
        public string crmStartOnCallSourceMode { get { return (string)this["crmStartOnCallSourceMode"]; } set { this["crmStartOnCallSourceMode"] = value; } }

        /// <summary>
        /// Empty until the user stores a value. Like asteriskHost, an empty string is what callers
        /// see when nothing has been set.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string CRMURL { get { return (string)this["CRMURL"]; } set { this["CRMURL"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Environment")]
        public string crmUrlSourceMode { get { return (string)this["crmUrlSourceMode"]; } set { this["crmUrlSourceMode"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string disableCRMphone { get { return (string)this["disableCRMphone"]; } set { this["disableCRMphone"] = value; } }

        /// <summary>
        /// ext, ext2, ext3 and ext4 are four independent string settings, each empty by default.
        /// None of them is derived from another, so each one must be saved separately.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string ext { get { return (string)this["ext"]; } set { this["ext"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string ext2 { get { return (string)this["ext2"]; } set { this["ext2"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string ext3 { get { return (string)this["ext3"]; } set { this["ext3"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string ext4 { get { return (string)this["ext4"]; } set { this["ext4"] = value; } }

        /// <summary>
        /// Separate from CRMURL and likewise empty by default. Setting one does not fill in the
        /// other.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("")]
        public string openTicket_CRMURL { get { return (string)this["openTicket_CRMURL"]; } set { this["openTicket_CRMURL"] = value; } }

        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("Environment")]
        public string outlookUseOutlookSourceMode { get { return (string)this["outlookUseOutlookSourceMode"]; } set { this["outlookUseOutlookSourceMode"] = value; } }

        /// <summary>
        /// Another number held as a string: the default "100" is returned as text and must be
        /// parsed by its reader, the same as asteriskPort.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("100")]
        public string txtHistoryItems { get { return (string)this["txtHistoryItems"]; } set { this["txtHistoryItems"] = value; } }

        /// <summary>
        /// This default is used only while the JSON map has no update_url entry. A stored entry,
        /// even an empty string, is handed to the setting as its serialized value and replaces the
        /// default.
        /// </summary>
        [UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("https://downloads.example/REP/C2C/C2C DOWNLOAD.cmd")]
        public string update_url { get { return (string)this["update_url"]; } set { this["update_url"] = value; } }
    }
}
