/*
 * Defines the saved settings as a tree of plain sections, one per area of the app, with no logic
 * beyond defaults. CreateEmpty builds a complete tree in which every section and list is non-null,
 * so code reading a fresh config needs no null checks. Sections with constructors set their own
 * non-zero defaults. The rest start from language defaults, so numbers are 0, flags false and
 * strings null until something fills them.
 */
using System;
using System.Collections.Generic;

namespace Copy2Call
{
    /// <summary>
    /// The version numbers and mode are set only by CreateEmpty; a root built any other way starts
    /// with zeros and null strings.
    /// </summary>
    internal sealed class UnifiedCopy2CallConfig
    {
        public int SchemaVersion { get; set; }
        public int ConfigVersion { get; set; }
        public string ConfigMode { get; set; }
        public string CreatedByVersion { get; set; }
        public ConfigMetadataSection Metadata { get; set; }
        public AsteriskConfigSection Asterisk { get; set; }
        public ExtensionsConfigSection Extensions { get; set; }
        public CrmConfigSection CRM { get; set; }
        public OutlookConfigSection Outlook { get; set; }
        public UiConfigSection UI { get; set; }
        public SearchConfigSection Search { get; set; }
        public StartupConfigSection Startup { get; set; }
        public HistoryConfigSection History { get; set; }
        public ProtocolConfigSection Protocol { get; set; }
        public UpdateConfigSection Update { get; set; }
        public DirectoryConfigSection Directory { get; set; }

        /// <summary>
        /// Stamps schema 4, config version 1 and app version 3.6.11, the latter again in Metadata.
        /// dryRunPreview only reaches Metadata.DryRunPreview and changes nothing else in the tree.
        /// </summary>
        public static UnifiedCopy2CallConfig CreateEmpty(bool dryRunPreview = false)
        {
            return new UnifiedCopy2CallConfig
            {
                SchemaVersion = 4,
                ConfigVersion = 1,
                ConfigMode = "JsonOnly",
                CreatedByVersion = "3.6.11",
                Metadata = new ConfigMetadataSection(dryRunPreview),
                Asterisk = new AsteriskConfigSection(),
                Extensions = new ExtensionsConfigSection(),
                CRM = new CrmConfigSection(),
                Outlook = new OutlookConfigSection(),
                UI = new UiConfigSection(),
                Search = new SearchConfigSection(),
                Startup = new StartupConfigSection(),
                History = new HistoryConfigSection(),
                Protocol = new ProtocolConfigSection(),
                Update = new UpdateConfigSection(),
                Directory = new DirectoryConfigSection()
            };
        }
    }

    internal sealed class ConfigMetadataSection
    {
        public string AppVersion { get; set; }
        public string CreatedUtc { get; set; }
        public string UpdatedUtc { get; set; }
        public List<string> MigratedFrom { get; set; }
        public bool DryRunPreview { get; set; }

        /// <summary>
        /// The parameterless form gives the same stamps with DryRunPreview false, so a section
        /// created without arguments is still fully populated.
        /// </summary>
        public ConfigMetadataSection()
            : this(false)
        {
        }

        public ConfigMetadataSection(bool dryRunPreview)
        {
            // One timestamp feeds both CreatedUtc and UpdatedUtc, so a fresh section shows them
            // equal; the round-trip form of a UTC time ends in Z.
            var now = DateTime.UtcNow.ToString("o");
            AppVersion = "3.6.11";
            CreatedUtc = now;
            UpdatedUtc = now;
            MigratedFrom = new List<string>();
            DryRunPreview = dryRunPreview;
        }
    }

    /// <summary>
    /// With no constructor, Port is 0 and every string is null until set. AmiPasswordSaved is only
    /// a flag; this section has no password field.
    /// </summary>
    internal sealed class AsteriskConfigSection
    {
        public string Host { get; set; }
        public string HostSourceMode { get; set; }
        public int Port { get; set; }
        public string Protocol { get; set; }
        public string ProtocolSourceMode { get; set; }
        public string AmiUsername { get; set; }
        public bool AmiPasswordSaved { get; set; }
        public string Context { get; set; }
    }

    internal sealed class ExtensionsConfigSection
    {
        public bool UseSettingsExtensions { get; set; }
        public string SourceMode { get; set; }
        public List<string> Values { get; set; }
        public string EnvironmentExtensionLastSeen { get; set; }

        /// <summary>
        /// The source mode defaults to Environment, and the list starts empty rather than null.
        /// </summary>
        public ExtensionsConfigSection()
        {
            SourceMode = "Environment";
            Values = new List<string>();
        }
    }

    internal sealed class CrmConfigSection
    {
        public bool UseCustomUrl { get; set; }
        public string Url { get; set; }
        public string UrlSourceMode { get; set; }
        public bool StartOnCall { get; set; }
        public string StartOnCallSourceMode { get; set; }
        public bool ShowContextMenu { get; set; }
        public string NewTicketUrl { get; set; }
        public List<string> DisabledPhoneNumbers { get; set; }

        /// <summary>
        /// Both CRM source modes default to Environment, as in the extensions and Outlook sections;
        /// the number list starts empty.
        /// </summary>
        public CrmConfigSection()
        {
            UrlSourceMode = "Environment";
            StartOnCallSourceMode = "Environment";
            DisabledPhoneNumbers = new List<string>();
        }
    }

    internal sealed class OutlookConfigSection
    {
        public bool UseOutlook { get; set; }
        public string UseOutlookSourceMode { get; set; }
        public List<string> UsedAccounts { get; set; }
        public bool AutoSeedFromAUserEmailDone { get; set; }
        public OutlookFieldsConfigSection Fields { get; set; }
        public OutlookAutoRefreshConfigSection AutoRefresh { get; set; }

        /// <summary>
        /// Nested sections are created here so Fields and AutoRefresh are never null in a new tree;
        /// AutoRefresh itself starts disabled with Minutes 0.
        /// </summary>
        public OutlookConfigSection()
        {
            UseOutlookSourceMode = "Environment";
            UsedAccounts = new List<string>();
            Fields = new OutlookFieldsConfigSection();
            AutoRefresh = new OutlookAutoRefreshConfigSection();
        }
    }

    internal sealed class OutlookFieldsConfigSection
    {
        public bool FullName { get; set; }
        public bool Nickname { get; set; }
        public bool MobilePhone { get; set; }
        public bool HomePhone { get; set; }
        public bool HomePhone2 { get; set; }
        public bool WorkPhone { get; set; }
        public bool WorkPhone2 { get; set; }
        public bool OtherPhone { get; set; }
        public bool PrimaryPhone { get; set; }
        public bool CompanyMainPhone { get; set; }
        public bool CompanyName { get; set; }
        public bool Email { get; set; }

        public OutlookFieldsConfigSection()
        {
            ApplySafeDefaults();
        }

        /// <summary>
        /// Public so callers can reset an existing section to the same choices its constructor
        /// makes: full name, nickname, mobile, home, work and email on, every other field off.
        /// </summary>
        public void ApplySafeDefaults()
        {
            FullName = true;
            Nickname = true;
            MobilePhone = true;
            HomePhone = true;
            HomePhone2 = false;
            WorkPhone = true;
            WorkPhone2 = false;
            OtherPhone = false;
            PrimaryPhone = false;
            CompanyMainPhone = false;
            CompanyName = false;
            Email = true;
        }
    }

    internal sealed class OutlookAutoRefreshConfigSection
    {
        public bool Enabled { get; set; }
        public int Minutes { get; set; }
    }

    /// <summary>
    /// ActiveTab starts null, and the search section's flag starts false, since neither section has
    /// a constructor.
    /// </summary>
    internal sealed class UiConfigSection
    {
        public string ActiveTab { get; set; }
    }

    internal sealed class SearchConfigSection
    {
        public bool SearchPhones { get; set; }
    }

    internal sealed class StartupConfigSection
    {
        /// <summary>
        /// Nullable, so an unset request stays null and distinct from an explicit false.
        /// UseActualShortcutState starts true, while ActualShortcutEnabled starts false.
        /// </summary>
        public bool? RequestedEnabled { get; set; }
        public bool UseActualShortcutState { get; set; }
        public bool ActualShortcutEnabled { get; set; }

        public StartupConfigSection()
        {
            UseActualShortcutState = true;
        }
    }

    /// <summary>
    /// MaxItems starts at 0 and all four filters start false, since neither class sets other
    /// values.
    /// </summary>
    internal sealed class HistoryConfigSection
    {
        public int MaxItems { get; set; }
        public HistoryFiltersConfigSection Filters { get; set; }

        public HistoryConfigSection()
        {
            Filters = new HistoryFiltersConfigSection();
        }
    }

    internal sealed class HistoryFiltersConfigSection
    {
        public bool Answered { get; set; }
        public bool NotAnswered { get; set; }
        public bool Inbound { get; set; }
        public bool Outbound { get; set; }
    }

    internal sealed class ProtocolConfigSection
    {
        public bool RegisterCopy2CallProtocol { get; set; }
        public bool RegistryKeyPresent { get; set; }
        public bool CommandPresent { get; set; }

        /// <summary>
        /// Registering the copy2call protocol is on by default; the two presence flags start false
        /// until something records otherwise.
        /// </summary>
        public ProtocolConfigSection()
        {
            RegisterCopy2CallProtocol = true;
        }
    }

    internal sealed class UpdateConfigSection
    {
        public string Url { get; set; }
        public List<UpdateSourceConfig> Sources { get; set; }
        public string LastAutoCheckUtc { get; set; }
        public string LastAutoCheckVersion { get; set; }

        /// <summary>
        /// Sources starts empty, and the last-check fields stay null until a check records them.
        /// </summary>
        public UpdateConfigSection()
        {
            Sources = new List<UpdateSourceConfig>();
        }
    }

    /// <summary>
    /// Order defaults to 0, so sources added without one all share the same order value.
    /// </summary>
    internal sealed class UpdateSourceConfig
    {
        public string Id { get; set; }
        public bool Enabled { get; set; }
        public string Type { get; set; }
        public string Path { get; set; }
        public string Username { get; set; }
        public string CredentialKey { get; set; }
        public int Order { get; set; }
    }

    /// <summary>
    /// All three paths start null; nothing here supplies a default folder.
    /// </summary>
    internal sealed class DirectoryConfigSection
    {
        public string LocalPath { get; set; }
        public string SharedPath { get; set; }
        public string SharedType { get; set; }
    }
}
