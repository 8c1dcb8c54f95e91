/*
 * Builds a tabbed settings dialog with three tabs: base CRM and search behaviour, Outlook accounts
 * and contact fields, and the phone-server connection and extensions. Many values can come either
 * from an environment variable or from a local JSON override. The constructor binds controls to
 * Settings.Default, resolves the server values through AsteriskSettingsService, restyles and
 * repositions the designer-made controls, and records snapshots of every section. Change tracking
 * is hooked up only after that, so values set during construction never count as user edits. While
 * the dialog is open, event handlers set a dirty flag per section and add per-field names to
 * dirtyAsteriskFields. BtnSave_Click uses these flags to copy only the touched sections into
 * Settings.Default, the server settings file, the secret store or the startup shortcut. It then
 * saves the shared settings inside a scope limited to those names, reloads everything from disk
 * and reapplies the environment settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Copy2Call.Properties;

namespace Copy2Call
{
    /// <summary>
    /// Every value the dialog reads or writes goes through Settings.Default,
    /// AsteriskSettingsFileStore, AsteriskSecretStore or StartupShortcutHelper. The many AtOpen
    /// fields and dirty flags exist so that a section the user never touched is left exactly as it
    /// was stored.
    /// </summary>
    public class FrmSettings : Form
    {
        /// <summary>
        /// Pixel layout constants. Sections start 24 px from the panel's left edge and stop 24 px
        /// short of its right edge. Value fields start at x=152, which leaves room for the 122 px
        /// row labels that begin at x=24.
        /// </summary>
        private const int SettingsContentLeft = 24;
        private const int SettingsContentRightMargin = 24;
        private const int SettingsDialogWidth = 880;
        private const int SettingsDialogHeight = 560;
        private const int SettingsLabelLeft = 24;
        private const int SettingsValueLeft = 152;
        /// <summary>
        /// Width of each "Change" source-mode checkbox. GetSourceModeToggleX subtracts this width
        /// and the left margin from the section width to right-align the checkbox. Fields that sit
        /// to its left stop SourceModeFieldGap pixels before it.
        /// </summary>
        private const int SourceModeCheckboxWidth = 86;
        private const int SourceModeFieldGap = 14;
        /// <summary>
        /// Values written back by the Restore Default button. The port default is also used
        /// whenever a stored port is missing, zero or negative.
        /// </summary>
        private const string DefaultAsteriskPort = "5038";
        private const string DefaultAsteriskAmiUsername = "copy2call";

        /// <summary>
        /// Set by LoadOutlookAccountListsForSettings. These two flags are only written into
        /// diagnostic log lines; nothing that gets saved depends on them.
        /// </summary>
        private bool outlookAccountEnumerationSucceeded;
        private bool outlookAccountEnumerationAttempted;
        /// <summary>
        /// Set only by the add and remove account buttons. When true, the Outlook section is always
        /// saved. When false, an empty used-account list on screen is not allowed to wipe the
        /// accounts that are already saved.
        /// </summary>
        private bool usedAccountListChangedByUser;
        /// <summary>
        /// True only after the user has entered the password box and, if a password is already
        /// stored, confirmed the prompt. A new password is written only while this is true.
        /// Password text changes count as edits only while it is true, so placeholder text never
        /// marks the password dirty.
        /// </summary>
        private bool asteriskPasswordChangeEnabled;
        /// <summary>
        /// Guards TxtAsteriskPassword_Enter while its confirmation box is open, so a second Enter
        /// event fired during the prompt does not open another prompt.
        /// </summary>
        private bool asteriskPasswordPromptActive;
        /// <summary>
        /// Local override values. They start from what was stored at open.
        /// CaptureLocalSourceModeValueBeforeRefresh replaces them with the on-screen value when the
        /// user switches a field to its environment source. That way, switching back restores the
        /// typed value, and a save in environment mode writes that value instead of the environment
        /// value.
        /// </summary>
        private bool localStartCrmAtOpen;
        private bool localUseOutlookAtOpen;
        /// <summary>
        /// Settings.Default values captured before change tracking starts. The RestoreUntouched
        /// methods read them to write an unchanged section back in its open state.
        /// </summary>
        private bool showCrmContextMenuAtOpen;
        private bool searchPhonesAtOpen;
        private bool startupEnabledAtOpen;
        private bool showFullNameAtOpen;
        private bool showNicknameAtOpen;
        private bool showMobileTelephoneAtOpen;
        private bool showCompanyTelephoneAtOpen;
        private bool showHomeTelephoneAtOpen;
        private bool showHomeTelephone2AtOpen;
        private bool showBusinessTelephoneAtOpen;
        private bool showBusinessTelephone2AtOpen;
        private bool showOtherTelephoneAtOpen;
        private bool showPrimaryTelephoneAtOpen;
        private bool showCompanyNameAtOpen;
        private bool showEmailAtOpen;
        private bool enableOutlookAutoRefreshAtOpen;
        private bool useSettingsExtensionsAtOpen;
        /// <summary>
        /// True while source-mode state is applied by code rather than by the user.
        /// SourceModeToggleChanged and every Mark handler return early while it is set, so the
        /// Checked and Text changes made during that work are not taken as edits.
        /// </summary>
        private bool loadingSourceModeState;
        /// <summary>
        /// Turned on as the very last step of the constructor. Each Mark handler checks it,
        /// together with settingsInitializationInProgress and loadingSourceModeState, before
        /// setting a dirty flag.
        /// </summary>
        private bool settingsChangeTrackingEnabled;
        /// <summary>
        /// Per-section dirty flags. PrepareSettingsForSave uses them to decide which sections to
        /// write. BuildScopedSaveAllowedSettingNames uses them to decide which setting names may be
        /// saved to the shared settings.
        /// </summary>
        private bool baseSettingsChangedByUser;
        private bool startupSettingsChangedByUser;
        private bool asteriskSettingsChangedByUser;
        private bool outlookSettingsChangedByUser;
        /// <summary>
        /// Ensures the Outlook account lists are loaded at most once per dialog: the first time the
        /// Outlook tab is selected, or the first time Use Outlook is switched on.
        /// </summary>
        private bool outlookAccountsLoadedForSettings;

        /// <summary>
        /// Trimmed, de-duplicated used-account list as it was stored when the dialog opened. Used
        /// for log counts and by RestoreUntouchedOutlookSettingsFromOpenSnapshot.
        /// </summary>
        private List<string> savedUsedAccountsAtOpen = new List<string>();
        /// <summary>
        /// Extension value that the settings snapshot reported from the environment at open.
        /// </summary>
        private string environmentExtensionAtOpen = string.Empty;
        /// <summary>
        /// Current protocol choice. It lives in a field because two buttons stand in for one value.
        /// SelectAsteriskProtocol and the button click handler always normalize it to exactly "SIP"
        /// or "PJSIP".
        /// </summary>
        private string selectedAsteriskProtocol = "PJSIP";
        private string localCrmUrlAtOpen = string.Empty;
        private string crmUrlSourceModeAtOpen = "Environment";
        private string crmStartOnCallSourceModeAtOpen = "Environment";
        private string historyItemsAtOpen = "100";
        private string outlookUseOutlookSourceModeAtOpen = "Environment";
        private string outlookRefreshMinutesAtOpen = "30";
        private string localAsteriskHostAtOpen = string.Empty;
        private string localAsteriskProtocolAtOpen = "SIP";
        /// <summary>
        /// Extensions 1 to 4 as stored in the server settings file when the dialog opened. Unused
        /// slots hold empty strings.
        /// </summary>
        private readonly string[] localExtensionsAtOpen = new string[4];
        private string asteriskHostSourceModeAtOpen = "Environment";
        private string asteriskProtocolSourceModeAtOpen = "Environment";
        private string asteriskPortAtOpen = DefaultAsteriskPort;
        private string asteriskUsernameAtOpen = String.Empty;
        private string asteriskContextAtOpen = "from-internal";
        /// <summary>
        /// Non-null only while BtnSave_Click is running. TraceSettingsSaveStep passes it to every
        /// save trace step, and it is ended and cleared on both exit paths.
        /// </summary>
        private SettingsSaveTraceContext currentSettingsSaveTrace;
        private bool settingsInitializationInProgress = true;

        /// <summary>
        /// The main form. It supplies the cached Outlook account list, the "Outlook unavailable for
        /// this session" flag, account refresh, the manual update check and grid summaries for the
        /// save trace.
        /// </summary>
        private Copy2Call copy2Call;
        private IContainer components;

        /// <summary>
        /// The refresh-time box's range tooltip, built on the first hover and disposed with the
        /// dialog.
        /// </summary>
        private ToolTip refreshTimeToolTip;
        private Button btnCancel;
        private Button btnSave;
        private TextBox txtCRMURL;
        private Label lblCRMURL;
        private Label lblExtNum;
        private TextBox txtExt;
        private CheckBox chkEnCRM;
        private Panel panel1;
        private CheckBox chkEnExt;
        private CheckBox chkEnURL;
        private CheckBox cbSearchPhone;
        private Label label1;
        private TextBox txtHistoryItems;
        private TabControl settingsTabs;
        private TabPage baseSettings;
        private TabPage outlookSettings;
        private Panel panel3;
        private CheckBox cbUseOutlook;
        private GroupBox groupBox1;
        private CheckBox cbPrimaryPhone;
        private CheckBox cbCompany;
        private CheckBox cbOtherPhone;
        private CheckBox cbWorkPhone2;
        private CheckBox cbHomePhone2;
        private CheckBox cbCompanyPhone;
        private CheckBox cbEmail;
        private CheckBox cbWorkPhone;
        private CheckBox cbHomePhone;
        private CheckBox cbMobilePhone;
        private CheckBox cbNickName;
        private CheckBox cbFullName;
        private Panel panel2;
        private GroupBox groupBox2;
        private Label label3;
        private Label label2;
        private Button btnRemAcct;
        private Button btnAddAcc;
        private ListBox listUsedAccounts;
        private ListBox listAccounts;
        private TextBox tbOLRefreshTime;
        private CheckBox cbOutlookAuto;
        private Label label4;
        private CheckBox chkEnExt3;
        private TextBox txtExt3;
        private Label lblExt3Num;
        private CheckBox chkEnExt2;
        private TextBox txtExt2;
        private Label lblExt2Num;
        private CheckBox chkEnExt4;
        private Label lblExt4Num;
        private TextBox txtExt4;
        private Button btnTerm;
        private Button btnFullUpdate;

        /// <summary>
        /// Controls created in code rather than by the designer. The Build*Layout methods give them
        /// position, style and parent.
        /// </summary>
        private readonly CheckBox chkShowCrmContextMenu = new CheckBox();
        private readonly CheckBox chkStartWithWindows = new CheckBox();
        private readonly Button btnHelp = new Button();
        private readonly Button btnUpdatePath = new Button();
        private readonly Label lblOutlookUnavailable = new Label();
        private readonly TabPage asteriskSettings = new TabPage();
        private readonly Panel panelAsterisk = new Panel();
        private readonly Label lblAsteriskHost = new Label();
        private readonly Label lblAsteriskPort = new Label();
        private readonly Label lblAsteriskProtocol = new Label();
        private readonly Label lblAsteriskUsername = new Label();
        private readonly Label lblAsteriskPassword = new Label();
        /// <summary>
        /// A checked "Change" box means the local JSON value wins. Unchecked means the environment
        /// variable is used when it is present.
        /// </summary>
        private readonly CheckBox chkUseLocalCrmUrl = new CheckBox();
        private readonly CheckBox chkUseLocalStartCrm = new CheckBox();
        private readonly CheckBox chkUseLocalAsteriskHost = new CheckBox();
        private readonly CheckBox chkUseLocalAsteriskProtocol = new CheckBox();
        private readonly CheckBox chkUseLocalUseOutlook = new CheckBox();
        /// <summary>
        /// Source labels are always hidden and detached by HideSourceLabel. Their text is still
        /// assigned, from BuildSourceLabel.
        /// </summary>
        private readonly Label lblCrmUrlSource = new Label();
        private readonly Label lblStartCrmSource = new Label();
        private readonly Label lblAsteriskHostSource = new Label();
        private readonly Label lblAsteriskProtocolSource = new Label();
        private readonly Label lblUseOutlookSource = new Label();
        private readonly Label lblExtensionsSource = new Label();
        /// <summary>
        /// Two buttons that act as one SIP/PJSIP selector. StyleProtocolButton shows which one is
        /// selected.
        /// </summary>
        private readonly Button btnAsteriskProtocolSip = new Button();
        private readonly Button btnAsteriskProtocolPjsip = new Button();
        private readonly Button btnRestoreDefaultAmi = new Button();
        private readonly TextBox txtAsteriskHost = new TextBox();
        private readonly TextBox txtAsteriskPort = new TextBox();
        private readonly TextBox txtAsteriskUsername = new TextBox();
        private readonly TextBox txtAsteriskPassword = new TextBox();
        /// <summary>
        /// One tooltip component shared by all controls. Later SetToolTip calls on the same control
        /// replace earlier text.
        /// </summary>
        private readonly ToolTip settingsToolTip = new ToolTip();

        /// <summary>
        /// Theme colours shared by the restyled controls, the owner-drawn toggle switches and the
        /// owner-drawn tabs.
        /// </summary>
        private static readonly Color SettingsDarkBlue = Color.FromArgb(11, 63, 104);
        private static readonly Color SettingsOrange = Color.FromArgb(242, 110, 0);
        private static readonly Color SettingsBackground = Color.FromArgb(244, 250, 254);
        private static readonly Color SettingsCardBack = Color.White;
        private static readonly Color SettingsBorder = Color.FromArgb(196, 215, 229);
        private static readonly Color SettingsLightBlue = Color.FromArgb(230, 242, 250);
        private static readonly Color SettingsToggleOff = Color.FromArgb(213, 224, 232);
        private static readonly Color SettingsToggleDisabled = Color.FromArgb(150, 170, 184);
        private static readonly Color SettingsToggleDisabledKnob = Color.FromArgb(232, 238, 242);
        private static readonly Color SettingsMutedText = Color.FromArgb(132, 146, 156);
        /// <summary>
        /// Static fonts, created once and shared by every instance of the dialog.
        /// </summary>
        private static readonly Font SettingsFont = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font SettingsTitleFont = new Font("Segoe UI Semibold", 9.25F, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font SettingsButtonFont = new Font("Segoe UI Semibold", 9F, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font SettingsNumericFont = new Font("Segoe UI Semibold", 10F, FontStyle.Bold, GraphicsUnit.Point);

        /// <summary>
        /// Construction order matters. Settings are reloaded from disk before anything binds, every
        /// field is filled and styled, and the open-state snapshots are taken. Only after all of
        /// that are the change handlers attached and tracking enabled. Any programmatic change made
        /// earlier therefore never sets a dirty flag.
        /// </summary>
        public FrmSettings(Copy2Call f)
        {
            InitializeComponent();
            // InitializeComponent binds the ext2 to ext4 boxes to Settings.Default. Removing those
            // bindings (plus any on txtExt and chkEnExt) means the extension boxes are filled only
            // from the server settings file, in ApplyExtensionSourceModeState.
            ClearAsteriskSettingsBindings();
            this.copy2Call = f;
            // Refreshes Settings.Default from the JSON config before any binding reads it, so the
            // dialog shows what is on disk rather than stale in-memory values.
            ReloadJsonSettingsMirrorFromDisk("settings-dialog-open");
            AsteriskSettingsService.SeedUserSettingsFromCurrentSources();
            // The port box reuses the extension digit filter, which accepts digits and control
            // characters only.
            this.txtAsteriskPort.KeyPress += TxtExt_KeyPress;
            this.txtAsteriskPassword.Enter += TxtAsteriskPassword_Enter;
            this.txtAsteriskPassword.Leave += TxtAsteriskPassword_Leave;
            this.btnAsteriskProtocolSip.Click += AsteriskProtocolButton_Click;
            this.btnAsteriskProtocolPjsip.Click += AsteriskProtocolButton_Click;
            this.btnRestoreDefaultAmi.Click += BtnRestoreDefaultAmi_Click;
            // All five source-mode checkboxes share one handler. InitializeSettingsChangeTracking
            // later attaches Mark handlers to the same events, so the source-mode refresh runs
            // before the dirty marking.
            this.chkUseLocalCrmUrl.CheckedChanged += SourceModeToggleChanged;
            this.chkUseLocalStartCrm.CheckedChanged += SourceModeToggleChanged;
            this.chkUseLocalAsteriskHost.CheckedChanged += SourceModeToggleChanged;
            this.chkUseLocalAsteriskProtocol.CheckedChanged += SourceModeToggleChanged;
            this.chkUseLocalUseOutlook.CheckedChanged += SourceModeToggleChanged;

            // Main panel
            this.txtCRMURL.DataBindings.Add("Text", Settings.Default, "CRMURL");
            // Also assigns the text directly, turning null into an empty string.
            // LoadAsteriskSettingsFields later replaces it with the value resolved from the
            // environment or the local override.
            this.txtCRMURL.Text = Settings.Default.CRMURL ?? String.Empty;
            this.txtCRMURL.Enabled = true;

            this.chkEnCRM.DataBindings.Add("Checked", Settings.Default, "startCRM");
            Settings.Default.startCRM = Settings.Default.startCRM;

            this.chkShowCrmContextMenu.Name = "chkShowCrmContextMenu";
            this.chkShowCrmContextMenu.DataBindings.Add("Checked", Settings.Default, "enableContextMenu");
            // Also assigns the value directly: this box joins the dialog only when the layout
            // places it, and a binding added before that is not applied under Mono.
            this.chkShowCrmContextMenu.Checked = Settings.Default.enableContextMenu;

            // chkEnExt also keeps the designer's CheckStateChanged handler. Both handlers end up
            // refreshing the extension tooltips.
            this.chkEnExt.CheckedChanged += AsteriskExtensionModeChanged;

            this.cbSearchPhone.DataBindings.Add("Checked", Settings.Default, "searchPhones");

            // Outlook panel
            BindBooleanSetting(this.cbFullName, "showFullName");
            BindBooleanSetting(this.cbNickName, "showNickname");
            BindBooleanSetting(this.cbMobilePhone, "showMobileTelephone");
            BindBooleanSetting(this.cbHomePhone, "showHomeTelephone");
            BindBooleanSetting(this.cbHomePhone2, "showHomeTelephone2");
            BindBooleanSetting(this.cbWorkPhone, "showBusinessTelephone");
            BindBooleanSetting(this.cbWorkPhone2, "showBusinessTelephone2");
            BindBooleanSetting(this.cbOtherPhone, "showOtherTelephone");
            BindBooleanSetting(this.cbPrimaryPhone, "showPrimaryTelephone");
            BindBooleanSetting(this.cbCompanyPhone, "showCompanyTelephone");
            BindBooleanSetting(this.cbCompany, "showCompanyName");
            BindBooleanSetting(this.cbEmail, "showEmail");
            BindBooleanSetting(this.cbUseOutlook, "useOutlook");
            BindBooleanSetting(this.cbOutlookAuto, "enableOLRefresh");
            BindTextSetting(this.tbOLRefreshTime, "OLRefreshTime");
            // Assigns each Outlook checkbox directly from the settings, so the first display does
            // not depend on when each binding first formats. A stored refresh time of zero or less
            // is shown as 30.
            LoadOutlookControlsFromSettings();


            this.txtHistoryItems.DataBindings.Add("Text", Settings.Default, "txtHistoryItems");
            // Must run after the bindings above, because it overwrites the CRM URL, Start CRM and
            // Use Outlook controls with the values resolved from each field's source.
            LoadAsteriskSettingsFields();

            this.settingsTabs.SelectedIndexChanged += SettingsTabs_SelectedIndexChanged;
            // Builds the whole visual layout, including the code-created server tab, before the
            // snapshots are taken.
            ApplySettingsDialogTheme();
            // Reads the real startup shortcut state from the system.
            // CaptureBaseSettingsOpenSnapshot then stores this toggle state as
            // startupEnabledAtOpen, so this call must come first.
            RefreshStartupToggleFromSystem();
            savedUsedAccountsAtOpen = GetSavedUsedAccounts();
            CaptureBaseSettingsOpenSnapshot();
            CaptureOutlookSettingsOpenSnapshot();
            // Handlers are attached only here. Every Checked and Text assignment made above fired
            // no Mark handler, so all dirty flags are still false.
            InitializeSettingsChangeTracking();
            settingsInitializationInProgress = false;
            settingsChangeTrackingEnabled = true;
        }

        /// <summary>
        /// Reloads the unified config into the settings properties, then reloads Settings.Default
        /// so in-memory edits are discarded. It then reseeds the server-derived user settings and
        /// logs why it ran. It is called at open, after a save, and after update paths are saved.
        /// </summary>
        private void ReloadJsonSettingsMirrorFromDisk(String reason)
        {
            UnifiedConfigService.ReloadCurrentConfig(Settings.Default.Properties);
            Settings.Default.Reload();
            AsteriskSettingsService.SeedUserSettingsFromCurrentSources();
            StartupDiagnostic.Log("settings_json_mirror_reloaded", "reason=" + reason + "; path=" + UnifiedConfigService.ConfigPath);
        }

        /// <summary>
        /// Detaches every binding from the extension controls so that only code writes their
        /// values.
        /// </summary>
        private void ClearAsteriskSettingsBindings()
        {
            ClearBindings(txtExt);
            ClearBindings(txtExt2);
            ClearBindings(txtExt3);
            ClearBindings(txtExt4);
            ClearBindings(chkEnExt);
        }

        /// <summary>
        /// Null-safe, so it can be called on a control the designer did not create.
        /// </summary>
        private void ClearBindings(Control control)
        {
            if (control != null)
            {
                control.DataBindings.Clear();
            }
        }

        /// <summary>
        /// Binds with formatting enabled and OnPropertyChanged, so each click writes
        /// Settings.Default at once. The Format and Parse handlers coerce values to the type each
        /// side expects.
        /// </summary>
        private void BindBooleanSetting(CheckBox checkBox, String settingName)
        {
            Binding binding = new Binding("Checked", Settings.Default, settingName, true, DataSourceUpdateMode.OnPropertyChanged);
            binding.Format += SettingsBinding_Format;
            binding.Parse += SettingsBinding_Parse;
            checkBox.DataBindings.Add(binding);
        }

        /// <summary>
        /// Binds with OnValidation, so the setting changes only when the box validates, usually as
        /// focus leaves it. A non-number parsed into an Int32 setting becomes 30.
        /// </summary>
        private void BindTextSetting(TextBox textBox, String settingName)
        {
            Binding binding = new Binding("Text", Settings.Default, settingName, true, DataSourceUpdateMode.OnValidation);
            binding.Format += SettingsBinding_Format;
            binding.Parse += SettingsBinding_Parse;
            textBox.DataBindings.Add(binding);
        }

        /// <summary>
        /// Converts a setting value for display. For a Boolean target, the value's text is parsed,
        /// so "True" becomes checked and anything unparseable becomes unchecked. For a String
        /// target, null shows as empty text.
        /// </summary>
        private void SettingsBinding_Format(Object sender, ConvertEventArgs e)
        {
            if (e.DesiredType == typeof(Boolean))
            {
                Boolean value;
                e.Value = Boolean.TryParse(Convert.ToString(e.Value), out value) && value;
            }
            else if (e.DesiredType == typeof(String))
            {
                e.Value = e.Value == null ? String.Empty : Convert.ToString(e.Value);
            }
        }

        /// <summary>
        /// Converts a control value back into a setting. Booleans are parsed as in Format. For
        /// Int32, "45" becomes 45, while "abc" or an empty box becomes 30. Other target types pass
        /// through unchanged.
        /// </summary>
        private void SettingsBinding_Parse(Object sender, ConvertEventArgs e)
        {
            if (e.DesiredType == typeof(Boolean))
            {
                Boolean value;
                e.Value = Boolean.TryParse(Convert.ToString(e.Value), out value) && value;
            }
            else if (e.DesiredType == typeof(Int32))
            {
                Int32 value;
                e.Value = Int32.TryParse(Convert.ToString(e.Value), out value) ? value : 30;
            }
        }

        /// <summary>
        /// Copies every Outlook setting straight into its control. A refresh time of zero or less
        /// displays as "30".
        /// </summary>
        private void LoadOutlookControlsFromSettings()
        {
            this.cbUseOutlook.Checked = Settings.Default.useOutlook;
            this.cbFullName.Checked = Settings.Default.showFullName;
            this.cbNickName.Checked = Settings.Default.showNickname;
            this.cbMobilePhone.Checked = Settings.Default.showMobileTelephone;
            this.cbCompanyPhone.Checked = Settings.Default.showCompanyTelephone;
            this.cbHomePhone.Checked = Settings.Default.showHomeTelephone;
            this.cbHomePhone2.Checked = Settings.Default.showHomeTelephone2;
            this.cbWorkPhone.Checked = Settings.Default.showBusinessTelephone;
            this.cbWorkPhone2.Checked = Settings.Default.showBusinessTelephone2;
            this.cbOtherPhone.Checked = Settings.Default.showOtherTelephone;
            this.cbPrimaryPhone.Checked = Settings.Default.showPrimaryTelephone;
            this.cbCompany.Checked = Settings.Default.showCompanyName;
            this.cbEmail.Checked = Settings.Default.showEmail;
            this.cbOutlookAuto.Checked = Settings.Default.enableOLRefresh;
            this.tbOLRefreshTime.Text = Settings.Default.OLRefreshTime <= 0 ? "30" : Settings.Default.OLRefreshTime.ToString();
        }

        /// <summary>
        /// Suspends layout on the form and its panels, builds every section, then resumes in
        /// reverse order. ResumeLayout(false) avoids an immediate layout pass, so controls keep the
        /// exact positions assigned here.
        /// </summary>
        private void ApplySettingsDialogTheme()
        {
            this.SuspendLayout();
            EnsureAsteriskTab();
            ConfigureSettingsToolTip();
            this.settingsTabs.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panelAsterisk.SuspendLayout();

            this.Text = "Copy2Call Settings";
            this.Font = SettingsFont;
            this.BackColor = SettingsBackground;
            this.ClientSize = new Size(SettingsDialogWidth, SettingsDialogHeight);
            this.MinimumSize = new Size(SettingsDialogWidth, SettingsDialogHeight);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;

            this.settingsTabs.Font = SettingsFont;
            // Fixed 112 by 34 owner-drawn tabs, painted by SettingsTabs_DrawItem. Removing the
            // handler before adding it keeps a single subscription if this method runs again.
            this.settingsTabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            this.settingsTabs.SizeMode = TabSizeMode.Fixed;
            this.settingsTabs.ItemSize = new Size(112, 34);
            this.settingsTabs.Padding = new Point(12, 4);
            this.settingsTabs.DrawItem -= SettingsTabs_DrawItem;
            this.settingsTabs.DrawItem += SettingsTabs_DrawItem;
            this.baseSettings.BackColor = SettingsBackground;
            this.outlookSettings.BackColor = SettingsBackground;
            this.asteriskSettings.BackColor = SettingsBackground;

            // Drops the designer's background images so the flat theme colour shows through.
            this.panel1.BackgroundImage = null;
            this.panel1.BackColor = SettingsBackground;
            this.panel1.Padding = new Padding(16);
            this.panel3.BackgroundImage = null;
            this.panel3.BackColor = SettingsBackground;
            this.panel3.Padding = new Padding(16);
            this.panelAsterisk.BackgroundImage = null;
            this.panelAsterisk.BackColor = SettingsBackground;
            this.panelAsterisk.Padding = new Padding(16);

            BuildBaseSettingsLayout();
            BuildOutlookSettingsLayout();
            BuildAsteriskSettingsLayout();
            BuildBottomButtonLayout();
            ApplySettingsTabVisibility();

            this.panel3.ResumeLayout(false);
            this.panelAsterisk.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.settingsTabs.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The designer creates only the base and Outlook tabs. The code-created server tab is
        /// added once, as the third tab.
        /// </summary>
        private void EnsureAsteriskTab()
        {
            this.asteriskSettings.Name = "asteriskSettings";
            this.asteriskSettings.Text = "Asterisk";
            this.panelAsterisk.Name = "panelAsterisk";
            this.panelAsterisk.Dock = DockStyle.Fill;

            if (!this.settingsTabs.TabPages.Contains(this.asteriskSettings))
            {
                this.settingsTabs.TabPages.Add(this.asteriskSettings);
            }
        }

        /// <summary>
        /// Rebuilds the base tab as two cards, CRM and Phone / Search Behavior. The extension
        /// controls are detached first because BuildAsteriskSettingsLayout places them on the
        /// server tab instead.
        /// </summary>
        private void BuildBaseSettingsLayout()
        {
            Int32 contentX = SettingsContentLeft;
            Int32 sectionWidth = GetSettingsContentWidth(this.panel1);

            RemoveExtensionControlsFromBasePanel();

            // Created 168 px tall so the toggle position is computed from the final width, then
            // shrunk to 136 once its rows are placed.
            GroupBox crmSection = CreateSection(this.panel1, "settingsCrmGroup", "CRM", contentX, 18, sectionWidth, 168);
            Int32 toggleX = GetSourceModeToggleX(crmSection);
            // The URL box ends SourceModeFieldGap before the Change checkbox. For example, a
            // section 780 wide gives toggleX = 780 - 24 - 86 = 670 and a right limit of 656, so
            // the box is 656 - 152 = 504 wide.
            PlaceTextRow(crmSection, this.lblCRMURL, this.txtCRMURL, 32, "CRM URL", false, toggleX - SourceModeFieldGap);
            SetEnvToolTip(this.lblCRMURL, "A_C2C_ADDR", "CRM URL may be overridden by this environment variable. Save writes local JSON only.");
            SetEnvToolTip(this.txtCRMURL, "A_C2C_ADDR", "CRM URL may be overridden by this environment variable. Save writes local JSON only.");
            PlaceSourceModeCheckbox(crmSection, this.chkUseLocalCrmUrl, "Change", toggleX, 32);
            HideSourceLabel(this.lblCrmUrlSource);
            // The designer's URL checkbox is detached and never shown; CRM URL source choice uses
            // chkUseLocalCrmUrl instead.
            RemoveFromParent(this.chkEnURL);
            Label startCrmLabel = PlaceToggle(crmSection, this.chkEnCRM, "Start CRM on call", SettingsContentLeft, 66, 160);
            SetEnvToolTip(this.chkEnCRM, "A_C2C_START_CRM", "Start CRM on call may be overridden by this environment variable. Save writes local JSON only.");
            SetEnvToolTip(startCrmLabel, "A_C2C_START_CRM", "Start CRM on call may be overridden by this environment variable. Save writes local JSON only.");
            // The Start CRM Change box sits at a fixed x of 244, next to the toggle caption rather
            // than right-aligned.
            PlaceSourceModeCheckbox(crmSection, this.chkUseLocalStartCrm, "Change", SettingsContentLeft + 220, 66);
            HideSourceLabel(this.lblStartCrmSource);
            PlaceToggle(crmSection, this.chkShowCrmContextMenu, "Show CRM in context menu", SettingsContentLeft, 100, 260);
            crmSection.Size = new Size(sectionWidth, 136);

            GroupBox behavior = CreateSection(this.panel1, "settingsBehaviorGroup", "Phone / Search Behavior", contentX, 176, sectionWidth, 128);
            PlaceToggle(behavior, this.cbSearchPhone, "Search on phones", SettingsContentLeft, 34);
            // The history label and box are moved from the panel into the behaviour card.
            // BringToFront keeps them above the card's own surface.
            StyleExistingLabel(this.label1, "History items #");
            this.label1.Location = new Point(SettingsContentLeft + 298, 38);
            this.label1.Size = new Size(116, 20);
            StyleTextBox(this.txtHistoryItems);
            this.txtHistoryItems.Location = new Point(SettingsContentLeft + 418, 34);
            this.txtHistoryItems.Font = SettingsNumericFont;
            this.txtHistoryItems.Size = new Size(76, 26);
            this.txtHistoryItems.TextAlign = HorizontalAlignment.Center;
            this.txtHistoryItems.Visible = true;
            this.txtHistoryItems.BringToFront();
            behavior.Controls.Add(this.label1);
            behavior.Controls.Add(this.txtHistoryItems);
            this.label1.BringToFront();
            this.txtHistoryItems.BringToFront();
            this.chkStartWithWindows.Name = "chkStartWithWindows";
            PlaceToggle(behavior, this.chkStartWithWindows, "Start with Windows", SettingsContentLeft, 76, 180);
        }

        /// <summary>
        /// Builds the server tab as two cards. The connection card holds host, port, protocol, AMI
        /// user and password. The extensions card holds the use-settings checkbox and extensions 1
        /// to 4. Host and protocol end before the right-aligned Change checkboxes. Port, username
        /// and password end before the Restore Default button.
        /// </summary>
        private void BuildAsteriskSettingsLayout()
        {
            Int32 contentX = SettingsContentLeft;
            Int32 sectionWidth = GetSettingsContentWidth(this.panelAsterisk);

            GroupBox connection = CreateSection(this.panelAsterisk, "settingsAsteriskConnectionGroup", "Asterisk Connection", contentX, 18, sectionWidth, 218);
            Int32 toggleX = GetSourceModeToggleX(connection);
            // For example, a card 818 wide puts the Restore Default button at 818 - 24 - 132 =
            // 662, and the fields in those rows end at 648. The button never moves left of 312.
            Int32 amiRestoreButtonX = GetAmiRestoreButtonX(connection);
            Int32 amiRestoreFieldRightLimit = amiRestoreButtonX - SourceModeFieldGap;
            PlaceTextRow(connection, this.lblAsteriskHost, this.txtAsteriskHost, 30, "Asterisk IP", false, toggleX - SourceModeFieldGap);
            SetEnvToolTip(this.lblAsteriskHost, "A_C2C_IP", "Asterisk IP may be overridden by this environment variable. Save writes local JSON only.");
            SetEnvToolTip(this.txtAsteriskHost, "A_C2C_IP", "Asterisk IP may be overridden by this environment variable. Save writes local JSON only.");
            PlaceSourceModeCheckbox(connection, this.chkUseLocalAsteriskHost, "Change", toggleX, 30);
            HideSourceLabel(this.lblAsteriskHostSource);

            PlaceTextRow(connection, this.lblAsteriskPort, this.txtAsteriskPort, 82, "Port", false, amiRestoreFieldRightLimit);
            PlaceProtocolSelector(connection, 114);
            SetEnvToolTip(this.lblAsteriskProtocol, "A_C2C_PROTOCOL", "Protocol may be overridden by this environment variable. Save writes local JSON only.");
            SetEnvToolTip(this.btnAsteriskProtocolSip, "A_C2C_PROTOCOL", "Protocol may be overridden by this environment variable. Save writes local JSON only.");
            SetEnvToolTip(this.btnAsteriskProtocolPjsip, "A_C2C_PROTOCOL", "Protocol may be overridden by this environment variable. Save writes local JSON only.");
            PlaceSourceModeCheckbox(connection, this.chkUseLocalAsteriskProtocol, "Change", toggleX, 114);
            HideSourceLabel(this.lblAsteriskProtocolSource);

            PlaceTextRow(connection, this.lblAsteriskUsername, this.txtAsteriskUsername, 148, "AMI Username", false, amiRestoreFieldRightLimit);
            PlaceTextRow(connection, this.lblAsteriskPassword, this.txtAsteriskPassword, 180, "AMI Password", false, amiRestoreFieldRightLimit);
            PlaceRestoreDefaultAmiButton(connection, amiRestoreButtonX, 180);
            // Shows the masked or status text in the password box until the user chooses to change
            // the password.
            ApplyAsteriskPasswordPlaceholder();

            GroupBox extensions = CreateSection(this.panelAsterisk, "settingsAsteriskExtensionsGroup", "Extensions", contentX, 254, sectionWidth, 204);
            // chkEnExt is restyled from the designer's "En." checkbox into the standard "Use
            // Settings Extensions" checkbox. StyleStandardCheckBox detaches any switch painting.
            CheckBox useSettingsExtensions = PlaceStandardCheckbox(extensions, this.chkEnExt, "Use Settings Extensions", SettingsContentLeft, 30, 210);
            SetEnvToolTip(this.chkEnExt, "A_C2C_EXT", "When this is off, Extension 1 is loaded from this variable.");
            SetEnvToolTip(useSettingsExtensions, "A_C2C_EXT", "When this is off, Extension 1 is loaded from this variable.");
            HideSourceLabel(this.lblExtensionsSource);
            PlaceTextRow(extensions, this.lblExtNum, this.txtExt, 66, "Extension 1", true);
            SetEnvToolTip(this.lblExtNum, "A_C2C_EXT", "When Use Settings Extensions is off, this value comes from this variable.");
            SetEnvToolTip(this.txtExt, "A_C2C_EXT", "When Use Settings Extensions is off, this value comes from this variable.");
            PlaceTextRow(extensions, this.lblExt2Num, this.txtExt2, 98, "Extension 2", true);
            PlaceTextRow(extensions, this.lblExt3Num, this.txtExt3, 130, "Extension 3", true);
            PlaceTextRow(extensions, this.lblExt4Num, this.txtExt4, 162, "Extension 4", true);
            ApplyAsteriskExtensionTabOrder();
            RefreshAsteriskExtensionModeHint();
        }

        /// <summary>
        /// Tab order inside the extensions card runs through the four boxes first and reaches the
        /// checkbox last, even though the checkbox is drawn above them.
        /// </summary>
        private void ApplyAsteriskExtensionTabOrder()
        {
            this.txtExt.TabIndex = 0;
            this.txtExt2.TabIndex = 1;
            this.txtExt3.TabIndex = 2;
            this.txtExt4.TabIndex = 3;
            this.chkEnExt.TabIndex = 4;
        }

        /// <summary>
        /// Takes the resolved snapshot and the settings file. For each source, the local value goes
        /// into the AtOpen fields and the effective value into the control. A null source falls
        /// back to Settings.Default. ApplySourceModeState runs last, so the Change checkboxes and
        /// the environment or local choice have the final say over what each field shows.
        /// </summary>
        private void LoadAsteriskSettingsFields()
        {
            AsteriskSettingsSnapshot snapshot = AsteriskSettingsService.GetSettingsSnapshot();
            AsteriskSettingsFile config = AsteriskSettingsFileStore.LoadOrCreate();
            UnifiedConfigService.LoadCurrentConfigForDiagnostics();
            localCrmUrlAtOpen = snapshot.CrmUrlSource == null ? Settings.Default.CRMURL : snapshot.CrmUrlSource.LocalValue;
            localStartCrmAtOpen = snapshot.StartCrmSource == null ? Settings.Default.startCRM : snapshot.StartCrmSource.LocalValue;
            localUseOutlookAtOpen = snapshot.UseOutlookSource == null ? Settings.Default.useOutlook : snapshot.UseOutlookSource.LocalValue;
            localAsteriskHostAtOpen = snapshot.HostSource == null ? Settings.Default.asteriskHost : snapshot.HostSource.LocalValue;
            localAsteriskProtocolAtOpen = snapshot.ProtocolSource == null ? Settings.Default.asteriskProtocol : snapshot.ProtocolSource.LocalValue;
            LoadLocalExtensionsAtOpen(config);
            // Overwrites localAsteriskHostAtOpen and localAsteriskProtocolAtOpen with the values
            // from the file when the file is available.
            CaptureAsteriskSettingsOpenSnapshot(config);
            environmentExtensionAtOpen = snapshot.EnvironmentExtension;
            this.txtCRMURL.Text = snapshot.CrmUrlSource == null ? Settings.Default.CRMURL : snapshot.CrmUrlSource.Value;
            this.chkEnCRM.Checked = snapshot.StartCrmSource == null ? Settings.Default.startCRM : snapshot.StartCrmSource.Value;
            this.cbUseOutlook.Checked = snapshot.UseOutlookSource == null ? Settings.Default.useOutlook : snapshot.UseOutlookSource.Value;
            // Host, port and username come from the snapshot's effective values.
            // ApplySourceModeState then rewrites the host from the environment or the local value,
            // according to its Change checkbox.
            this.txtAsteriskHost.Text = snapshot.Host;
            this.txtAsteriskPort.Text = snapshot.Port;
            SelectAsteriskProtocol(snapshot.Protocol);
            this.txtAsteriskUsername.Text = snapshot.AmiUsername;
            ApplyAsteriskPasswordPlaceholder();
            ApplySourceModeState(snapshot);
            RefreshAsteriskExtensionModeHint();
        }

        /// <summary>
        /// A blank stored history count is recorded as "100", and other values are trimmed. The
        /// startup state is read from the toggle, which RefreshStartupToggleFromSystem has already
        /// set.
        /// </summary>
        private void CaptureBaseSettingsOpenSnapshot()
        {
            crmUrlSourceModeAtOpen = Settings.Default.crmUrlSourceMode;
            crmStartOnCallSourceModeAtOpen = Settings.Default.crmStartOnCallSourceMode;
            showCrmContextMenuAtOpen = Settings.Default.enableContextMenu;
            searchPhonesAtOpen = Settings.Default.searchPhones;
            historyItemsAtOpen = String.IsNullOrWhiteSpace(Settings.Default.txtHistoryItems) ? "100" : Settings.Default.txtHistoryItems.Trim();
            startupEnabledAtOpen = chkStartWithWindows.Checked;
        }

        /// <summary>
        /// A refresh time of zero or less is recorded as "30", matching
        /// LoadOutlookControlsFromSettings.
        /// </summary>
        private void CaptureOutlookSettingsOpenSnapshot()
        {
            outlookUseOutlookSourceModeAtOpen = Settings.Default.outlookUseOutlookSourceMode;
            showFullNameAtOpen = Settings.Default.showFullName;
            showNicknameAtOpen = Settings.Default.showNickname;
            showMobileTelephoneAtOpen = Settings.Default.showMobileTelephone;
            showCompanyTelephoneAtOpen = Settings.Default.showCompanyTelephone;
            showHomeTelephoneAtOpen = Settings.Default.showHomeTelephone;
            showHomeTelephone2AtOpen = Settings.Default.showHomeTelephone2;
            showBusinessTelephoneAtOpen = Settings.Default.showBusinessTelephone;
            showBusinessTelephone2AtOpen = Settings.Default.showBusinessTelephone2;
            showOtherTelephoneAtOpen = Settings.Default.showOtherTelephone;
            showPrimaryTelephoneAtOpen = Settings.Default.showPrimaryTelephone;
            showCompanyNameAtOpen = Settings.Default.showCompanyName;
            showEmailAtOpen = Settings.Default.showEmail;
            enableOutlookAutoRefreshAtOpen = Settings.Default.enableOLRefresh;
            outlookRefreshMinutesAtOpen = Settings.Default.OLRefreshTime <= 0 ? "30" : Settings.Default.OLRefreshTime.ToString();
        }

        /// <summary>
        /// Records the stored server values either from the settings file or, when none is
        /// available, from Settings.Default. Defaults are filled in: SIP protocol, port 5038 and
        /// context "from-internal". Source modes are normalized, so later comparisons in
        /// SaveAsteriskSettingsFields work on canonical strings.
        /// </summary>
        private void CaptureAsteriskSettingsOpenSnapshot(AsteriskSettingsFile config)
        {
            if (config != null)
            {
                localAsteriskHostAtOpen = config.Host ?? String.Empty;
                asteriskHostSourceModeAtOpen = SettingSourceMode.Normalize(config.HostSourceMode);
                asteriskPortAtOpen = config.Port <= 0 ? DefaultAsteriskPort : config.Port.ToString();
                localAsteriskProtocolAtOpen = String.IsNullOrWhiteSpace(config.Protocol) ? "SIP" : config.Protocol;
                asteriskProtocolSourceModeAtOpen = SettingSourceMode.Normalize(config.ProtocolSourceMode);
                asteriskUsernameAtOpen = config.AmiUsername ?? String.Empty;
                asteriskContextAtOpen = String.IsNullOrWhiteSpace(config.Context) ? "from-internal" : config.Context;
            }
            else
            {
                localAsteriskHostAtOpen = Settings.Default.asteriskHost ?? String.Empty;
                asteriskHostSourceModeAtOpen = SettingSourceMode.Normalize(Settings.Default.asteriskHostSourceMode);
                asteriskPortAtOpen = String.IsNullOrWhiteSpace(Settings.Default.asteriskPort) ? DefaultAsteriskPort : Settings.Default.asteriskPort;
                localAsteriskProtocolAtOpen = String.IsNullOrWhiteSpace(Settings.Default.asteriskProtocol) ? "SIP" : Settings.Default.asteriskProtocol;
                asteriskProtocolSourceModeAtOpen = SettingSourceMode.Normalize(Settings.Default.asteriskProtocolSourceMode);
                asteriskUsernameAtOpen = Settings.Default.asteriskAmiUsername ?? String.Empty;
                asteriskContextAtOpen = String.IsNullOrWhiteSpace(Settings.Default.asteriskContext) ? "from-internal" : Settings.Default.asteriskContext;
            }
            // True only when a file exists and either its flag or its extensions source mode says
            // local. Without a file the recorded state is false.
            useSettingsExtensionsAtOpen = config != null && (config.UseSettingsExtensions || SettingSourceMode.IsLocal(config.ExtensionsSourceMode));
        }

        /// <summary>
        /// Loads the settings file and changes only the fields the user dirtied, collecting their
        /// names. The file is saved once, with a reason built from those names, for example
        /// "settings-asterisk-tab-save-Host-Port". Returns false only when password editing was
        /// turned on but the box is blank; nothing is written in that case.
        /// </summary>
        private Boolean SaveAsteriskSettingsFields()
        {
            String hostMode = chkUseLocalAsteriskHost.Checked ? "Local" : "Environment";
            String protocolMode = chkUseLocalAsteriskProtocol.Checked ? "Local" : "Environment";
            AsteriskSettingsFile config = AsteriskSettingsFileStore.LoadOrCreate();
            List<String> changedFields = new List<String>();

            // Source mode is written when its checkbox was toggled, or when the checkbox no longer
            // matches the mode read at open. That keeps the file consistent with what the dialog
            // displayed.
            if (AsteriskFieldChanged("HostSourceMode") || !StringEquals(hostMode, asteriskHostSourceModeAtOpen))
            {
                config.HostSourceMode = hostMode;
                changedFields.Add("HostSourceMode");
            }
            // When the host is in environment mode with the variable present, the stored local
            // value is written back instead of the displayed environment value. The environment
            // value is never copied into the local file.
            if (AsteriskFieldChanged("Host") || AsteriskFieldChanged("HostSourceMode"))
            {
                config.Host = ShouldSaveTextControlAsLocal(chkUseLocalAsteriskHost, "A_C2C_IP") ? txtAsteriskHost.Text.Trim() : localAsteriskHostAtOpen;
                changedFields.Add("Host");
            }
            if (AsteriskFieldChanged("Port"))
            {
                // Port text that is not a positive integer, such as "0", "-1" or empty, is stored
                // as 5038.
                config.Port = ParsePositiveInt(txtAsteriskPort.Text, 5038);
                changedFields.Add("Port");
            }
            if (AsteriskFieldChanged("ProtocolSourceMode") || !StringEquals(protocolMode, asteriskProtocolSourceModeAtOpen))
            {
                config.ProtocolSourceMode = protocolMode;
                changedFields.Add("ProtocolSourceMode");
            }
            if (AsteriskFieldChanged("Protocol") || AsteriskFieldChanged("ProtocolSourceMode"))
            {
                // Follows the same rule as the host: in environment mode, the local protocol
                // captured earlier is kept rather than the environment value.
                config.Protocol = ShouldSaveTextControlAsLocal(chkUseLocalAsteriskProtocol, "A_C2C_PROTOCOL") ? GetSelectedAsteriskProtocol() : localAsteriskProtocolAtOpen;
                changedFields.Add("Protocol");
            }
            if (AsteriskFieldChanged("AmiUsername"))
            {
                config.AmiUsername = txtAsteriskUsername.Text.Trim();
                changedFields.Add("AmiUsername");
            }
            // The flag and the mode string are always written together, "Local" when checked and
            // "Environment" otherwise, so they cannot disagree in the file.
            if (AsteriskFieldChanged("UseSettingsExtensions") || chkEnExt.Checked != useSettingsExtensionsAtOpen)
            {
                config.UseSettingsExtensions = chkEnExt.Checked;
                config.ExtensionsSourceMode = chkEnExt.Checked ? "Local" : "Environment";
                changedFields.Add("UseSettingsExtensions");
                changedFields.Add("ExtensionsSourceMode");
            }
            String[] extensionValues = new String[]
            {
                txtExt.Text.Trim(),
                txtExt2.Text.Trim(),
                txtExt3.Text.Trim(),
                txtExt4.Text.Trim()
            };
            // Each extension slot is written only if its own box was edited. Untouched slots keep
            // whatever the file already holds.
            ApplyDirtyExtensionValue(config, extensionValues, 0, "Extension1", changedFields);
            ApplyDirtyExtensionValue(config, extensionValues, 1, "Extension2", changedFields);
            ApplyDirtyExtensionValue(config, extensionValues, 2, "Extension3", changedFields);
            ApplyDirtyExtensionValue(config, extensionValues, 3, "Extension4", changedFields);
            // Blank input here is refused with a warning, and the method returns before the file
            // is saved.
            if (asteriskPasswordChangeEnabled)
            {
                String password = txtAsteriskPassword.Text;
                if (String.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show(
                        "AMI password was not changed. Enter a new password or close Settings without saving.",
                        "AMI password",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    txtAsteriskPassword.Focus();
                    return false;
                }

                AsteriskSecretStore.SavePassword(password);
                changedFields.Add("AmiPasswordSaved");
            }
            // Restore Default stores the password directly and only marks the field dirty. Adding
            // the name here makes that case still trigger a file save.
            if (AsteriskFieldChanged("AmiPasswordSaved") && !changedFields.Contains("AmiPasswordSaved", StringComparer.OrdinalIgnoreCase))
            {
                changedFields.Add("AmiPasswordSaved");
            }

            // The saved-password flag is always refreshed from the secret store, but it reaches
            // disk only when at least one field changed.
            config.AmiPasswordSaved = AsteriskSecretStore.HasStoredPassword();
            if (changedFields.Count > 0)
            {
                // Records the current A_C2C_EXT value whenever the file is written.
                config.EnvironmentExtensionLastSeen = Copy2CallEnvironmentService.ReadEnvVar("A_C2C_EXT");
                AsteriskSettingsFileStore.Save(config, "settings-asterisk-tab-save-" + String.Join("-", changedFields.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()));
            }
            else
            {
                StartupDiagnostic.Log("asterisk_settings_save_skipped", "reason=no-dirty-asterisk-fields");
            }
            // Reseeds Settings.Default from the new file and returns the password box to
            // placeholder mode.
            AsteriskSettingsService.SeedUserSettingsFromCurrentSources();
            ApplyAsteriskPasswordPlaceholder();
            RefreshAsteriskExtensionModeHint();
            return true;
        }

        /// <summary>
        /// Lookup ignores case because the set uses OrdinalIgnoreCase.
        /// </summary>
        private Boolean AsteriskFieldChanged(String fieldName)
        {
            return dirtyAsteriskFields.Contains(fieldName);
        }

        /// <summary>
        /// Field names use the settings-file property names. MarkDirtyAsteriskField and
        /// RestoreDefaultAmiConnectionValues only ever add names to this set.
        /// </summary>
        private readonly HashSet<String> dirtyAsteriskFields = new HashSet<String>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pads the stored list to four entries so slots 0 to 3 always exist, then replaces just
        /// one slot. For example, stored ["101"] with Extension3 edited to "303" becomes ["101",
        /// "", "303", ""].
        /// </summary>
        private void ApplyDirtyExtensionValue(AsteriskSettingsFile config, String[] extensionValues, Int32 index, String fieldName, List<String> changedFields)
        {
            if (!AsteriskFieldChanged(fieldName))
            {
                return;
            }

            List<String> extensions = config.GetExtensionValues();
            while (extensions.Count < 4)
            {
                extensions.Add(String.Empty);
            }

            extensions[index] = extensionValues[index];
            config.SetExtensionValues(extensions);
            changedFields.Add(fieldName);
        }

        /// <summary>
        /// Clears all four slots first, then copies at most four stored values, with null treated
        /// as empty. Stored values beyond the fourth are ignored.
        /// </summary>
        private void LoadLocalExtensionsAtOpen(AsteriskSettingsFile config)
        {
            for (Int32 index = 0; index < localExtensionsAtOpen.Length; index++)
            {
                localExtensionsAtOpen[index] = String.Empty;
            }

            if (config != null)
            {
                List<String> extensions = config.GetExtensionValues();
                for (Int32 index = 0; index < localExtensionsAtOpen.Length && index < extensions.Count; index++)
                {
                    localExtensionsAtOpen[index] = extensions[index] ?? String.Empty;
                }
            }
        }

        /// <summary>
        /// Sets each Change checkbox from its source's stored mode; a missing source leaves it
        /// unchecked. It then reapplies every field's display state. The flag blocks the change
        /// handlers, and the finally clause resets it even if an apply step throws.
        /// </summary>
        private void ApplySourceModeState(AsteriskSettingsSnapshot snapshot)
        {
            loadingSourceModeState = true;
            try
            {
                chkUseLocalCrmUrl.Checked = snapshot.CrmUrlSource != null && SettingSourceMode.IsLocal(snapshot.CrmUrlSource.SourceMode);
                chkUseLocalStartCrm.Checked = snapshot.StartCrmSource != null && SettingSourceMode.IsLocal(snapshot.StartCrmSource.SourceMode);
                chkUseLocalAsteriskHost.Checked = snapshot.HostSource != null && SettingSourceMode.IsLocal(snapshot.HostSource.SourceMode);
                chkUseLocalAsteriskProtocol.Checked = snapshot.ProtocolSource != null && SettingSourceMode.IsLocal(snapshot.ProtocolSource.SourceMode);
                chkUseLocalUseOutlook.Checked = snapshot.UseOutlookSource != null && SettingSourceMode.IsLocal(snapshot.UseOutlookSource.SourceMode);
                // chkEnExt takes the extensions source mode, so "Use Settings Extensions" is
                // checked only when that mode is local.
                chkEnExt.Checked = snapshot.ExtensionSource != null && SettingSourceMode.IsLocal(snapshot.ExtensionSource.SourceMode);

                ApplyCrmUrlSourceModeState();
                ApplyStartCrmSourceModeState();
                ApplyUseOutlookSourceModeState();
                ApplyAsteriskHostSourceModeState();
                ApplyAsteriskProtocolSourceModeState();
                ApplyExtensionSourceModeState();
            }
            finally
            {
                loadingSourceModeState = false;
            }
        }

        /// <summary>
        /// Reacts only to user clicks on a Change checkbox. It saves the local value if the user is
        /// leaving local mode, then refreshes only the field that checkbox controls.
        /// </summary>
        private void SourceModeToggleChanged(Object sender, EventArgs e)
        {
            if (loadingSourceModeState)
            {
                return;
            }

            CaptureLocalSourceModeValueBeforeRefresh(sender);

            if (sender == chkUseLocalCrmUrl)
            {
                ApplyCrmUrlSourceModeState();
            }
            else if (sender == chkUseLocalStartCrm)
            {
                ApplyStartCrmSourceModeState();
            }
            else if (sender == chkUseLocalAsteriskHost)
            {
                ApplyAsteriskHostSourceModeState();
            }
            else if (sender == chkUseLocalAsteriskProtocol)
            {
                ApplyAsteriskProtocolSourceModeState();
            }
            else if (sender == chkUseLocalUseOutlook)
            {
                ApplyUseOutlookSourceModeState();
            }
        }

        /// <summary>
        /// Runs before the refresh replaces the field with the environment value, while the box
        /// still shows what the user had locally. For example, if the user types a URL and then
        /// unchecks Change, the typed URL is kept in localCrmUrlAtOpen. The box shows the
        /// environment value, and re-checking brings the typed URL back.
        /// </summary>
        private void CaptureLocalSourceModeValueBeforeRefresh(Object sender)
        {
            if (sender == chkUseLocalCrmUrl && !chkUseLocalCrmUrl.Checked)
            {
                localCrmUrlAtOpen = txtCRMURL.Text.Trim();
            }
            else if (sender == chkUseLocalStartCrm && !chkUseLocalStartCrm.Checked)
            {
                localStartCrmAtOpen = chkEnCRM.Checked;
            }
            else if (sender == chkUseLocalAsteriskHost && !chkUseLocalAsteriskHost.Checked)
            {
                localAsteriskHostAtOpen = txtAsteriskHost.Text.Trim();
            }
            else if (sender == chkUseLocalAsteriskProtocol && !chkUseLocalAsteriskProtocol.Checked)
            {
                localAsteriskProtocolAtOpen = GetSelectedAsteriskProtocol();
            }
            else if (sender == chkUseLocalUseOutlook && !chkUseLocalUseOutlook.Checked)
            {
                localUseOutlookAtOpen = cbUseOutlook.Checked;
            }
        }

        /// <summary>
        /// Maps every editable control to the section it belongs to. Start with Windows has its own
        /// handler because that section's flag compares against the open state instead of latching.
        /// The protocol buttons are not listed; AsteriskProtocolButton_Click calls
        /// MarkAsteriskSettingsChanged itself.
        /// </summary>
        private void InitializeSettingsChangeTracking()
        {
            txtCRMURL.TextChanged += MarkBaseSettingsChanged;
            chkEnCRM.CheckedChanged += MarkBaseSettingsChanged;
            chkShowCrmContextMenu.CheckedChanged += MarkBaseSettingsChanged;
            cbSearchPhone.CheckedChanged += MarkBaseSettingsChanged;
            txtHistoryItems.TextChanged += MarkBaseSettingsChanged;
            chkStartWithWindows.CheckedChanged += MarkStartupSettingsChanged;
            chkUseLocalCrmUrl.CheckedChanged += MarkBaseSettingsChanged;
            chkUseLocalStartCrm.CheckedChanged += MarkBaseSettingsChanged;

            cbUseOutlook.CheckedChanged += MarkOutlookSettingsChanged;
            chkUseLocalUseOutlook.CheckedChanged += MarkOutlookSettingsChanged;
            cbFullName.CheckedChanged += MarkOutlookSettingsChanged;
            cbNickName.CheckedChanged += MarkOutlookSettingsChanged;
            cbMobilePhone.CheckedChanged += MarkOutlookSettingsChanged;
            cbHomePhone.CheckedChanged += MarkOutlookSettingsChanged;
            cbHomePhone2.CheckedChanged += MarkOutlookSettingsChanged;
            cbWorkPhone.CheckedChanged += MarkOutlookSettingsChanged;
            cbWorkPhone2.CheckedChanged += MarkOutlookSettingsChanged;
            cbOtherPhone.CheckedChanged += MarkOutlookSettingsChanged;
            cbPrimaryPhone.CheckedChanged += MarkOutlookSettingsChanged;
            cbCompanyPhone.CheckedChanged += MarkOutlookSettingsChanged;
            cbCompany.CheckedChanged += MarkOutlookSettingsChanged;
            cbEmail.CheckedChanged += MarkOutlookSettingsChanged;
            cbOutlookAuto.CheckedChanged += MarkOutlookSettingsChanged;
            tbOLRefreshTime.TextChanged += MarkOutlookSettingsChanged;

            txtAsteriskHost.TextChanged += MarkAsteriskSettingsChanged;
            txtAsteriskPort.TextChanged += MarkAsteriskSettingsChanged;
            txtAsteriskUsername.TextChanged += MarkAsteriskSettingsChanged;
            txtAsteriskPassword.TextChanged += MarkAsteriskSettingsChanged;
            txtExt.TextChanged += MarkAsteriskSettingsChanged;
            txtExt2.TextChanged += MarkAsteriskSettingsChanged;
            txtExt3.TextChanged += MarkAsteriskSettingsChanged;
            txtExt4.TextChanged += MarkAsteriskSettingsChanged;
            chkUseLocalAsteriskHost.CheckedChanged += MarkAsteriskSettingsChanged;
            chkUseLocalAsteriskProtocol.CheckedChanged += MarkAsteriskSettingsChanged;
            chkEnExt.CheckedChanged += MarkAsteriskSettingsChanged;
        }

        /// <summary>
        /// Latches: any change sets the flag, even if the user later restores the original value.
        /// </summary>
        private void MarkBaseSettingsChanged(Object sender, EventArgs e)
        {
            if (!settingsChangeTrackingEnabled || settingsInitializationInProgress || loadingSourceModeState)
            {
                return;
            }

            baseSettingsChangedByUser = true;
        }

        /// <summary>
        /// Recomputed on every change, so toggling back to the open state clears the flag and the
        /// shortcut is left alone.
        /// </summary>
        private void MarkStartupSettingsChanged(Object sender, EventArgs e)
        {
            if (!settingsChangeTrackingEnabled || settingsInitializationInProgress || loadingSourceModeState)
            {
                return;
            }

            startupSettingsChangedByUser = chkStartWithWindows.Checked != startupEnabledAtOpen;
        }

        private void MarkOutlookSettingsChanged(Object sender, EventArgs e)
        {
            if (!settingsChangeTrackingEnabled || settingsInitializationInProgress || loadingSourceModeState)
            {
                return;
            }

            outlookSettingsChangedByUser = true;
        }

        /// <summary>
        /// Password text changes count only in editing mode, because
        /// ApplyAsteriskPasswordPlaceholder rewrites that text by code.
        /// </summary>
        private void MarkAsteriskSettingsChanged(Object sender, EventArgs e)
        {
            if (!settingsChangeTrackingEnabled || settingsInitializationInProgress || loadingSourceModeState)
            {
                return;
            }

            if (sender == txtAsteriskPassword && !asteriskPasswordChangeEnabled)
            {
                return;
            }

            MarkDirtyAsteriskField(sender);
            asteriskSettingsChangedByUser = true;
        }

        /// <summary>
        /// Translates the sending control into the settings-file field name it edits. A sender not
        /// listed here adds no field, but still sets asteriskSettingsChangedByUser in the caller.
        /// </summary>
        private void MarkDirtyAsteriskField(Object sender)
        {
            if (sender == txtAsteriskHost)
            {
                dirtyAsteriskFields.Add("Host");
            }
            else if (sender == chkUseLocalAsteriskHost)
            {
                dirtyAsteriskFields.Add("HostSourceMode");
            }
            else if (sender == txtAsteriskPort)
            {
                dirtyAsteriskFields.Add("Port");
            }
            else if (sender == btnAsteriskProtocolSip || sender == btnAsteriskProtocolPjsip)
            {
                dirtyAsteriskFields.Add("Protocol");
            }
            else if (sender == chkUseLocalAsteriskProtocol)
            {
                dirtyAsteriskFields.Add("ProtocolSourceMode");
            }
            else if (sender == txtAsteriskUsername)
            {
                dirtyAsteriskFields.Add("AmiUsername");
            }
            else if (sender == txtAsteriskPassword)
            {
                dirtyAsteriskFields.Add("AmiPasswordSaved");
            }
            else if (sender == chkEnExt)
            {
                dirtyAsteriskFields.Add("UseSettingsExtensions");
            }
            else if (sender == txtExt)
            {
                dirtyAsteriskFields.Add("Extension1");
            }
            else if (sender == txtExt2)
            {
                dirtyAsteriskFields.Add("Extension2");
            }
            else if (sender == txtExt3)
            {
                dirtyAsteriskFields.Add("Extension3");
            }
            else if (sender == txtExt4)
            {
                dirtyAsteriskFields.Add("Extension4");
            }
        }

        /// <summary>
        /// Passes lblCRMURL as an extra control, so the label also receives the environment
        /// tooltip.
        /// </summary>
        private void ApplyCrmUrlSourceModeState()
        {
            ApplyTextSourceModeState(
                txtCRMURL,
                chkUseLocalCrmUrl,
                lblCrmUrlSource,
                "A_C2C_ADDR",
                localCrmUrlAtOpen,
                null,
                lblCRMURL);
        }

        /// <summary>
        /// Uses the Boolean path, which requires the environment text to parse as yes or no before
        /// it is used.
        /// </summary>
        private void ApplyStartCrmSourceModeState()
        {
            ApplyBoolSourceModeState(chkEnCRM, chkUseLocalStartCrm, lblStartCrmSource, "A_C2C_START_CRM", localStartCrmAtOpen);
        }

        /// <summary>
        /// Unlike the other fields, this Change box always stays visible. When A_C2C_USE_OL is
        /// missing or unparseable, the box is checked silently and disabled. For example, a value
        /// of "maybe" leaves the box checked and greyed, with the switch enabled and showing the
        /// local value.
        /// </summary>
        private void ApplyUseOutlookSourceModeState()
        {
            Copy2CallEnvironmentReadResult env = Copy2CallEnvironmentService.ReadEnvVarWithSource("A_C2C_USE_OL");
            Boolean envValue = false;
            Boolean hasValidEnvironmentValue = env.Present && TryParseEnvBool(env.Value, out envValue);
            Boolean useEnvironment = hasValidEnvironmentValue && !chkUseLocalUseOutlook.Checked;
            if (!hasValidEnvironmentValue)
            {
                SetSourceModeCheckBoxCheckedSilently(chkUseLocalUseOutlook, true);
            }
            SetSourceModeToggleVisibility(chkUseLocalUseOutlook, true, hasValidEnvironmentValue);
            // When this runs after a user toggle, the resulting CheckedChanged on cbUseOutlook
            // also writes Settings.Default.useOutlook. If the value becomes true, it can start
            // loading the account lists.
            cbUseOutlook.Checked = useEnvironment ? envValue : localUseOutlookAtOpen;
            SetActualToggleEnabled(cbUseOutlook, !useEnvironment);
            lblUseOutlookSource.Text = BuildSourceLabel(useEnvironment, env);
            ApplyEnvironmentToolTip("A_C2C_USE_OL", useEnvironment, cbUseOutlook, chkUseLocalUseOutlook);
            UpdateOutlookAvailabilityMessage();
        }

        private void ApplyAsteriskHostSourceModeState()
        {
            ApplyTextSourceModeState(
                txtAsteriskHost,
                chkUseLocalAsteriskHost,
                lblAsteriskHostSource,
                "A_C2C_IP",
                localAsteriskHostAtOpen,
                null,
                lblAsteriskHost);
        }

        /// <summary>
        /// In environment mode, both protocol buttons are disabled and show the environment value.
        /// The option labels are restyled after Enabled is set, because StyleProtocolButton colours
        /// by the enabled state. The restyle inside SelectAsteriskProtocol ran before that change.
        /// </summary>
        private void ApplyAsteriskProtocolSourceModeState()
        {
            Copy2CallEnvironmentReadResult env = Copy2CallEnvironmentService.ReadEnvVarWithSource("A_C2C_PROTOCOL");
            Boolean useEnvironment = env.Present && !chkUseLocalAsteriskProtocol.Checked;
            SetSourceModeToggleAvailability(chkUseLocalAsteriskProtocol, env.Present);

            SelectAsteriskProtocol(useEnvironment ? env.Value : localAsteriskProtocolAtOpen);
            btnAsteriskProtocolSip.Enabled = !useEnvironment;
            btnAsteriskProtocolPjsip.Enabled = !useEnvironment;
            UpdateAsteriskProtocolOptionLabels();
            lblAsteriskProtocolSource.Text = BuildSourceLabel(useEnvironment, env);
            ApplyEnvironmentToolTip("A_C2C_PROTOCOL", useEnvironment, lblAsteriskProtocol, btnAsteriskProtocolSip, btnAsteriskProtocolPjsip, chkUseLocalAsteriskProtocol);
        }

        /// <summary>
        /// The extension boxes stay editable in both modes. Their text is loaded from the file only
        /// during ApplySourceModeState. When the user toggles Use Settings Extensions later, the
        /// typed values are therefore not overwritten.
        /// </summary>
        private void ApplyExtensionSourceModeState()
        {
            Copy2CallEnvironmentReadResult env = Copy2CallEnvironmentService.ReadEnvVarWithSource("A_C2C_EXT");
            Boolean useEnvironment = env.Present && !chkEnExt.Checked;
            txtExt.Enabled = true;
            txtExt2.Enabled = true;
            txtExt3.Enabled = true;
            txtExt4.Enabled = true;
            if (loadingSourceModeState)
            {
                txtExt.Text = localExtensionsAtOpen[0] ?? String.Empty;
                txtExt2.Text = localExtensionsAtOpen[1] ?? String.Empty;
                txtExt3.Text = localExtensionsAtOpen[2] ?? String.Empty;
                txtExt4.Text = localExtensionsAtOpen[3] ?? String.Empty;
            }
            lblExtensionsSource.Text = BuildSourceLabel(useEnvironment, env);
            ApplyEnvironmentToolTip("A_C2C_EXT", useEnvironment, chkEnExt, lblExtNum, txtExt, txtExt2, txtExt3, txtExt4);
        }

        /// <summary>
        /// Shared logic for text fields. The environment value is shown and the box disabled only
        /// when the variable is present and Change is unchecked; otherwise the local value is shown
        /// and editable. Change is visible only when the variable exists. When this runs after a
        /// user toggle, assigning Text fires TextChanged, so the field is also marked dirty.
        /// </summary>
        private void ApplyTextSourceModeState(TextBox textBox, CheckBox useLocalToggle, Label sourceLabel, String envName, String localValue, Func<String, String> normalizeValue, params Control[] additionalToolTipControls)
        {
            Copy2CallEnvironmentReadResult env = Copy2CallEnvironmentService.ReadEnvVarWithSource(envName);
            Boolean useEnvironment = env.Present && !useLocalToggle.Checked;
            String value = useEnvironment ? env.Value : localValue ?? String.Empty;
            SetSourceModeToggleAvailability(useLocalToggle, env.Present);
            textBox.Text = normalizeValue == null ? value : normalizeValue(value);
            textBox.Enabled = !useEnvironment;
            sourceLabel.Text = BuildSourceLabel(useEnvironment, env);
            List<Control> toolTipControls = new List<Control> { textBox, useLocalToggle };
            if (additionalToolTipControls != null)
            {
                toolTipControls.AddRange(additionalToolTipControls);
            }
            ApplyEnvironmentToolTip(envName, useEnvironment, toolTipControls.ToArray());
        }

        /// <summary>
        /// An environment value that does not parse as yes or no is ignored, and the local value
        /// stays editable. The Change box is still shown whenever the variable exists.
        /// </summary>
        private void ApplyBoolSourceModeState(CheckBox valueToggle, CheckBox useLocalToggle, Label sourceLabel, String envName, Boolean localValue)
        {
            Copy2CallEnvironmentReadResult env = Copy2CallEnvironmentService.ReadEnvVarWithSource(envName);
            Boolean parsed = false;
            Boolean useEnvironment = env.Present && TryParseEnvBool(env.Value, out parsed) && !useLocalToggle.Checked;
            SetSourceModeToggleAvailability(useLocalToggle, env.Present);
            valueToggle.Checked = useEnvironment ? parsed : localValue;
            SetActualToggleEnabled(valueToggle, !useEnvironment);
            sourceLabel.Text = BuildSourceLabel(useEnvironment, env);
            ApplyEnvironmentToolTip(envName, useEnvironment, valueToggle, useLocalToggle);
        }

        /// <summary>
        /// Also greys or restores every caption label whose Tag points at this toggle, which
        /// PlaceToggle and PlaceFieldToggle set up.
        /// </summary>
        private void SetActualToggleEnabled(CheckBox valueToggle, Boolean enabled)
        {
            valueToggle.Enabled = enabled;
            valueToggle.Invalidate();

            Control parent = valueToggle.Parent;
            if (parent == null)
            {
                return;
            }

            foreach (Control control in parent.Controls)
            {
                Label caption = control as Label;
                if (caption != null && caption.Tag == valueToggle)
                {
                    caption.ForeColor = enabled ? SettingsDarkBlue : SettingsMutedText;
                }
            }
        }

        /// <summary>
        /// Without an environment value there is nothing to switch between, so the Change box is
        /// hidden and disabled.
        /// </summary>
        private void SetSourceModeToggleAvailability(CheckBox toggle, Boolean hasEnvironmentValue)
        {
            SetSourceModeToggleVisibility(toggle, hasEnvironmentValue, hasEnvironmentValue);
        }

        /// <summary>
        /// Also applies to a caption label stored in the checkbox's Tag, when one is present.
        /// </summary>
        private void SetSourceModeToggleVisibility(CheckBox toggle, Boolean visible, Boolean enabled)
        {
            toggle.Visible = visible;
            toggle.Enabled = enabled;

            Label caption = toggle.Tag as Label;
            if (caption != null)
            {
                caption.Visible = visible;
                caption.Enabled = enabled;
            }
        }

        /// <summary>
        /// Restores the previous flag value rather than false, so a call nested inside
        /// ApplySourceModeState leaves that method's suppression in place.
        /// </summary>
        private void SetSourceModeCheckBoxCheckedSilently(CheckBox checkBox, Boolean checkedValue)
        {
            if (checkBox.Checked == checkedValue)
            {
                return;
            }

            Boolean previous = loadingSourceModeState;
            loadingSourceModeState = true;
            try
            {
                checkBox.Checked = checkedValue;
            }
            finally
            {
                loadingSourceModeState = previous;
            }
        }

        /// <summary>
        /// Always returns an empty string. The source labels it feeds are hidden anyway.
        /// </summary>
        private String BuildSourceLabel(Boolean useEnvironment, Copy2CallEnvironmentReadResult env)
        {
            return String.Empty;
        }

        /// <summary>
        /// Null entries are skipped and duplicates are set once. Tagged caption labels get the same
        /// text, so hovering a switch's caption shows it too.
        /// </summary>
        private void ApplyEnvironmentToolTip(String variableName, Boolean useEnvironment, params Control[] controls)
        {
            String toolTip = BuildEnvironmentToolTip(variableName, useEnvironment);
            if (controls == null)
            {
                return;
            }

            foreach (Control control in controls.Where(c => c != null).Distinct())
            {
                settingsToolTip.SetToolTip(control, toolTip);
                ApplyToolTipToToggleCaption(control, toolTip);
            }
        }

        /// <summary>
        /// Produces one line each for the variable name, the source, the masked value, any other
        /// scopes and the mode. This replaces the static text that SetEnvToolTip set earlier on the
        /// same controls.
        /// </summary>
        private String BuildEnvironmentToolTip(String variableName, Boolean useEnvironment)
        {
            Copy2CallEnvironmentReadResult env = Copy2CallEnvironmentService.ReadEnvVarWithSource(variableName);
            List<String> parts = new List<String>();
            parts.Add(variableName);
            parts.Add("Source: " + (env.Present ? env.SourceLabel : "not found"));

            if (env.Present)
            {
                parts.Add("Value: " + Copy2CallEnvironmentService.MaskValueForLog(variableName, env.Value));
                String otherScopes = BuildOtherEnvironmentScopesText(variableName, env.Source);
                if (!String.IsNullOrWhiteSpace(otherScopes))
                {
                    parts.Add("Other scopes: " + otherScopes);
                }
            }

            // Three cases: environment in use; variable present but overridden ("Local JSON
            // override"); variable absent ("Local JSON").
            String mode = useEnvironment ? "Environment" : (env.Present ? "Local JSON override" : "Local JSON");
            parts.Add("Mode: " + mode);
            return String.Join("\r\n", parts);
        }

        /// <summary>
        /// Checks the Process, User and Machine scopes, skips the scope that supplied the effective
        /// value, and lists each other scope with a non-blank value. For example, an effective
        /// Process value plus a Machine value gives "Machine env".
        /// </summary>
        private String BuildOtherEnvironmentScopesText(String variableName, EnvironmentVariableTarget? effectiveSource)
        {
            List<String> scopes = new List<String>();
            foreach (EnvironmentVariableTarget target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
            {
                if (effectiveSource.HasValue && effectiveSource.Value == target)
                {
                    continue;
                }

                if (!String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(variableName, target)))
                {
                    scopes.Add(target.ToString() + " env");
                }
            }

            return String.Join(", ", scopes);
        }

        private void ApplyToolTipToToggleCaption(Control control, String text)
        {
            if (control == null || control.Parent == null)
            {
                return;
            }

            foreach (Control sibling in control.Parent.Controls)
            {
                Label caption = sibling as Label;
                if (caption != null && caption.Tag == control)
                {
                    settingsToolTip.SetToolTip(caption, text);
                }
            }
        }

        /// <summary>
        /// Matches on the first letter after trimming, ignoring case. "Yes", "y", "TRUE" and "t"
        /// are true. "No", "f" and "false" are false. Only exactly "1" or "0" match as digits, so
        /// "10" and "on" do not parse, and the method returns false.
        /// </summary>
        private Boolean TryParseEnvBool(String value, out Boolean parsed)
        {
            parsed = false;
            if (String.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            String trimmed = value.Trim();
            if (trimmed.StartsWith("y", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("t", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
            {
                parsed = true;
                return true;
            }

            if (trimmed.StartsWith("n", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("f", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
            {
                parsed = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the mode strings and values. In environment mode with the variable present, the
        /// local value is stored instead of the displayed environment value. A blank history count
        /// is saved as "100".
        /// </summary>
        private void SaveBaseSettingsFields()
        {
            String crmUrlMode = chkUseLocalCrmUrl.Checked ? "Local" : "Environment";
            String startCrmMode = chkUseLocalStartCrm.Checked ? "Local" : "Environment";

            Settings.Default.crmUrlSourceMode = crmUrlMode;
            Settings.Default.CRMURL = ShouldSaveTextControlAsLocal(chkUseLocalCrmUrl, "A_C2C_ADDR")
                ? txtCRMURL.Text.Trim()
                : localCrmUrlAtOpen;
            Settings.Default.crmStartOnCallSourceMode = startCrmMode;
            Settings.Default.startCRM = ShouldSaveBoolControlAsLocal(chkUseLocalStartCrm, "A_C2C_START_CRM")
                ? chkEnCRM.Checked
                : localStartCrmAtOpen;
            Settings.Default.enableContextMenu = chkShowCrmContextMenu.Checked;
            Settings.Default.searchPhones = cbSearchPhone.Checked;
            Settings.Default.txtHistoryItems = String.IsNullOrWhiteSpace(txtHistoryItems.Text) ? "100" : txtHistoryItems.Text.Trim();
        }

        /// <summary>
        /// When shouldPreserveSavedAccounts is false, the stored account list is rebuilt from the
        /// on-screen list without duplicates. The field selection is made usable before the
        /// checkboxes are copied. An unparseable refresh time is saved as 30.
        /// </summary>
        private void SaveOutlookSettingsFields(List<String> uiUsedAccounts, Boolean shouldPreserveSavedAccounts)
        {
            String useOutlookMode = chkUseLocalUseOutlook.Checked ? "Local" : "Environment";
            Settings.Default.outlookUseOutlookSourceMode = useOutlookMode;
            Settings.Default.useOutlook = ShouldSaveBoolControlAsLocal(chkUseLocalUseOutlook, "A_C2C_USE_OL") ? cbUseOutlook.Checked : localUseOutlookAtOpen;

            if (!shouldPreserveSavedAccounts)
            {
                Settings.Default.usedAccounts.Clear();

                foreach (string account in uiUsedAccounts)
                {
                    if (!Settings.Default.usedAccounts.Contains(account))
                    {
                        Settings.Default.usedAccounts.Add(account);
                    }
                }
            }

            EnsureUsableOutlookFieldSelection();
            Settings.Default.showFullName = cbFullName.Checked;
            Settings.Default.showNickname = cbNickName.Checked;
            Settings.Default.showMobileTelephone = cbMobilePhone.Checked;
            Settings.Default.showCompanyTelephone = cbCompanyPhone.Checked;
            Settings.Default.showHomeTelephone = cbHomePhone.Checked;
            Settings.Default.showHomeTelephone2 = cbHomePhone2.Checked;
            Settings.Default.showBusinessTelephone = cbWorkPhone.Checked;
            Settings.Default.showBusinessTelephone2 = cbWorkPhone2.Checked;
            Settings.Default.showOtherTelephone = cbOtherPhone.Checked;
            Settings.Default.showPrimaryTelephone = cbPrimaryPhone.Checked;
            Settings.Default.showCompanyName = cbCompany.Checked;
            Settings.Default.showEmail = cbEmail.Checked;
            Settings.Default.enableOLRefresh = cbOutlookAuto.Checked;
            Settings.Default.OLRefreshTime = Int32.TryParse(tbOLRefreshTime.Text, out Int32 outlookRefreshMinutes) ? outlookRefreshMinutes : 30;
        }

        /// <summary>
        /// Writes every base setting back to its value at open, including the local CRM values
        /// rather than anything taken from the environment.
        /// </summary>
        private void RestoreUntouchedBaseSettingsFromOpenSnapshot()
        {
            Settings.Default.crmUrlSourceMode = crmUrlSourceModeAtOpen;
            Settings.Default.CRMURL = localCrmUrlAtOpen ?? String.Empty;
            Settings.Default.crmStartOnCallSourceMode = crmStartOnCallSourceModeAtOpen;
            Settings.Default.startCRM = localStartCrmAtOpen;
            Settings.Default.enableContextMenu = showCrmContextMenuAtOpen;
            Settings.Default.searchPhones = searchPhonesAtOpen;
            Settings.Default.txtHistoryItems = String.IsNullOrWhiteSpace(historyItemsAtOpen) ? "100" : historyItemsAtOpen;
            StartupDiagnostic.Log("settings_base_preserved_on_cross_tab_save", "reason=baseSectionNotChanged");
        }

        /// <summary>
        /// Rebuilds the used accounts from the open snapshot, skipping blanks and duplicates, and
        /// restores every field switch and the refresh time. An unparseable refresh time becomes
        /// 30.
        /// </summary>
        private void RestoreUntouchedOutlookSettingsFromOpenSnapshot()
        {
            Settings.Default.outlookUseOutlookSourceMode = outlookUseOutlookSourceModeAtOpen;
            Settings.Default.useOutlook = localUseOutlookAtOpen;

            Settings.Default.usedAccounts.Clear();
            foreach (String account in savedUsedAccountsAtOpen)
            {
                if (!String.IsNullOrWhiteSpace(account) && !Settings.Default.usedAccounts.Contains(account))
                {
                    Settings.Default.usedAccounts.Add(account);
                }
            }

            Settings.Default.showFullName = showFullNameAtOpen;
            Settings.Default.showNickname = showNicknameAtOpen;
            Settings.Default.showMobileTelephone = showMobileTelephoneAtOpen;
            Settings.Default.showCompanyTelephone = showCompanyTelephoneAtOpen;
            Settings.Default.showHomeTelephone = showHomeTelephoneAtOpen;
            Settings.Default.showHomeTelephone2 = showHomeTelephone2AtOpen;
            Settings.Default.showBusinessTelephone = showBusinessTelephoneAtOpen;
            Settings.Default.showBusinessTelephone2 = showBusinessTelephone2AtOpen;
            Settings.Default.showOtherTelephone = showOtherTelephoneAtOpen;
            Settings.Default.showPrimaryTelephone = showPrimaryTelephoneAtOpen;
            Settings.Default.showCompanyName = showCompanyNameAtOpen;
            Settings.Default.showEmail = showEmailAtOpen;
            Settings.Default.enableOLRefresh = enableOutlookAutoRefreshAtOpen;
            Settings.Default.OLRefreshTime = Int32.TryParse(outlookRefreshMinutesAtOpen, out Int32 outlookRefreshMinutes) ? outlookRefreshMinutes : 30;
            StartupDiagnostic.Log("settings_outlook_preserved_on_cross_tab_save", "reason=outlookSectionNotChanged");
        }

        /// <summary>
        /// Full name alone does not count as a usable selection. If none of the other eleven fields
        /// is checked, a default set is applied: full name, nickname, mobile, home, work and e-mail
        /// on, the rest off. For example, saving with only Full name checked resets to that set.
        /// </summary>
        private void EnsureUsableOutlookFieldSelection()
        {
            if (cbNickName.Checked ||
                cbMobilePhone.Checked ||
                cbHomePhone.Checked ||
                cbHomePhone2.Checked ||
                cbWorkPhone.Checked ||
                cbWorkPhone2.Checked ||
                cbOtherPhone.Checked ||
                cbPrimaryPhone.Checked ||
                cbCompanyPhone.Checked ||
                cbCompany.Checked ||
                cbEmail.Checked)
            {
                return;
            }

            cbFullName.Checked = true;
            cbNickName.Checked = true;
            cbMobilePhone.Checked = true;
            cbHomePhone.Checked = true;
            cbHomePhone2.Checked = false;
            cbWorkPhone.Checked = true;
            cbWorkPhone2.Checked = false;
            cbOtherPhone.Checked = false;
            cbPrimaryPhone.Checked = false;
            cbCompanyPhone.Checked = false;
            cbCompany.Checked = false;
            cbEmail.Checked = true;
            StartupDiagnostic.Log("settings_outlook_fields_safe_defaults_restored", "reason=noDetailFieldsSelected");
        }

        /// <summary>
        /// A text field is saved from the screen when Change is checked or when its environment
        /// variable is absent; otherwise the local value is kept.
        /// </summary>
        private Boolean ShouldSaveTextControlAsLocal(CheckBox useLocalToggle, String envName)
        {
            return useLocalToggle.Checked || !Copy2CallEnvironmentService.ReadEnvVarWithSource(envName).Present;
        }

        /// <summary>
        /// Non-numbers, zero and negative values return the fallback. "5040" returns 5040 and "0"
        /// returns the fallback.
        /// </summary>
        private Int32 ParsePositiveInt(String value, Int32 fallback)
        {
            Int32 parsed;
            if (!Int32.TryParse(value, out parsed) || parsed <= 0)
            {
                return fallback;
            }

            return parsed;
        }

        /// <summary>
        /// Treats null as empty, trims both sides and ignores case, so "local " equals "Local".
        /// </summary>
        private Boolean StringEquals(String left, String right)
        {
            return String.Equals((left ?? String.Empty).Trim(), (right ?? String.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Also saves from the screen when the environment value does not parse as yes or no, the
        /// same case in which ApplyBoolSourceModeState left the switch editable.
        /// </summary>
        private Boolean ShouldSaveBoolControlAsLocal(CheckBox useLocalToggle, String envName)
        {
            Copy2CallEnvironmentReadResult env = Copy2CallEnvironmentService.ReadEnvVarWithSource(envName);
            Boolean envBool;
            return useLocalToggle.Checked || !env.Present || !TryParseEnvBool(env.Value, out envBool);
        }

        /// <summary>
        /// Puts the box in display mode: read-only, unmasked, muted colours and status text. It
        /// stays enabled and reachable by Tab so that entering it still raises Enter, which offers
        /// the change. Both password flags are reset here.
        /// </summary>
        private void ApplyAsteriskPasswordPlaceholder()
        {
            asteriskPasswordChangeEnabled = false;
            asteriskPasswordPromptActive = false;
            txtAsteriskPassword.Enabled = true;
            txtAsteriskPassword.ReadOnly = true;
            txtAsteriskPassword.TabStop = true;
            txtAsteriskPassword.UseSystemPasswordChar = false;
            txtAsteriskPassword.ForeColor = SettingsMutedText;
            txtAsteriskPassword.BackColor = Color.FromArgb(245, 248, 250);
            txtAsteriskPassword.Text = BuildAsteriskPasswordPlaceholderText();
        }

        /// <summary>
        /// If a password is already stored, the user must confirm before editing. On cancel, the
        /// placeholder returns and focus moves to Save through BeginInvoke, which runs after this
        /// focus event has finished. With no stored password, editing starts without a prompt.
        /// </summary>
        private void TxtAsteriskPassword_Enter(Object sender, EventArgs e)
        {
            if (asteriskPasswordChangeEnabled || asteriskPasswordPromptActive)
            {
                return;
            }

            if (AsteriskSecretStore.HasStoredPassword())
            {
                asteriskPasswordPromptActive = true;
                DialogResult result = MessageBox.Show("Are you sure you want to change the AMI password?", "AMI password", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                asteriskPasswordPromptActive = false;
                if (result != DialogResult.OK)
                {
                    ApplyAsteriskPasswordPlaceholder();
                    BeginInvoke(new Action(() => btnSave.Focus()));
                    return;
                }
            }

            EnableAsteriskPasswordEditing();
        }

        private void TxtAsteriskPassword_Leave(Object sender, EventArgs e)
        {
            if (!asteriskPasswordChangeEnabled)
            {
                return;
            }
        }

        /// <summary>
        /// Shows the tail of a readable stored password, "Password saved" if one exists but cannot
        /// be read, and "No password saved" otherwise.
        /// </summary>
        private String BuildAsteriskPasswordPlaceholderText()
        {
            String password;
            if (AsteriskSecretStore.TryReadPassword(out password))
            {
                return BuildMaskedPasswordTail(password);
            }

            return AsteriskSecretStore.HasStoredPassword() ? "Password saved" : "No password saved";
        }

        /// <summary>
        /// Shows at most the last four characters. "secret99" becomes "...et99", and "abc" becomes
        /// "...abc".
        /// </summary>
        private String BuildMaskedPasswordTail(String password)
        {
            if (String.IsNullOrEmpty(password))
            {
                return "Password saved";
            }

            Int32 tailLength = Math.Min(4, password.Length);
            return "..." + password.Substring(password.Length - tailLength);
        }

        /// <summary>
        /// The change flag is set before the text is cleared. Clearing the text then marks
        /// AmiPasswordSaved dirty, so a save will require and store the new password.
        /// </summary>
        private void EnableAsteriskPasswordEditing()
        {
            asteriskPasswordChangeEnabled = true;
            txtAsteriskPassword.Enabled = true;
            txtAsteriskPassword.ReadOnly = false;
            txtAsteriskPassword.TabStop = true;
            txtAsteriskPassword.Text = String.Empty;
            txtAsteriskPassword.ForeColor = Color.FromArgb(24, 37, 48);
            txtAsteriskPassword.BackColor = Color.White;
            txtAsteriskPassword.UseSystemPasswordChar = true;
            txtAsteriskPassword.Focus();
        }

        /// <summary>
        /// Asks first. Cancelling only writes a log line and changes nothing.
        /// </summary>
        private void BtnRestoreDefaultAmi_Click(Object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show(
                "Restore default AMI port, username, and password?",
                "Restore Default",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question);
            if (result != DialogResult.OK)
            {
                StartupDiagnostic.Log("settings_asterisk_restore_default_ami_cancelled", "fields=Port,AmiUsername,AmiPassword");
                return;
            }

            RestoreDefaultAmiConnectionValues();
        }

        /// <summary>
        /// The standard password is written to the secret store at once, not at Save. If that
        /// fails, nothing else changes. The three fields are added to the dirty set explicitly,
        /// because assigning text equal to the current text raises no TextChanged.
        /// </summary>
        private Boolean RestoreDefaultAmiConnectionValues()
        {
            if (!AsteriskSecretStore.RestoreStandardPassword())
            {
                MessageBox.Show(
                    "Default AMI password could not be restored.",
                    "Restore Default",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            txtAsteriskPort.Text = DefaultAsteriskPort;
            txtAsteriskUsername.Text = DefaultAsteriskAmiUsername;
            ApplyAsteriskPasswordPlaceholder();

            dirtyAsteriskFields.Add("Port");
            dirtyAsteriskFields.Add("AmiUsername");
            dirtyAsteriskFields.Add("AmiPasswordSaved");
            asteriskSettingsChangedByUser = true;
            StartupDiagnostic.Log(
                "settings_asterisk_restore_default_ami",
                "fields=Port,AmiUsername,AmiPassword; value=<masked>");
            return true;
        }

        /// <summary>
        /// Trims and ignores case. Any other value, including null, counts as SIP.
        /// </summary>
        private Boolean IsPjsipProtocol(String protocol)
        {
            return String.Equals((protocol ?? String.Empty).Trim(), "PJSIP", StringComparison.OrdinalIgnoreCase);
        }

        private String GetSelectedAsteriskProtocol()
        {
            return IsPjsipProtocol(selectedAsteriskProtocol) ? "PJSIP" : "SIP";
        }

        /// <summary>
        /// Disabled buttons are ignored. Passing the button as sender records the "Protocol" field
        /// as dirty.
        /// </summary>
        private void AsteriskProtocolButton_Click(Object sender, EventArgs e)
        {
            Button button = sender as Button;
            if (button == null || !button.Enabled)
            {
                return;
            }

            selectedAsteriskProtocol = sender == btnAsteriskProtocolPjsip ? "PJSIP" : "SIP";
            MarkAsteriskSettingsChanged(sender, e);
            UpdateAsteriskProtocolOptionLabels();
        }

        /// <summary>
        /// Changes the selection by code without marking anything dirty.
        /// </summary>
        private void SelectAsteriskProtocol(String protocol)
        {
            selectedAsteriskProtocol = IsPjsipProtocol(protocol) ? "PJSIP" : "SIP";
            UpdateAsteriskProtocolOptionLabels();
        }

        private void UpdateAsteriskProtocolOptionLabels()
        {
            StyleProtocolButton(btnAsteriskProtocolSip, !IsPjsipProtocol(selectedAsteriskProtocol));
            StyleProtocolButton(btnAsteriskProtocolPjsip, IsPjsipProtocol(selectedAsteriskProtocol));
        }

        /// <summary>
        /// Runs on every chkEnExt change, including during ApplySourceModeState. The boxes are
        /// refilled only in that loading case.
        /// </summary>
        private void AsteriskExtensionModeChanged(Object sender, EventArgs e)
        {
            ApplyExtensionSourceModeState();
            RefreshAsteriskExtensionModeHint();
        }

        /// <summary>
        /// Uses the same rule as ApplyExtensionSourceModeState: environment in use only when
        /// A_C2C_EXT is present and Use Settings Extensions is off.
        /// </summary>
        private void RefreshAsteriskExtensionModeHint()
        {
            Boolean usingEnvironment = Copy2CallEnvironmentService.ReadEnvVarWithSource("A_C2C_EXT").Present && !chkEnExt.Checked;
            ApplyEnvironmentToolTip(
                "A_C2C_EXT",
                usingEnvironment,
                chkEnExt,
                lblExtNum,
                txtExt,
                txtExt2,
                txtExt3,
                txtExt4);
        }

        /// <summary>
        /// The designer placed the extension controls on the base panel. chkEnExt2 to chkEnExt4 are
        /// detached here and never re-added anywhere.
        /// </summary>
        private void RemoveExtensionControlsFromBasePanel()
        {
            RemoveFromParent(this.lblExtNum);
            RemoveFromParent(this.txtExt);
            RemoveFromParent(this.chkEnExt);
            RemoveFromParent(this.lblExt2Num);
            RemoveFromParent(this.txtExt2);
            RemoveFromParent(this.chkEnExt2);
            RemoveFromParent(this.lblExt3Num);
            RemoveFromParent(this.txtExt3);
            RemoveFromParent(this.chkEnExt3);
            RemoveFromParent(this.lblExt4Num);
            RemoveFromParent(this.txtExt4);
            RemoveFromParent(this.chkEnExt4);
        }

        /// <summary>
        /// Does nothing for a control that has no parent.
        /// </summary>
        private void RemoveFromParent(Control control)
        {
            if (control.Parent != null)
            {
                control.Parent.Controls.Remove(control);
            }
        }

        /// <summary>
        /// Reuses the designer's two group boxes as the Outlook Usage and Outlook Fields cards, and
        /// creates a new Auto Refresh card to the right of the fields card.
        /// </summary>
        private void BuildOutlookSettingsLayout()
        {
            Int32 contentX = SettingsContentLeft;
            Int32 sectionWidth = GetSettingsContentWidth(this.panel3);

            StyleSection(this.groupBox2, "Outlook Usage");
            this.groupBox2.Location = new Point(contentX, 18);
            this.groupBox2.Size = new Size(sectionWidth, 216);
            this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.panel3.Controls.Add(this.groupBox2);

            // The Use Outlook caption is given a fixed 108 px width so that the Change box at
            // x=184 fits beside it.
            Label useOutlookLabel = PlaceToggle(this.groupBox2, this.cbUseOutlook, "Use Outlook", 18, 30, 108);
            SetEnvToolTip(this.cbUseOutlook, "A_C2C_USE_OL", "Use Outlook may be overridden by this environment variable. Save writes local JSON only.");
            SetEnvToolTip(useOutlookLabel, "A_C2C_USE_OL", "Use Outlook may be overridden by this environment variable. Save writes local JSON only.");
            PlaceSourceModeCheckbox(this.groupBox2, this.chkUseLocalUseOutlook, "Change", 184, 30);
            HideSourceLabel(this.lblUseOutlookSource);
            ConfigureOutlookUnavailableMessage();

            StyleExistingLabel(this.label2, "Available accounts");
            this.label2.Location = new Point(18, 68);
            this.label2.Size = new Size(190, 20);
            StyleExistingLabel(this.label3, "Used accounts");
            this.label3.Location = new Point(402, 68);
            this.label3.Size = new Size(190, 20);
            // A_USER_EMAIL is only named in the tooltip. Seeding from it happens outside this
            // dialog; BtnSave_Click only marks that seeding done.
            SetEnvToolTip(this.label3, "A_USER_EMAIL", "Used accounts can be seeded from this variable.");

            StyleListBox(this.listAccounts);
            this.listAccounts.Location = new Point(18, 90);
            this.listAccounts.Size = new Size(292, 86);
            StyleListBox(this.listUsedAccounts);
            this.listUsedAccounts.Location = new Point(402, 90);
            this.listUsedAccounts.Size = new Size(292, 86);
            SetEnvToolTip(this.listUsedAccounts, "A_USER_EMAIL", "Used accounts can be seeded from this variable.");
            StyleArrowButton(this.btnAddAcc);
            this.btnAddAcc.Location = new Point(334, 96);
            this.btnAddAcc.Size = new Size(44, 32);
            this.btnAddAcc.Text = ">";
            StyleArrowButton(this.btnRemAcct);
            this.btnRemAcct.Location = new Point(334, 134);
            this.btnRemAcct.Size = new Size(44, 32);
            this.btnRemAcct.Text = "<";

            StyleSection(this.groupBox1, "Outlook Fields");
            this.groupBox1.Location = new Point(contentX, 252);
            this.groupBox1.Size = new Size(455, 184);
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.panel3.Controls.Add(this.groupBox1);
            PlaceFieldToggle(this.cbFullName, "Full name", 18, 30);
            PlaceFieldToggle(this.cbNickName, "Nickname", 236, 30);
            PlaceFieldToggle(this.cbMobilePhone, "Mobile phone", 18, 55);
            PlaceFieldToggle(this.cbCompanyPhone, "Company main phone", 236, 55);
            PlaceFieldToggle(this.cbHomePhone, "Home phone", 18, 80);
            PlaceFieldToggle(this.cbHomePhone2, "Home phone 2", 236, 80);
            PlaceFieldToggle(this.cbWorkPhone, "Work phone", 18, 105);
            PlaceFieldToggle(this.cbWorkPhone2, "Work phone 2", 236, 105);
            PlaceFieldToggle(this.cbOtherPhone, "Other phone", 18, 130);
            PlaceFieldToggle(this.cbPrimaryPhone, "Primary phone", 236, 130);
            PlaceFieldToggle(this.cbCompany, "Company", 18, 155);
            PlaceFieldToggle(this.cbEmail, "E-mail", 236, 155);

            // Placed at x=500, beside the 455-wide fields card that starts at x=24, leaving a 21
            // px gap.
            GroupBox refreshSection = CreateSection(this.panel3, "settingsAutoRefreshGroup", "Auto Refresh", 500, 252, 238, 112);
            PlaceToggle(refreshSection, this.cbOutlookAuto, "Enable autorefresh", 20, 34);
            StyleTextBox(this.tbOLRefreshTime);
            this.tbOLRefreshTime.Font = SettingsNumericFont;
            this.tbOLRefreshTime.Location = new Point(138, 68);
            this.tbOLRefreshTime.Size = new Size(58, 26);
            this.tbOLRefreshTime.TextAlign = HorizontalAlignment.Center;
            StyleExistingLabel(this.label4, "min.");
            this.label4.Location = new Point(202, 72);
            this.label4.Size = new Size(34, 20);
            refreshSection.Controls.Add(this.tbOLRefreshTime);
            refreshSection.Controls.Add(this.label4);

            UpdateOutlookAvailabilityMessage();
        }

        /// <summary>
        /// Created hidden. UpdateOutlookAvailabilityMessage shows it only when the main form
        /// reports Outlook as unavailable for this session.
        /// </summary>
        private void ConfigureOutlookUnavailableMessage()
        {
            this.lblOutlookUnavailable.AutoSize = false;
            this.lblOutlookUnavailable.Text = "Outlook is not configured. Copy2Call will run without Outlook contacts.";
            this.lblOutlookUnavailable.Font = SettingsFont;
            this.lblOutlookUnavailable.ForeColor = SettingsOrange;
            this.lblOutlookUnavailable.BackColor = SettingsCardBack;
            this.lblOutlookUnavailable.TextAlign = ContentAlignment.MiddleLeft;
            this.lblOutlookUnavailable.Location = new Point(210, 54);
            this.lblOutlookUnavailable.Size = new Size(484, 22);
            this.lblOutlookUnavailable.Visible = false;
            if (!this.groupBox2.Controls.Contains(this.lblOutlookUnavailable))
            {
                this.groupBox2.Controls.Add(this.lblOutlookUnavailable);
            }
        }

        private void UpdateOutlookAvailabilityMessage()
        {
            this.lblOutlookUnavailable.Visible = copy2Call != null && copy2Call.IsOutlookUnavailableForSession;
        }

        /// <summary>
        /// Runs again on every tab switch, so each panel is attached to its tab and fills it.
        /// </summary>
        private void ApplySettingsTabVisibility()
        {
            EnsurePanelOnTab(this.baseSettings, this.panel1);
            EnsurePanelOnTab(this.outlookSettings, this.panel3);
            EnsurePanelOnTab(this.asteriskSettings, this.panelAsterisk);
            this.settingsTabs.Invalidate();
        }

        /// <summary>
        /// Attaches the panel only if it is not already there.
        /// </summary>
        private void EnsurePanelOnTab(TabPage tabPage, Panel panel)
        {
            if (!tabPage.Controls.Contains(panel))
            {
                tabPage.Controls.Add(panel);
            }

            panel.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Removes and disposes any existing card of the same name first, so rebuilding does not
        /// stack duplicate cards.
        /// </summary>
        private GroupBox CreateSection(Control parent, String name, String title, Int32 x, Int32 y, Int32 width, Int32 height)
        {
            Control[] existing = parent.Controls.Find(name, false);
            if (existing.Length > 0)
            {
                parent.Controls.Remove(existing[0]);
                existing[0].Dispose();
            }

            GroupBox section = new GroupBox();
            section.Name = name;
            parent.Controls.Add(section);
            StyleSection(section, title);
            section.Location = new Point(x, y);
            section.Size = new Size(width, height);
            section.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            return section;
        }

        /// <summary>
        /// Starts from the panel's client width. When the form and tabs have sizes, it widens to
        /// the form width minus the tab chrome. For example, with a form client width of 880, tabs
        /// 589 and panel 575: chrome is 14, content is 866, and the method returns 866 - 48 = 818.
        /// It never returns less than 500.
        /// </summary>
        private Int32 GetSettingsContentWidth(Control parent)
        {
            Int32 width = parent.ClientSize.Width;
            if (width <= 0 && settingsTabs.Width > 0)
            {
                width = Math.Max(0, settingsTabs.Width - 10);
            }

            if (this.ClientSize.Width > 0 && settingsTabs.Width > 0 && parent.Width > 0)
            {
                Int32 tabChrome = Math.Max(0, settingsTabs.Width - parent.Width);
                Int32 tabContentWidth = Math.Max(0, this.ClientSize.Width - tabChrome);
                width = Math.Max(width, tabContentWidth);
            }

            return Math.Max(500, width - SettingsContentLeft - SettingsContentRightMargin);
        }

        private void StyleSection(GroupBox section, String title)
        {
            section.Text = title;
            section.Font = SettingsTitleFont;
            section.ForeColor = SettingsDarkBlue;
            section.BackColor = SettingsCardBack;
            section.Padding = new Padding(14, 20, 14, 12);
        }

        private void PlaceTextRow(GroupBox parent, Label label, TextBox textBox, Int32 y, String caption, Boolean numeric)
        {
            PlaceTextRow(parent, label, textBox, y, caption, numeric, 0);
        }

        /// <summary>
        /// A positive right limit beyond the field's left edge sets the width, with a minimum of
        /// 120. Otherwise the field stretches to 24 px from the card's edge. For example, a limit
        /// of 656 gives 656 - 152 = 504.
        /// </summary>
        private void PlaceTextRow(GroupBox parent, Label label, TextBox textBox, Int32 y, String caption, Boolean numeric, Int32 rightLimit)
        {
            StyleExistingLabel(label, caption);
            label.Location = new Point(SettingsContentLeft, y);
            label.Size = new Size(122, 26);

            StyleTextBox(textBox);
            textBox.Location = new Point(SettingsValueLeft, y);
            Int32 width = rightLimit > textBox.Left
                ? Math.Max(120, rightLimit - textBox.Left)
                : GetFieldWidth(parent, textBox.Left);
            textBox.Size = new Size(width, 26);
            if (numeric)
            {
                textBox.Font = SettingsNumericFont;
                textBox.TextAlign = HorizontalAlignment.Left;
            }

            parent.Controls.Add(label);
            parent.Controls.Add(textBox);
        }

        /// <summary>
        /// The two buttons touch: SIP covers 152 to 214 and PJSIP covers 214 to 286, so they read
        /// as one segmented control.
        /// </summary>
        private void PlaceProtocolSelector(GroupBox parent, Int32 y)
        {
            StyleExistingLabel(this.lblAsteriskProtocol, "Protocol");
            this.lblAsteriskProtocol.Location = new Point(SettingsContentLeft, y);
            this.lblAsteriskProtocol.Size = new Size(122, 26);
            parent.Controls.Add(this.lblAsteriskProtocol);

            this.btnAsteriskProtocolSip.Text = "SIP";
            this.btnAsteriskProtocolSip.Location = new Point(SettingsValueLeft, y);
            this.btnAsteriskProtocolSip.Size = new Size(62, 26);
            parent.Controls.Add(this.btnAsteriskProtocolSip);

            this.btnAsteriskProtocolPjsip.Text = "PJSIP";
            this.btnAsteriskProtocolPjsip.Location = new Point(SettingsValueLeft + 62, y);
            this.btnAsteriskProtocolPjsip.Size = new Size(72, 26);
            parent.Controls.Add(this.btnAsteriskProtocolPjsip);

            UpdateAsteriskProtocolOptionLabels();
        }

        private void PlaceRestoreDefaultAmiButton(GroupBox parent, Int32 x, Int32 y)
        {
            this.btnRestoreDefaultAmi.Text = "Restore Default";
            StyleSettingsButton(this.btnRestoreDefaultAmi, SettingsLightBlue, SettingsDarkBlue, SettingsBorder);
            this.btnRestoreDefaultAmi.Location = new Point(x, y);
            this.btnRestoreDefaultAmi.Size = new Size(132, 28);
            this.settingsToolTip.SetToolTip(
                this.btnRestoreDefaultAmi,
                "Restore default AMI port, username, and password.");
            parent.Controls.Add(this.btnRestoreDefaultAmi);
        }

        private Int32 GetAmiRestoreButtonX(Control parent)
        {
            Int32 parentWidth = parent.ClientSize.Width > 0 ? parent.ClientSize.Width : parent.Width;
            return Math.Max(312, parentWidth - SettingsContentLeft - 132);
        }

        /// <summary>
        /// Leaves a 24 px right margin, with a minimum width of 120.
        /// </summary>
        private Int32 GetFieldWidth(Control parent, Int32 fieldLeft)
        {
            Int32 parentWidth = parent.ClientSize.Width > 0 ? parent.ClientSize.Width : parent.Width;
            return Math.Max(120, parentWidth - fieldLeft - 24);
        }

        /// <summary>
        /// Has no minimum, so a very narrow parent would push the checkbox toward or past the left
        /// edge.
        /// </summary>
        private Int32 GetSourceModeToggleX(Control parent)
        {
            Int32 parentWidth = parent.ClientSize.Width > 0 ? parent.ClientSize.Width : parent.Width;
            return parentWidth - SettingsContentLeft - SourceModeCheckboxWidth;
        }

        private Int32 GetSourceLabelWidth(Control parent, Int32 x)
        {
            Int32 parentWidth = parent.ClientSize.Width > 0 ? parent.ClientSize.Width : parent.Width;
            return Math.Max(96, parentWidth - x - 24);
        }

        /// <summary>
        /// The caption label sits 50 px to the right of the 42 px switch. Its Tag points at the
        /// switch, so a click on the caption toggles it and SetActualToggleEnabled can grey it. The
        /// width is the requested width capped by the space left in the card, and never less than
        /// 72.
        /// </summary>
        private Label PlaceToggle(GroupBox parent, CheckBox toggle, String caption, Int32 x, Int32 y, Int32 labelWidth = 0)
        {
            StyleToggle(toggle);
            toggle.Location = new Point(x, y);
            parent.Controls.Add(toggle);

            Label label = new Label();
            label.AutoSize = false;
            label.Text = caption;
            label.Font = SettingsFont;
            label.ForeColor = SettingsDarkBlue;
            label.BackColor = SettingsCardBack;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Location = new Point(x + 50, y + 1);
            Int32 availableLabelWidth = Math.Max(72, parent.Width - label.Left - SourceModeFieldGap);
            label.Size = new Size(labelWidth > 0 ? Math.Min(labelWidth, availableLabelWidth) : availableLabelWidth, 22);
            label.Tag = toggle;
            label.Click += ToggleCaption_Click;
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Uses StyleStandardCheckBox, which clears Tag, and gives every Change box the same
        /// explanatory tooltip.
        /// </summary>
        private CheckBox PlaceSourceModeCheckbox(GroupBox parent, CheckBox checkBox, String caption, Int32 x, Int32 y)
        {
            StyleStandardCheckBox(checkBox, caption, SourceModeCheckboxWidth);
            checkBox.Location = new Point(x, y + 1);
            parent.Controls.Add(checkBox);
            settingsToolTip.SetToolTip(checkBox, "Checked = use local JSON value. Unchecked = use Environment.");
            return checkBox;
        }

        private CheckBox PlaceStandardCheckbox(GroupBox parent, CheckBox checkBox, String caption, Int32 x, Int32 y, Int32 width)
        {
            StyleStandardCheckBox(checkBox, caption, width);
            checkBox.Location = new Point(x, y + 1);
            parent.Controls.Add(checkBox);
            return checkBox;
        }

        private void PlaceSourceLabel(GroupBox parent, Label label, Int32 x, Int32 y, Int32 width)
        {
            label.AutoSize = false;
            label.Font = SettingsFont;
            label.ForeColor = SettingsMutedText;
            label.BackColor = SettingsCardBack;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Location = new Point(x, y);
            label.Size = new Size(width, 22);
            if (!parent.Controls.Contains(label))
            {
                parent.Controls.Add(label);
            }
        }

        /// <summary>
        /// Hides, zero-sizes and detaches the label, so it takes no space and cannot be seen even
        /// though code still sets its text.
        /// </summary>
        private void HideSourceLabel(Label label)
        {
            label.Visible = false;
            label.AutoSize = false;
            label.Size = Size.Empty;
            RemoveFromParent(label);
        }

        /// <summary>
        /// Always adds to the Outlook Fields card, with a fixed 160 px caption.
        /// </summary>
        private void PlaceFieldToggle(CheckBox toggle, String caption, Int32 x, Int32 y)
        {
            StyleToggle(toggle);
            toggle.Location = new Point(x, y);
            groupBox1.Controls.Add(toggle);

            Label label = new Label();
            label.AutoSize = false;
            label.Text = caption;
            label.Font = SettingsFont;
            label.ForeColor = SettingsDarkBlue;
            label.BackColor = SettingsCardBack;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Location = new Point(x + 50, y + 1);
            label.Size = new Size(160, 22);
            label.Tag = toggle;
            label.Click += ToggleCaption_Click;
            groupBox1.Controls.Add(label);
        }

        private void StyleExistingLabel(Label label, String caption)
        {
            label.AutoSize = false;
            label.Text = caption;
            label.Font = SettingsFont;
            label.ForeColor = SettingsDarkBlue;
            label.BackColor = SettingsCardBack;
            label.TextAlign = ContentAlignment.MiddleLeft;
        }

        private void StyleTextBox(TextBox textBox)
        {
            textBox.Font = SettingsFont;
            textBox.ForeColor = Color.FromArgb(24, 37, 48);
            textBox.BackColor = Color.White;
            textBox.BorderStyle = BorderStyle.FixedSingle;
        }

        private void StyleListBox(ListBox listBox)
        {
            listBox.Font = SettingsFont;
            listBox.ForeColor = Color.FromArgb(24, 37, 48);
            listBox.BackColor = Color.White;
            listBox.BorderStyle = BorderStyle.FixedSingle;
            listBox.IntegralHeight = false;
        }

        /// <summary>
        /// Turns a checkbox into a text-less 42 by 22 flat button that SettingsToggle_Paint draws
        /// as a switch. Each handler is removed before it is added, so restyling never doubles a
        /// subscription.
        /// </summary>
        private void StyleToggle(CheckBox toggle)
        {
            toggle.AutoSize = false;
            toggle.Text = String.Empty;
            toggle.Size = new Size(42, 22);
            toggle.Appearance = Appearance.Button;
            toggle.FlatStyle = FlatStyle.Flat;
            toggle.FlatAppearance.BorderSize = 0;
            toggle.BackColor = SettingsCardBack;
            toggle.UseVisualStyleBackColor = false;
            toggle.Paint -= SettingsToggle_Paint;
            toggle.Paint += SettingsToggle_Paint;
            toggle.CheckedChanged -= SettingsToggle_CheckedChanged;
            toggle.CheckedChanged += SettingsToggle_CheckedChanged;
        }

        /// <summary>
        /// Undoes StyleToggle so the control looks like an ordinary checkbox. Tag is cleared, so no
        /// caption label is linked to it.
        /// </summary>
        private void StyleStandardCheckBox(CheckBox checkBox, String caption, Int32 width)
        {
            checkBox.Paint -= SettingsToggle_Paint;
            checkBox.CheckedChanged -= SettingsToggle_CheckedChanged;
            checkBox.AutoSize = false;
            checkBox.Text = caption;
            checkBox.Size = new Size(width, 24);
            checkBox.Appearance = Appearance.Normal;
            checkBox.FlatStyle = FlatStyle.Standard;
            checkBox.Font = SettingsFont;
            checkBox.ForeColor = SettingsDarkBlue;
            checkBox.BackColor = SettingsCardBack;
            checkBox.UseVisualStyleBackColor = true;
            checkBox.CheckAlign = ContentAlignment.MiddleLeft;
            checkBox.TextAlign = ContentAlignment.MiddleLeft;
            checkBox.Padding = Padding.Empty;
            checkBox.Tag = null;
        }

        /// <summary>
        /// Color.Transparent as the border colour means no border at all. Every button gets 118 by
        /// 36 here, and callers resize afterwards.
        /// </summary>
        private void StyleSettingsButton(Button button, Color backColor, Color foreColor, Color borderColor)
        {
            button.Font = SettingsButtonFont;
            button.BackColor = backColor;
            button.ForeColor = foreColor;
            button.FlatStyle = FlatStyle.Flat;
            Boolean noBorder = borderColor == Color.Transparent;
            button.FlatAppearance.BorderColor = noBorder ? backColor : borderColor;
            button.FlatAppearance.BorderSize = noBorder ? 0 : 1;
            button.UseVisualStyleBackColor = false;
            button.Size = new Size(118, 36);
        }

        private void StyleArrowButton(Button button)
        {
            button.Font = SettingsButtonFont;
            button.BackColor = SettingsLightBlue;
            button.ForeColor = SettingsDarkBlue;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = SettingsBorder;
            button.FlatAppearance.BorderSize = 1;
            button.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Has three looks: disabled grey, selected orange with white text, and unselected light
        /// blue. Hover and press colours are pinned to the background when the button is disabled,
        /// so a disabled button shows no feedback.
        /// </summary>
        private void StyleProtocolButton(Button button, Boolean selected)
        {
            button.Font = SettingsButtonFont;
            Boolean enabled = button.Enabled;
            button.BackColor = !enabled ? Color.FromArgb(232, 236, 240) : selected ? SettingsOrange : SettingsLightBlue;
            button.ForeColor = !enabled ? SettingsMutedText : selected ? Color.White : SettingsDarkBlue;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = !enabled ? Color.FromArgb(204, 214, 222) : SettingsBorder;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = !enabled ? button.BackColor : selected ? SettingsOrange : Color.FromArgb(217, 235, 247);
            button.FlatAppearance.MouseDownBackColor = !enabled ? button.BackColor : selected ? Color.FromArgb(224, 86, 0) : Color.FromArgb(196, 222, 238);
            button.UseVisualStyleBackColor = false;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Margin = Padding.Empty;
        }

        private void ConfigureSettingsToolTip()
        {
            settingsToolTip.AutoPopDelay = 9000;
            settingsToolTip.InitialDelay = 350;
            settingsToolTip.ReshowDelay = 100;
            settingsToolTip.ShowAlways = true;
        }

        /// <summary>
        /// A blank detail gives just the variable line; otherwise the detail comes first.
        /// </summary>
        private void SetEnvToolTip(Control control, String variableName, String detail)
        {
            if (control == null)
            {
                return;
            }

            String text = String.IsNullOrWhiteSpace(detail)
                ? "Environment variable: " + variableName
                : detail + "\r\nEnvironment variable: " + variableName;
            settingsToolTip.SetToolTip(control, text);
        }

        /// <summary>
        /// Help and Update Path are added only once, and the layout is recomputed whenever the
        /// footer panel resizes.
        /// </summary>
        private void BuildBottomButtonLayout()
        {
            this.panel2.Height = 72;
            this.panel2.BackColor = SettingsBackground;
            this.panel2.Padding = new Padding(18, 16, 18, 14);

            if (!this.panel2.Controls.Contains(this.btnHelp))
            {
                this.btnHelp.Name = "btnHelp";
                this.btnHelp.Text = "HELP";
                this.btnHelp.Click += BtnHelp_Click;
                this.panel2.Controls.Add(this.btnHelp);
            }

            if (!this.panel2.Controls.Contains(this.btnUpdatePath))
            {
                this.btnUpdatePath.Name = "btnUpdatePath";
                this.btnUpdatePath.Text = "UPDATE PATH";
                this.btnUpdatePath.Click += BtnUpdatePath_Click;
                this.panel2.Controls.Add(this.btnUpdatePath);
            }

            StyleSettingsButton(this.btnSave, Color.FromArgb(37, 169, 89), Color.White, Color.Transparent);
            StyleSettingsButton(this.btnCancel, Color.White, Color.FromArgb(204, 45, 45), SettingsBorder);
            StyleSettingsButton(this.btnFullUpdate, SettingsLightBlue, SettingsDarkBlue, SettingsBorder);
            StyleSettingsButton(this.btnUpdatePath, SettingsLightBlue, SettingsDarkBlue, SettingsBorder);
            StyleSettingsButton(this.btnTerm, Color.White, SettingsDarkBlue, SettingsBorder);
            StyleSettingsButton(this.btnHelp, Color.White, SettingsDarkBlue, SettingsBorder);
            this.btnTerm.Text = "TERMS OF USE";
            this.btnFullUpdate.Size = new Size(138, 36);
            this.btnUpdatePath.Size = new Size(128, 36);
            this.btnHelp.Size = new Size(96, 36);
            this.btnTerm.Size = new Size(150, 36);
            this.btnCancel.Size = new Size(118, 36);
            this.btnSave.Size = new Size(118, 36);
            this.panel2.Resize -= Panel2_Resize;
            this.panel2.Resize += Panel2_Resize;
            LayoutBottomButtons();
        }

        /// <summary>
        /// Update buttons sit on the left and Save on the far right, with Cancel just before it.
        /// Help and Terms are placed between, moved left when space is short. For example, with a
        /// panel 880 wide: Save is at 742, Cancel at 606, the right limit is 606 - 32 - 258 = 316,
        /// Help is at 316 and Terms at 424.
        /// </summary>
        private void LayoutBottomButtons()
        {
            this.btnFullUpdate.Location = new Point(20, 18);
            this.btnUpdatePath.Location = new Point(this.btnFullUpdate.Right + 12, 18);
            this.btnSave.Location = new Point(this.panel2.ClientSize.Width - this.btnSave.Width - 20, 18);
            this.btnCancel.Location = new Point(this.btnSave.Left - this.btnCancel.Width - 18, 18);
            Int32 preferredMiddleWidth = this.btnHelp.Width + 12 + this.btnTerm.Width;
            Int32 preferredMiddleLeft = this.btnUpdatePath.Right + 32;
            Int32 rightLimit = this.btnCancel.Left - 32 - preferredMiddleWidth;
            Int32 middleLeft = Math.Min(preferredMiddleLeft, rightLimit);
            middleLeft = Math.Max(this.btnUpdatePath.Right + 12, middleLeft);
            this.btnHelp.Location = new Point(middleLeft, 18);
            this.btnTerm.Location = new Point(this.btnHelp.Right + 12, 18);
        }

        private void Panel2_Resize(Object sender, EventArgs e)
        {
            LayoutBottomButtons();
        }

        /// <summary>
        /// Flips the linked switch only when that switch is enabled, so a greyed caption does
        /// nothing.
        /// </summary>
        private void ToggleCaption_Click(Object sender, EventArgs e)
        {
            Label label = sender as Label;
            CheckBox toggle = label == null ? null : label.Tag as CheckBox;
            if (toggle != null && toggle.Enabled)
            {
                toggle.Checked = !toggle.Checked;
            }
        }

        /// <summary>
        /// A switch is drawn only by its Paint handler, so it must be redrawn whenever Checked
        /// changes.
        /// </summary>
        private void SettingsToggle_CheckedChanged(Object sender, EventArgs e)
        {
            Control toggle = sender as Control;
            if (toggle != null)
            {
                toggle.Invalidate();
            }
        }

        /// <summary>
        /// Clears to the parent's colour and draws a 38 by 16 rounded track. The colour depends on
        /// disabled or checked state. A 14 px knob sits at x=21 when checked and x=3 when not.
        /// Focus shows as a dotted outline.
        /// </summary>
        private void SettingsToggle_Paint(Object sender, PaintEventArgs e)
        {
            CheckBox toggle = (CheckBox)sender;
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(toggle.Parent == null ? SettingsCardBack : toggle.Parent.BackColor);

            Rectangle track = new Rectangle(1, 3, 38, 16);
            Boolean disabled = !toggle.Enabled;
            Color trackColor = disabled ? SettingsToggleDisabled : toggle.Checked ? SettingsOrange : SettingsToggleOff;
            Color knobColor = disabled ? SettingsToggleDisabledKnob : Color.White;
            using (GraphicsPath path = CreateRoundedRectangle(track, 8))
            using (SolidBrush brush = new SolidBrush(trackColor))
            {
                graphics.FillPath(brush, path);
            }

            Int32 knobX = toggle.Checked ? 21 : 3;
            Rectangle knob = new Rectangle(knobX, 4, 14, 14);
            using (SolidBrush knobBrush = new SolidBrush(knobColor))
            {
                graphics.FillEllipse(knobBrush, knob);
            }

            if (toggle.Focused)
            {
                using (Pen pen = new Pen(SettingsDarkBlue))
                {
                    pen.DashStyle = DashStyle.Dot;
                    graphics.DrawRectangle(pen, 0, 0, toggle.Width - 1, toggle.Height - 1);
                }
            }
        }

        /// <summary>
        /// A radius of 8 on the 16 px tall track makes both ends fully round.
        /// </summary>
        private GraphicsPath CreateRoundedRectangle(Rectangle bounds, Int32 radius)
        {
            Int32 diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The selected tab is filled orange with white text and the others light blue. Every tab
        /// gets a border in the border colour.
        /// </summary>
        private void SettingsTabs_DrawItem(Object sender, DrawItemEventArgs e)
        {
            Boolean selected = e.Index == this.settingsTabs.SelectedIndex;
            Rectangle tabRect = this.settingsTabs.GetTabRect(e.Index);
            Color fill = selected ? SettingsOrange : SettingsLightBlue;
            Color textColor = selected ? Color.White : SettingsDarkBlue;

            using (SolidBrush brush = new SolidBrush(fill))
            {
                e.Graphics.FillRectangle(brush, tabRect);
            }

            TextRenderer.DrawText(
                e.Graphics,
                this.settingsTabs.TabPages[e.Index].Text,
                SettingsButtonFont,
                tabRect,
                textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            using (Pen pen = new Pen(SettingsBorder))
            {
                e.Graphics.DrawRectangle(pen, tabRect);
            }
        }

        /// <summary>
        /// Trims entries and drops blanks and exact duplicates. List.Contains compares
        /// case-sensitively.
        /// </summary>
        private List<String> GetSavedUsedAccounts()
        {
            List<String> accounts = new List<String>();
            foreach (String account in Settings.Default.usedAccounts)
            {
                if (!String.IsNullOrWhiteSpace(account))
                {
                    String value = account.Trim();
                    if (!accounts.Contains(value))
                    {
                        accounts.Add(value);
                    }
                }
            }

            return accounts;
        }

        /// <summary>
        /// Sets the loaded flag first, so it never runs twice even if enumeration fails. With Use
        /// Outlook off, the lists are built from saved and cached accounts without asking the main
        /// form to refresh. With it on, the accounts are refreshed first.
        /// </summary>
        private void LoadOutlookAccountListsForSettings(String reason)
        {
            outlookAccountsLoadedForSettings = true;
            StartupDiagnostic.Log(
                "settings_outlook_tab_open",
                "reason=" + reason + "; useOutlook=" + cbUseOutlook.Checked.ToString() + "; savedUsedAccountsCount=" + savedUsedAccountsAtOpen.Count.ToString());

            Int32 availableCount = copy2Call.OutlookAccounts == null ? 0 : copy2Call.OutlookAccounts.Count;

            if (!cbUseOutlook.Checked)
            {
                outlookAccountEnumerationSucceeded = false;
                UpdateUsingOLAccounts();
                UpdateOutlookAvailabilityMessage();
                StartupDiagnostic.Log(
                        "settings_outlook_accounts_loaded",
                        "reason=" + reason +
                        "; enumerationAttempted=" + outlookAccountEnumerationAttempted.ToString() +
                        "; enumerationSucceeded=" + outlookAccountEnumerationSucceeded.ToString() +
                        "; availableAccountsCount=" + availableCount +
                        "; savedUsedAccountsCount=" + savedUsedAccountsAtOpen.Count.ToString() +
                        "; uiAvailableAccountsCount=" + listAccounts.Items.Count +
                        "; uiUsedAccountsCount=" + listUsedAccounts.Items.Count +
                        "; skippedEnumerationBecauseUseOutlook=true");
                return;
            }

            outlookAccountEnumerationAttempted = true;
            outlookAccountEnumerationSucceeded = copy2Call.TryRefreshOutlookAccountsForSettings(out availableCount);
            UpdateUsingOLAccounts();
            UpdateOutlookAvailabilityMessage();
            StartupDiagnostic.Log(
                "settings_outlook_accounts_loaded",
                "reason=" + reason +
                "; enumerationAttempted=" + outlookAccountEnumerationAttempted.ToString() +
                "; enumerationSucceeded=" + outlookAccountEnumerationSucceeded.ToString() +
                "; availableAccountsCount=" + availableCount +
                "; savedUsedAccountsCount=" + savedUsedAccountsAtOpen.Count.ToString() +
                "; uiAvailableAccountsCount=" + listAccounts.Items.Count +
                "; uiUsedAccountsCount=" + listUsedAccounts.Items.Count);
        }

        /// <summary>
        /// Also re-attaches the tab panels. The Outlook account lists load on the first visit to
        /// that tab.
        /// </summary>
        private void SettingsTabs_SelectedIndexChanged(Object sender, EventArgs e)
        {
            ApplySettingsTabVisibility();

            if (settingsTabs.SelectedTab == outlookSettings)
            {
                EnsureOutlookAccountsLoadedForSettings("outlook_tab_selected");
                UpdateOutlookAvailabilityMessage();
            }
        }

        /// <summary>
        /// Runs LoadOutlookAccountListsForSettings once per dialog at most.
        /// </summary>
        private void EnsureOutlookAccountsLoadedForSettings(String reason)
        {
            if (outlookAccountsLoadedForSettings)
            {
                return;
            }

            LoadOutlookAccountListsForSettings(reason);
        }

        /// <summary>
        /// Every saved account goes to the used list even if it is not currently available. Any
        /// other known account goes to the available list. For example, saved {a} with known {a, b}
        /// gives used [a] and available [b].
        /// </summary>
        private void UpdateUsingOLAccounts()
        {
            List<String> savedAccounts = GetSavedUsedAccounts();
            listAccounts.Items.Clear();
            listUsedAccounts.Items.Clear();

            foreach (String account in savedAccounts)
            {
                if (!listUsedAccounts.Items.Contains(account))
                {
                    listUsedAccounts.Items.Add(account);
                }
            }

            if (copy2Call.OutlookAccounts != null)
            {
                foreach (String account in copy2Call.OutlookAccounts)
                {
                    if (String.IsNullOrWhiteSpace(account))
                    {
                        continue;
                    }

                    String value = account.Trim();
                    if (savedAccounts.Contains(value) && !listUsedAccounts.Items.Contains(value))
                    {
                        listUsedAccounts.Items.Add(value);
                    }
                    else if (!savedAccounts.Contains(value) && !listAccounts.Items.Contains(value))
                    {
                        listAccounts.Items.Add(value);
                    }
                }
            }
        }

        private void BtnCancel_Click(Object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Starts a save trace and reads the on-screen used accounts. It writes the dirty sections,
        /// then saves only the allowed shared setting names. It then reloads all settings from disk
        /// and reapplies the environment settings before returning OK. If PrepareSettingsForSave
        /// fails, it returns before anything is saved to the shared settings.
        /// </summary>
        private void BtnSave_Click(Object sender, EventArgs e)
        {
            currentSettingsSaveTrace = SettingsSaveTrace.Begin(
                settingsTabs == null || settingsTabs.SelectedTab == null ? String.Empty : settingsTabs.SelectedTab.Name,
                settingsTabs == null || settingsTabs.SelectedTab == null ? String.Empty : settingsTabs.SelectedTab.Text,
                settingsTabs == null ? -1 : settingsTabs.SelectedIndex,
                BuildSettingsDirtyFlagSummary());
            String saveResult = "started";
            Int32 savedUsedAccountsBeforeSaveCount = GetSavedUsedAccounts().Count;
            List<String> uiUsedAccounts = new List<String>();
            foreach (object item in listUsedAccounts.Items)
            {
                String account = item == null ? String.Empty : item.ToString().Trim();
                if (!String.IsNullOrWhiteSpace(account) && !uiUsedAccounts.Contains(account))
                {
                    uiUsedAccounts.Add(account);
                }
            }

            // Keeps the stored accounts when the on-screen list is empty but accounts were saved
            // and the user never edited the lists. For example, a user who never opens the Outlook
            // tab sees an empty used list, and saving must not wipe two stored accounts.
            Boolean shouldPreserveSavedAccounts = uiUsedAccounts.Count == 0
                && savedUsedAccountsBeforeSaveCount > 0
                && !usedAccountListChangedByUser;
            TraceSettingsSaveStep("SettingsUIState", BuildSettingsUiTraceSummary(uiUsedAccounts));
            TraceSettingsSaveStep("MainGridStateAtSaveStart", copy2Call == null ? "copy2Call=<null>" : copy2Call.BuildSettingsSaveTraceGridSummary());
            StartupDiagnostic.Log(
                "settings_outlook_accounts_save",
                "useOutlook=" + cbUseOutlook.Checked.ToString() +
                "; enumerationAttempted=" + outlookAccountEnumerationAttempted.ToString() +
                "; enumerationSucceeded=" + outlookAccountEnumerationSucceeded.ToString() +
                "; availableAccountsCount=" + (copy2Call == null || copy2Call.OutlookAccounts == null ? 0 : copy2Call.OutlookAccounts.Count) +
                "; savedUsedAccountsCountBefore=" + savedUsedAccountsBeforeSaveCount +
                "; uiUsedAccountsCount=" + uiUsedAccounts.Count +
                "; preserveSavedAccounts=" + shouldPreserveSavedAccounts.ToString());

            if (!PrepareSettingsForSave(uiUsedAccounts, shouldPreserveSavedAccounts))
            {
                // Only a finished save answers OK and closes the dialog; it stays open to be corrected.
                saveResult = "prepare-failed";
                SettingsSaveTrace.End(currentSettingsSaveTrace, saveResult);
                currentSettingsSaveTrace = null;
                return;
            }

            // Marks the one-time seeding from A_USER_EMAIL as done only when the user edited the
            // account lists and the Outlook tab is the selected tab.
            if (settingsTabs.SelectedTab == outlookSettings && usedAccountListChangedByUser)
            {
                Boolean marked = UnifiedConfigService.MarkOutlookAutoSeedFromAUserEmailDone("settings-outlook-used-accounts-edited");
                TraceSettingsSaveStep("MarkOutlookAutoSeedFromAUserEmailDone", "marked=" + marked.ToString());
            }

            // The name set holds only the base and Outlook settings whose sections are dirty.
            // Server values and the startup shortcut were already written during prepare and add
            // no names here.
            HashSet<String> scopedSaveAllowedSettingNames = BuildScopedSaveAllowedSettingNames();
            TraceSettingsSaveStep("BuildScopedSaveAllowedSettingNames", "count=" + scopedSaveAllowedSettingNames.Count.ToString() + "; names=" + String.Join(",", scopedSaveAllowedSettingNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray()));
            if (scopedSaveAllowedSettingNames.Count > 0)
            {
                String scopedSaveReason = BuildScopedSaveReason(scopedSaveAllowedSettingNames);
                TraceSettingsSaveStep("Properties.Settings.Default.Save", "scope=" + scopedSaveReason);
                // Save runs inside the scope opened with the allowed names and reason, and the
                // scope is disposed straight after. Reload then refreshes the in-memory values
                // from the saved data.
                using (UnifiedConfigService.BeginScopedSettingsSave(scopedSaveAllowedSettingNames, scopedSaveReason))
                {
                    Settings.Default.Save();
                }
                TraceSettingsSaveStep("Properties.Settings.Default.Reload", "scope=" + scopedSaveReason);
                Settings.Default.Reload();
            }
            else
            {
                TraceSettingsSaveStep("Properties.Settings.Default.Save", "skipped=no-shared-settings-changed");
                StartupDiagnostic.Log("settings_shared_json_save_skipped", "reason=no-shared-settings-changed");
            }
            TraceSettingsSaveStep("ReloadJsonSettingsMirrorFromDisk", "after-save-before-runtime-apply");
            // Reloads the JSON mirror before applying the environment settings, so those settings
            // are applied on top of the freshly saved values.
            ReloadJsonSettingsMirrorFromDisk("settings-save");
            TraceSettingsSaveStep("AsteriskSettingsService.ApplyEnvironmentSettings", "before-dialog-ok");
            AsteriskSettingsService.ApplyEnvironmentSettings();
            TraceSettingsSaveStep("MainGridStateBeforeDialogOk", copy2Call == null ? "copy2Call=<null>" : copy2Call.BuildSettingsSaveTraceGridSummary());

            DialogResult = DialogResult.OK;
            saveResult = "ok";
            SettingsSaveTrace.End(currentSettingsSaveTrace, saveResult);
            currentSettingsSaveTrace = null;
            Close();
        }

        /// <summary>
        /// One-line summary of every dirty flag, the sorted dirty server fields and the in-memory
        /// Outlook field state, for the trace header.
        /// </summary>
        private String BuildSettingsDirtyFlagSummary()
        {
            return "base=" + baseSettingsChangedByUser.ToString()
                + "; outlook=" + outlookSettingsChangedByUser.ToString()
                + "; usedAccounts=" + usedAccountListChangedByUser.ToString()
                + "; asterisk=" + asteriskSettingsChangedByUser.ToString()
                + "; startup=" + startupSettingsChangedByUser.ToString()
                + "; dirtyAsteriskFields=" + String.Join(",", dirtyAsteriskFields.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray())
                + "; memoryOutlookFields=" + SettingsSaveTrace.SummarizeOutlookFieldsFromMemory();
        }

        /// <summary>
        /// Snapshot of the on-screen state for the save trace, including the four extension values,
        /// with blanks shown as "&lt;empty&gt;".
        /// </summary>
        private String BuildSettingsUiTraceSummary(List<String> uiUsedAccounts)
        {
            return "tab=" + (settingsTabs == null || settingsTabs.SelectedTab == null ? "<none>" : settingsTabs.SelectedTab.Text)
                + "; useOutlook=" + cbUseOutlook.Checked.ToString()
                + "; useOutlookChange=" + chkUseLocalUseOutlook.Checked.ToString()
                + "; outlookAccountsLoaded=" + outlookAccountsLoadedForSettings.ToString()
                + "; uiUsedAccountsCount=" + (uiUsedAccounts == null ? 0 : uiUsedAccounts.Count)
                + "; cbFullName=" + cbFullName.Checked.ToString()
                + "; cbNickname=" + cbNickName.Checked.ToString()
                + "; cbMobile=" + cbMobilePhone.Checked.ToString()
                + "; cbCompanyMain=" + cbCompanyPhone.Checked.ToString()
                + "; cbHome=" + cbHomePhone.Checked.ToString()
                + "; cbHome2=" + cbHomePhone2.Checked.ToString()
                + "; cbWork=" + cbWorkPhone.Checked.ToString()
                + "; cbWork2=" + cbWorkPhone2.Checked.ToString()
                + "; cbOther=" + cbOtherPhone.Checked.ToString()
                + "; cbPrimary=" + cbPrimaryPhone.Checked.ToString()
                + "; cbCompany=" + cbCompany.Checked.ToString()
                + "; cbEmail=" + cbEmail.Checked.ToString()
                + "; asteriskHostChange=" + chkUseLocalAsteriskHost.Checked.ToString()
                + "; asteriskProtocolChange=" + chkUseLocalAsteriskProtocol.Checked.ToString()
                + "; useSettingsExtensions=" + chkEnExt.Checked.ToString()
                + "; extensions=" + SafeTraceValue(txtExt.Text) + "/" + SafeTraceValue(txtExt2.Text) + "/" + SafeTraceValue(txtExt3.Text) + "/" + SafeTraceValue(txtExt4.Text);
        }

        /// <summary>
        /// Blank or null values become "&lt;empty&gt;"; other values are trimmed.
        /// </summary>
        private static String SafeTraceValue(String value)
        {
            return String.IsNullOrWhiteSpace(value) ? "<empty>" : value.Trim();
        }

        /// <summary>
        /// Forwards to the open trace. Outside BtnSave_Click the trace is null.
        /// </summary>
        private void TraceSettingsSaveStep(String method, String detail)
        {
            SettingsSaveTrace.Step(currentSettingsSaveTrace, method, detail);
        }

        /// <summary>
        /// An empty result means nothing shared changed, and the caller skips Settings.Default.Save
        /// altogether.
        /// </summary>
        private HashSet<String> BuildScopedSaveAllowedSettingNames()
        {
            HashSet<String> names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            if (baseSettingsChangedByUser)
            {
                AddBaseSettingNames(names);
            }

            if (outlookSettingsChangedByUser || usedAccountListChangedByUser)
            {
                AddOutlookSettingNames(names);
            }

            return names;
        }

        /// <summary>
        /// Joins the dirty section names, for example "base-outlook-startup-shortcut". It is only
        /// called when at least one name is allowed.
        /// </summary>
        private String BuildScopedSaveReason(HashSet<String> allowedSettingNames)
        {
            List<String> sections = new List<String>();
            if (baseSettingsChangedByUser)
            {
                sections.Add("base");
            }

            if (outlookSettingsChangedByUser || usedAccountListChangedByUser)
            {
                sections.Add("outlook");
            }

            if (startupSettingsChangedByUser)
            {
                sections.Add("startup-shortcut");
            }

            return sections.Count == 0 ? "no-ui-section" : String.Join("-", sections.ToArray());
        }

        /// <summary>
        /// These names must match the settings written by SaveBaseSettingsFields. A setting left
        /// out here would be changed in memory but not saved.
        /// </summary>
        private void AddBaseSettingNames(HashSet<String> names)
        {
            AddNames(names,
                "crmUrlSourceMode",
                "CRMURL",
                "crmStartOnCallSourceMode",
                "startCRM",
                "enableContextMenu",
                "searchPhones",
                "txtHistoryItems");
        }

        /// <summary>
        /// These names must match everything SaveOutlookSettingsFields writes, including the
        /// used-account collection and the refresh time.
        /// </summary>
        private void AddOutlookSettingNames(HashSet<String> names)
        {
            AddNames(names,
                "outlookUseOutlookSourceMode",
                "useOutlook",
                "usedAccounts",
                "showFullName",
                "showNickname",
                "showMobileTelephone",
                "showCompanyTelephone",
                "showHomeTelephone",
                "showHomeTelephone2",
                "showBusinessTelephone",
                "showBusinessTelephone2",
                "showOtherTelephone",
                "showPrimaryTelephone",
                "showCompanyName",
                "showEmail",
                "enableOLRefresh",
                "OLRefreshTime");
        }

        private void AddNames(HashSet<String> names, params String[] settingNames)
        {
            foreach (String settingName in settingNames)
            {
                names.Add(settingName);
            }
        }

        /// <summary>
        /// Writes the sections in a fixed order: base, Outlook, server, then the startup shortcut.
        /// It returns false when the server save refuses a blank new password or the shortcut
        /// cannot be updated. Sections earlier in the order have already been applied in memory or
        /// on disk by then.
        /// </summary>
        private Boolean PrepareSettingsForSave(List<String> uiUsedAccounts, Boolean shouldPreserveSavedAccounts)
        {
            if (baseSettingsChangedByUser)
            {
                TraceSettingsSaveStep("SaveBaseSettingsFields", "called");
                SaveBaseSettingsFields();
            }
            else
            {
                TraceSettingsSaveStep("SkipBaseSettingsFields", "not-dirty");
            }

            if (outlookSettingsChangedByUser || usedAccountListChangedByUser)
            {
                TraceSettingsSaveStep("SaveOutlookSettingsFields", "called; preserveSavedAccounts=" + shouldPreserveSavedAccounts.ToString());
                SaveOutlookSettingsFields(uiUsedAccounts, shouldPreserveSavedAccounts);
            }
            else
            {
                TraceSettingsSaveStep("SkipOutlookSettingsFields", "not-dirty");
            }

            if (asteriskSettingsChangedByUser)
            {
                TraceSettingsSaveStep("SaveAsteriskSettingsFields", "called");
                if (!SaveAsteriskSettingsFields())
                {
                    return false;
                }
            }
            else
            {
                TraceSettingsSaveStep("SkipAsteriskSettingsFields", "not-dirty");
            }

            if (startupSettingsChangedByUser && !ApplyStartupShortcutSelection())
            {
                TraceSettingsSaveStep("ApplyStartupShortcutSelection", "failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only writes a log line; the server file is not changed here.
        /// </summary>
        private void RestoreUntouchedAsteriskSettingsFromOpenSnapshot()
        {
            StartupDiagnostic.Log("settings_asterisk_preserved_on_cross_tab_save", "reason=asteriskSectionNotChanged");
        }

        /// <summary>
        /// Also called after a failed shortcut update. Once tracking is on, setting Checked here
        /// makes MarkStartupSettingsChanged recompute the flag against the open state.
        /// </summary>
        private void RefreshStartupToggleFromSystem()
        {
            Boolean enabled = StartupShortcutHelper.IsStartupEnabled();
            chkStartWithWindows.Checked = enabled;
            StartupDiagnostic.Log(
                "settings_startup_toggle_refresh",
                "enabled=" + enabled.ToString() +
                "; startupFolder=" + StartupShortcutHelper.StartupFolderPath +
                "; expectedTarget=" + StartupShortcutHelper.RuntimeExePath);
        }

        /// <summary>
        /// Creates or removes the current-user startup shortcut to match the switch. On failure it
        /// shows the error, resyncs the switch to the real system state and returns false.
        /// </summary>
        private Boolean ApplyStartupShortcutSelection()
        {
            StartupShortcutResult result = chkStartWithWindows.Checked
                ? StartupShortcutHelper.EnableStartup()
                : StartupShortcutHelper.DisableStartup();

            StartupDiagnostic.Log(
                "settings_startup_toggle_apply",
                "requestedEnabled=" + chkStartWithWindows.Checked.ToString() +
                "; success=" + result.Success.ToString() +
                "; error=" + result.ErrorMessage);

            if (!result.Success)
            {
                MessageBox.Show(
                    "Copy2Call could not update the current-user Startup shortcut.\r\n\r\n" + result.ErrorMessage,
                    "Copy2Call Startup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                RefreshStartupToggleFromSystem();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Designer-wired handler on chkEnExt that refreshes the extension tooltips.
        /// </summary>
        private void ChkEnExt_CheckStateChanged(Object sender, EventArgs e)
        {
            RefreshAsteriskExtensionModeHint();
        }

        private void chkEnURL_CheckStateChanged(Object sender, EventArgs e)
        {
            ApplyCrmUrlSourceModeState();
        }

        /// <summary>
        /// Moves the selected account from the available list to the used list and marks both the
        /// account list and the Outlook section dirty. Does nothing when no account is selected.
        /// </summary>
        private void BtnAddAcc_Click(Object sender, EventArgs e)
        {
            if (this.listAccounts.SelectedIndex >= 0)
            {
                this.listUsedAccounts.Items.Add(this.listAccounts.Items[this.listAccounts.SelectedIndex].ToString());
                this.listAccounts.Items.Remove(this.listAccounts.Items[this.listAccounts.SelectedIndex]);
                usedAccountListChangedByUser = true;
                outlookSettingsChangedByUser = true;
            }
        }

        /// <summary>
        /// Moves the selected account back to the available list, with the same dirty marking as
        /// BtnAddAcc_Click.
        /// </summary>
        private void BtnRemAcct_Click(Object sender, EventArgs e)
        {
            if (this.listUsedAccounts.SelectedIndex >= 0)
            {
                this.listAccounts.Items.Add(this.listUsedAccounts.Items[this.listUsedAccounts.SelectedIndex].ToString());
                this.listUsedAccounts.Items.Remove(this.listUsedAccounts.Items[this.listUsedAccounts.SelectedIndex]);
                usedAccountListChangedByUser = true;
                outlookSettingsChangedByUser = true;
            }
        }

        /// <summary>
        /// Accepts 10 to 1000 minutes. Anything else, such as "5", "1001" or empty text, is
        /// replaced with "10" and a message is shown.
        /// </summary>
        private void tbOLRefreshTime_Validating(Object sender, CancelEventArgs e)
        {
            TextBox t = (TextBox)sender;
            Int32 minutes;
            if (!Int32.TryParse(t.Text, out minutes) || minutes < 10 || minutes > 1000)
            {
                t.Text = "10";
                MessageBox.Show("Wrong value! Default is 10 min.");
            }
        }

        /// <summary>
        /// Shows the allowed range for two seconds in one tooltip that every hover reuses.
        /// </summary>
        private void tbOLRefreshTime_MouseHover(Object sender, EventArgs e)
        {
            TextBox t = (TextBox)sender;
            Int32 toolExpiresIn = 2000;
            if (refreshTimeToolTip == null) refreshTimeToolTip = new ToolTip();
            refreshTimeToolTip.Show("Enter number from 10 to 1000 min.", t, 20, 30, toolExpiresIn);

        }

        /// <summary>
        /// Rejects every typed character that is not a digit; control keys such as Backspace pass.
        /// </summary>
        private void tbOLRefreshTime_KeyPress(Object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Repaints the switch at once. Outside construction and source-mode loading, it writes
        /// useOutlook directly and, when switching on, loads the account lists once.
        /// </summary>
        private void CbUseOutlook_CheckedChanged(Object sender, EventArgs e)
        {
            cbUseOutlook.Invalidate();
            cbUseOutlook.Update();

            if (settingsInitializationInProgress || loadingSourceModeState)
            {
                return;
            }

            if (cbUseOutlook.Checked)
                {
                Settings.Default.useOutlook = true ;

                EnsureOutlookAccountsLoadedForSettings("use_outlook_enabled");
            }
            else
            {
                Settings.Default.useOutlook = false;
            }
        }

        /// <summary>
        /// Shows the terms form without waiting for it. The settings form is hidden and then shown
        /// again straight away.
        /// </summary>
        private void BtnTerm_Click(Object sender, EventArgs e)
        {
            Termofuse term = new Termofuse();

            this.Hide();
            term.Show();
            this.Show();
        }

        /// <summary>
        /// Modal help window centred on this dialog; it is disposed when it closes.
        /// </summary>
        private void BtnHelp_Click(Object sender, EventArgs e)
        {
            using (Copy2CallHelpForm helpForm = new Copy2CallHelpForm())
            {
                helpForm.StartPosition = FormStartPosition.CenterParent;
                helpForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Asks the main form to start a manual full update check. Does nothing when the main form
        /// is null.
        /// </summary>
        private void BtnFullUpdate_Click(Object sender, EventArgs e)
        {
            if (copy2Call != null)
            {
                copy2Call.StartManualFullUpdateCheck();
            }
        }

        /// <summary>
        /// Opens the update-path editor on the loaded config after default NAS passwords are
        /// ensured. Only on OK is the config saved, after which the settings mirror is reloaded
        /// from disk.
        /// </summary>
        private void BtnUpdatePath_Click(Object sender, EventArgs e)
        {
            UpdateConfigSection updateConfig = UnifiedConfigService.LoadUpdateSettings();
            Copy2CallUpdateCredentialStore.EnsureDefaultNasPasswords(updateConfig);
            using (UpdatePathsForm updateForm = new UpdatePathsForm(updateConfig))
            {
                if (updateForm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                UnifiedConfigService.SaveUpdateSettings(updateForm.UpdateConfig, "settings-update-paths-dialog");
                ReloadJsonSettingsMirrorFromDisk("update-paths-save");
            }
        }

        private void TxtExt_TextChanged(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Lets digits and control characters such as Backspace through and discards everything
        /// else.
        /// </summary>
        private void TxtExt_KeyPress(Object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Disposes the designer's component container and the refresh-time tooltip before the
        /// base form cleans up.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing && refreshTimeToolTip != null) refreshTimeToolTip.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style construction of the original controls, including the ext2 to ext4
        /// bindings that ClearAsteriskSettingsBindings later removes. Most positions and sizes set
        /// here are overwritten by the Build*Layout methods. The Save and Cancel button
        /// DialogResults and the form's AcceptButton and CancelButton are set here.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmSettings));
            this.btnCancel = new Button();
            this.btnSave = new Button();
            this.lblCRMURL = new Label();
            this.lblExtNum = new Label();
            this.txtExt = new TextBox();
            this.chkEnCRM = new CheckBox();
            this.panel1 = new Panel();
            this.txtExt4 = new TextBox();
            this.chkEnExt4 = new CheckBox();
            this.lblExt4Num = new Label();
            this.chkEnExt3 = new CheckBox();
            this.txtExt3 = new TextBox();
            this.lblExt3Num = new Label();
            this.chkEnExt2 = new CheckBox();
            this.txtExt2 = new TextBox();
            this.lblExt2Num = new Label();
            this.label1 = new Label();
            this.txtHistoryItems = new TextBox();
            this.cbSearchPhone = new CheckBox();
            this.chkEnExt = new CheckBox();
            this.chkEnURL = new CheckBox();
            this.txtCRMURL = new TextBox();
            this.settingsTabs = new TabControl();
            this.baseSettings = new TabPage();
            this.outlookSettings = new TabPage();
            this.panel3 = new Panel();
            this.label4 = new Label();
            this.tbOLRefreshTime = new TextBox();
            this.cbOutlookAuto = new CheckBox();
            this.groupBox2 = new GroupBox();
            this.label3 = new Label();
            this.label2 = new Label();
            this.btnRemAcct = new Button();
            this.btnAddAcc = new Button();
            this.listUsedAccounts = new ListBox();
            this.listAccounts = new ListBox();
            this.cbUseOutlook = new CheckBox();
            this.groupBox1 = new GroupBox();
            this.cbPrimaryPhone = new CheckBox();
            this.cbCompany = new CheckBox();
            this.cbOtherPhone = new CheckBox();
            this.cbWorkPhone2 = new CheckBox();
            this.cbHomePhone2 = new CheckBox();
            this.cbCompanyPhone = new CheckBox();
            this.cbEmail = new CheckBox();
            this.cbWorkPhone = new CheckBox();
            this.cbHomePhone = new CheckBox();
            this.cbMobilePhone = new CheckBox();
            this.cbNickName = new CheckBox();
            this.cbFullName = new CheckBox();
            this.panel2 = new Panel();
            this.btnFullUpdate = new Button();
            this.btnTerm = new Button();
            this.panel1.SuspendLayout();
            this.settingsTabs.SuspendLayout();
            this.baseSettings.SuspendLayout();
            this.outlookSettings.SuspendLayout();
            this.panel3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(0)));
            this.btnCancel.ForeColor = Color.IndianRed;
            this.btnCancel.Location = new Point(91, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "CANCEL";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.BtnCancel_Click);
            // 
            // btnSave
            // 
            this.btnSave.DialogResult = DialogResult.None;
            this.btnSave.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(0)));
            this.btnSave.ForeColor = Color.ForestGreen;
            this.btnSave.Location = new Point(10, 3);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(75, 23);
            this.btnSave.TabIndex = 1;
            this.btnSave.Text = "SAVE";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.BtnSave_Click);
            // 
            // lblCRMURL
            // 
            this.lblCRMURL.AutoSize = true;
            this.lblCRMURL.Location = new Point(7, 139);
            this.lblCRMURL.Name = "lblCRMURL";
            this.lblCRMURL.Size = new Size(59, 13);
            this.lblCRMURL.TabIndex = 3;
            this.lblCRMURL.Text = "CRM URL:";
            // 
            // lblExtNum
            // 
            this.lblExtNum.AutoSize = true;
            this.lblExtNum.Location = new Point(10, 10);
            this.lblExtNum.Name = "lblExtNum";
            this.lblExtNum.Size = new Size(56, 13);
            this.lblExtNum.TabIndex = 5;
            this.lblExtNum.Text = "Extension:";
            // 
            // txtExt
            // 
            this.txtExt.Location = new Point(84, 7);
            this.txtExt.Name = "txtExt";
            this.txtExt.Size = new Size(239, 20);
            this.txtExt.TabIndex = 4;
            this.txtExt.KeyPress += new KeyPressEventHandler(this.TxtExt_KeyPress);
            // 
            // chkEnCRM
            // 
            this.chkEnCRM.AutoSize = true;
            this.chkEnCRM.Location = new Point(11, 162);
            this.chkEnCRM.Name = "chkEnCRM";
            this.chkEnCRM.Size = new Size(109, 17);
            this.chkEnCRM.TabIndex = 6;
            this.chkEnCRM.Text = "Start CRM on call";
            this.chkEnCRM.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = Resources.only_bg;
            this.panel1.Controls.Add(this.txtExt4);
            this.panel1.Controls.Add(this.chkEnExt4);
            this.panel1.Controls.Add(this.lblExt4Num);
            this.panel1.Controls.Add(this.chkEnExt3);
            this.panel1.Controls.Add(this.txtExt3);
            this.panel1.Controls.Add(this.lblExt3Num);
            this.panel1.Controls.Add(this.chkEnExt2);
            this.panel1.Controls.Add(this.txtExt2);
            this.panel1.Controls.Add(this.lblExt2Num);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.txtHistoryItems);
            this.panel1.Controls.Add(this.cbSearchPhone);
            this.panel1.Controls.Add(this.chkEnExt);
            this.panel1.Controls.Add(this.chkEnURL);
            this.panel1.Controls.Add(this.txtExt);
            this.panel1.Controls.Add(this.chkEnCRM);
            this.panel1.Controls.Add(this.txtCRMURL);
            this.panel1.Controls.Add(this.lblExtNum);
            this.panel1.Controls.Add(this.lblCRMURL);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(575, 376);
            this.panel1.TabIndex = 7;
            // 
            // txtExt4
            // 
            this.txtExt4.DataBindings.Add(new Binding("Text", global::Copy2Call.Properties.Settings.Default, "ext4", true, DataSourceUpdateMode.OnPropertyChanged));
            this.txtExt4.Location = new Point(84, 84);
            this.txtExt4.Name = "txtExt4";
            this.txtExt4.Size = new Size(239, 20);
            this.txtExt4.TabIndex = 28;
            this.txtExt4.Text = global::Copy2Call.Properties.Settings.Default.ext4;
            this.txtExt4.KeyPress += new KeyPressEventHandler(this.TxtExt_KeyPress);
            // 
            // chkEnExt4
            // 
            this.chkEnExt4.AutoSize = true;
            this.chkEnExt4.Location = new Point(329, 87);
            this.chkEnExt4.Name = "chkEnExt4";
            this.chkEnExt4.Size = new Size(42, 17);
            this.chkEnExt4.TabIndex = 27;
            this.chkEnExt4.Text = "En.";
            this.chkEnExt4.UseVisualStyleBackColor = true;
            this.chkEnExt4.Visible = false;
            // 
            // lblExt4Num
            // 
            this.lblExt4Num.AutoSize = true;
            this.lblExt4Num.Location = new Point(10, 88);
            this.lblExt4Num.Name = "lblExt4Num";
            this.lblExt4Num.Size = new Size(62, 13);
            this.lblExt4Num.TabIndex = 26;
            this.lblExt4Num.Text = "Extension4:";
            // 
            // chkEnExt3
            // 
            this.chkEnExt3.AutoSize = true;
            this.chkEnExt3.Location = new Point(329, 61);
            this.chkEnExt3.Name = "chkEnExt3";
            this.chkEnExt3.Size = new Size(42, 17);
            this.chkEnExt3.TabIndex = 24;
            this.chkEnExt3.Text = "En.";
            this.chkEnExt3.UseVisualStyleBackColor = true;
            this.chkEnExt3.Visible = false;
            // 
            // txtExt3
            // 
            this.txtExt3.DataBindings.Add(new Binding("Text", global::Copy2Call.Properties.Settings.Default, "ext3", true, DataSourceUpdateMode.OnPropertyChanged));
            this.txtExt3.Location = new Point(84, 59);
            this.txtExt3.Name = "txtExt3";
            this.txtExt3.Size = new Size(239, 20);
            this.txtExt3.TabIndex = 22;
            this.txtExt3.Text = global::Copy2Call.Properties.Settings.Default.ext3;
            this.txtExt3.KeyPress += new KeyPressEventHandler(this.TxtExt_KeyPress);
            // 
            // lblExt3Num
            // 
            this.lblExt3Num.AutoSize = true;
            this.lblExt3Num.Location = new Point(10, 62);
            this.lblExt3Num.Name = "lblExt3Num";
            this.lblExt3Num.Size = new Size(62, 13);
            this.lblExt3Num.TabIndex = 23;
            this.lblExt3Num.Text = "Extension3:";
            // 
            // chkEnExt2
            // 
            this.chkEnExt2.AutoSize = true;
            this.chkEnExt2.Location = new Point(329, 35);
            this.chkEnExt2.Name = "chkEnExt2";
            this.chkEnExt2.Size = new Size(42, 17);
            this.chkEnExt2.TabIndex = 21;
            this.chkEnExt2.Text = "En.";
            this.chkEnExt2.UseVisualStyleBackColor = true;
            this.chkEnExt2.Visible = false;
            // 
            // txtExt2
            // 
            this.txtExt2.DataBindings.Add(new Binding("Text", global::Copy2Call.Properties.Settings.Default, "ext2", true, DataSourceUpdateMode.OnPropertyChanged));
            this.txtExt2.Location = new Point(84, 33);
            this.txtExt2.Name = "txtExt2";
            this.txtExt2.Size = new Size(239, 20);
            this.txtExt2.TabIndex = 19;
            this.txtExt2.Text = global::Copy2Call.Properties.Settings.Default.ext2;
            this.txtExt2.KeyPress += new KeyPressEventHandler(this.TxtExt_KeyPress);
            // 
            // lblExt2Num
            // 
            this.lblExt2Num.AutoSize = true;
            this.lblExt2Num.Location = new Point(10, 36);
            this.lblExt2Num.Name = "lblExt2Num";
            this.lblExt2Num.Size = new Size(62, 13);
            this.lblExt2Num.TabIndex = 20;
            this.lblExt2Num.Text = "Extension2:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 188);
            this.label1.Name = "label1";
            this.label1.Size = new Size(79, 13);
            this.label1.TabIndex = 18;
            this.label1.Text = "History items #:";
            // 
            // txtHistoryItems
            // 
            this.txtHistoryItems.Location = new Point(84, 185);
            this.txtHistoryItems.Name = "txtHistoryItems";
            this.txtHistoryItems.Size = new Size(100, 20);
            this.txtHistoryItems.TabIndex = 17;
            // 
            // cbSearchPhone
            // 
            this.cbSearchPhone.AutoSize = true;
            this.cbSearchPhone.Location = new Point(144, 162);
            this.cbSearchPhone.Name = "cbSearchPhone";
            this.cbSearchPhone.Size = new Size(113, 17);
            this.cbSearchPhone.TabIndex = 16;
            this.cbSearchPhone.Text = "Search on phones";
            this.cbSearchPhone.UseVisualStyleBackColor = true;
            // 
            // chkEnExt
            // 
            this.chkEnExt.AutoSize = true;
            this.chkEnExt.Location = new Point(329, 9);
            this.chkEnExt.Name = "chkEnExt";
            this.chkEnExt.Size = new Size(42, 17);
            this.chkEnExt.TabIndex = 8;
            this.chkEnExt.Text = "En.";
            this.chkEnExt.UseVisualStyleBackColor = true;
            this.chkEnExt.CheckStateChanged += new EventHandler(this.ChkEnExt_CheckStateChanged);
            // 
            // chkEnURL
            // 
            this.chkEnURL.AutoSize = true;
            this.chkEnURL.Location = new Point(329, 138);
            this.chkEnURL.Name = "chkEnURL";
            this.chkEnURL.Size = new Size(42, 17);
            this.chkEnURL.TabIndex = 7;
            this.chkEnURL.Text = "En.";
            this.chkEnURL.UseVisualStyleBackColor = true;
            this.chkEnURL.CheckStateChanged += new EventHandler(this.chkEnURL_CheckStateChanged);
            // 
            // txtCRMURL
            // 
            this.txtCRMURL.Location = new Point(84, 136);
            this.txtCRMURL.Name = "txtCRMURL";
            this.txtCRMURL.Size = new Size(239, 20);
            this.txtCRMURL.TabIndex = 2;
            // 
            // settingsTabs
            // 
            this.settingsTabs.Controls.Add(this.baseSettings);
            this.settingsTabs.Controls.Add(this.outlookSettings);
            this.settingsTabs.Dock = DockStyle.Fill;
            this.settingsTabs.Location = new Point(0, 0);
            this.settingsTabs.Name = "settingsTabs";
            this.settingsTabs.SelectedIndex = 0;
            this.settingsTabs.Size = new Size(589, 408);
            this.settingsTabs.TabIndex = 19;
            // 
            // baseSettings
            // 
            this.baseSettings.Controls.Add(this.panel1);
            this.baseSettings.Location = new Point(4, 22);
            this.baseSettings.Name = "baseSettings";
            this.baseSettings.Padding = new Padding(3);
            this.baseSettings.Size = new Size(581, 382);
            this.baseSettings.TabIndex = 0;
            this.baseSettings.Text = "Base";
            this.baseSettings.UseVisualStyleBackColor = true;
            // 
            // outlookSettings
            // 
            this.outlookSettings.Controls.Add(this.panel3);
            this.outlookSettings.Location = new Point(4, 22);
            this.outlookSettings.Name = "outlookSettings";
            this.outlookSettings.Padding = new Padding(3);
            this.outlookSettings.Size = new Size(581, 382);
            this.outlookSettings.TabIndex = 1;
            this.outlookSettings.Text = "Outlook";
            this.outlookSettings.UseVisualStyleBackColor = true;
            // 
            // panel3
            // 
            this.panel3.BackgroundImage = ((Image)(resources.GetObject("panel3.BackgroundImage")));
            this.panel3.Controls.Add(this.label4);
            this.panel3.Controls.Add(this.tbOLRefreshTime);
            this.panel3.Controls.Add(this.cbOutlookAuto);
            this.panel3.Controls.Add(this.groupBox2);
            this.panel3.Controls.Add(this.cbUseOutlook);
            this.panel3.Controls.Add(this.groupBox1);
            this.panel3.Dock = DockStyle.Fill;
            this.panel3.Location = new Point(3, 3);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(575, 376);
            this.panel3.TabIndex = 8;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.BackColor = SystemColors.Control;
            this.label4.Location = new Point(486, 185);
            this.label4.Name = "label4";
            this.label4.Size = new Size(26, 13);
            this.label4.TabIndex = 20;
            this.label4.Text = "min.";
            // 
            // tbOLRefreshTime
            // 
            this.tbOLRefreshTime.Location = new Point(419, 181);
            this.tbOLRefreshTime.Name = "tbOLRefreshTime";
            this.tbOLRefreshTime.Size = new Size(61, 20);
            this.tbOLRefreshTime.TabIndex = 19;
            this.tbOLRefreshTime.TextAlign = HorizontalAlignment.Right;
            this.tbOLRefreshTime.KeyPress += new KeyPressEventHandler(this.tbOLRefreshTime_KeyPress);
            this.tbOLRefreshTime.MouseHover += new EventHandler(this.tbOLRefreshTime_MouseHover);
            this.tbOLRefreshTime.Validating += new CancelEventHandler(this.tbOLRefreshTime_Validating);
            // 
            // cbOutlookAuto
            // 
            this.cbOutlookAuto.AutoSize = true;
            this.cbOutlookAuto.BackColor = SystemColors.Control;
            this.cbOutlookAuto.Location = new Point(298, 183);
            this.cbOutlookAuto.Name = "cbOutlookAuto";
            this.cbOutlookAuto.Size = new Size(115, 17);
            this.cbOutlookAuto.TabIndex = 18;
            this.cbOutlookAuto.Text = "Enable autorefresh";
            this.cbOutlookAuto.UseVisualStyleBackColor = false;
            // 
            // groupBox2
            // 
            this.groupBox2.BackColor = SystemColors.Control;
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.btnRemAcct);
            this.groupBox2.Controls.Add(this.btnAddAcc);
            this.groupBox2.Controls.Add(this.listUsedAccounts);
            this.groupBox2.Controls.Add(this.listAccounts);
            this.groupBox2.Location = new Point(10, 26);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(532, 149);
            this.groupBox2.TabIndex = 16;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Accounts";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(288, 16);
            this.label3.Name = "label3";
            this.label3.Size = new Size(82, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Used accounts:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(6, 16);
            this.label2.Name = "label2";
            this.label2.Size = new Size(68, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "All accounts:";
            // 
            // btnRemAcct
            // 
            this.btnRemAcct.Location = new Point(248, 60);
            this.btnRemAcct.Name = "btnRemAcct";
            this.btnRemAcct.Size = new Size(34, 23);
            this.btnRemAcct.TabIndex = 3;
            this.btnRemAcct.Text = "<-";
            this.btnRemAcct.UseVisualStyleBackColor = true;
            this.btnRemAcct.Click += new EventHandler(this.BtnRemAcct_Click);
            // 
            // btnAddAcc
            // 
            this.btnAddAcc.Location = new Point(248, 31);
            this.btnAddAcc.Name = "btnAddAcc";
            this.btnAddAcc.Size = new Size(34, 23);
            this.btnAddAcc.TabIndex = 2;
            this.btnAddAcc.Text = "->";
            this.btnAddAcc.UseVisualStyleBackColor = true;
            this.btnAddAcc.Click += new EventHandler(this.BtnAddAcc_Click);
            // 
            // listUsedAccounts
            // 
            this.listUsedAccounts.FormattingEnabled = true;
            this.listUsedAccounts.Location = new Point(288, 32);
            this.listUsedAccounts.Name = "listUsedAccounts";
            this.listUsedAccounts.Size = new Size(233, 108);
            this.listUsedAccounts.TabIndex = 1;
            // 
            // listAccounts
            // 
            this.listAccounts.FormattingEnabled = true;
            this.listAccounts.Location = new Point(9, 32);
            this.listAccounts.Name = "listAccounts";
            this.listAccounts.Size = new Size(233, 108);
            this.listAccounts.TabIndex = 0;
            // 
            // cbUseOutlook
            // 
            this.cbUseOutlook.AutoSize = true;
            this.cbUseOutlook.Location = new Point(10, 3);
            this.cbUseOutlook.Name = "cbUseOutlook";
            this.cbUseOutlook.Size = new Size(129, 17);
            this.cbUseOutlook.TabIndex = 15;
            this.cbUseOutlook.Text = "Use Outlook contacts";
            this.cbUseOutlook.UseVisualStyleBackColor = true;
            this.cbUseOutlook.CheckedChanged += new EventHandler(this.CbUseOutlook_CheckedChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.BackColor = SystemColors.Control;
            this.groupBox1.Controls.Add(this.cbPrimaryPhone);
            this.groupBox1.Controls.Add(this.cbCompany);
            this.groupBox1.Controls.Add(this.cbOtherPhone);
            this.groupBox1.Controls.Add(this.cbWorkPhone2);
            this.groupBox1.Controls.Add(this.cbHomePhone2);
            this.groupBox1.Controls.Add(this.cbCompanyPhone);
            this.groupBox1.Controls.Add(this.cbEmail);
            this.groupBox1.Controls.Add(this.cbWorkPhone);
            this.groupBox1.Controls.Add(this.cbHomePhone);
            this.groupBox1.Controls.Add(this.cbMobilePhone);
            this.groupBox1.Controls.Add(this.cbNickName);
            this.groupBox1.Controls.Add(this.cbFullName);
            this.groupBox1.Location = new Point(10, 181);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(242, 163);
            this.groupBox1.TabIndex = 14;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Outlook fields visibility";
            // 
            // cbPrimaryPhone
            // 
            this.cbPrimaryPhone.AutoSize = true;
            this.cbPrimaryPhone.Checked = true;
            this.cbPrimaryPhone.CheckState = CheckState.Checked;
            this.cbPrimaryPhone.Location = new Point(114, 113);
            this.cbPrimaryPhone.Name = "cbPrimaryPhone";
            this.cbPrimaryPhone.Size = new Size(93, 17);
            this.cbPrimaryPhone.TabIndex = 25;
            this.cbPrimaryPhone.Text = "Primary phone";
            this.cbPrimaryPhone.UseVisualStyleBackColor = true;
            // 
            // cbCompany
            // 
            this.cbCompany.AutoSize = true;
            this.cbCompany.Checked = true;
            this.cbCompany.CheckState = CheckState.Checked;
            this.cbCompany.Location = new Point(7, 136);
            this.cbCompany.Name = "cbCompany";
            this.cbCompany.Size = new Size(70, 17);
            this.cbCompany.TabIndex = 24;
            this.cbCompany.Text = "Company";
            this.cbCompany.UseVisualStyleBackColor = true;
            // 
            // cbOtherPhone
            // 
            this.cbOtherPhone.AutoSize = true;
            this.cbOtherPhone.Checked = true;
            this.cbOtherPhone.CheckState = CheckState.Checked;
            this.cbOtherPhone.Location = new Point(6, 113);
            this.cbOtherPhone.Name = "cbOtherPhone";
            this.cbOtherPhone.Size = new Size(85, 17);
            this.cbOtherPhone.TabIndex = 23;
            this.cbOtherPhone.Text = "Other phone";
            this.cbOtherPhone.UseVisualStyleBackColor = true;
            // 
            // cbWorkPhone2
            // 
            this.cbWorkPhone2.AutoSize = true;
            this.cbWorkPhone2.Checked = true;
            this.cbWorkPhone2.CheckState = CheckState.Checked;
            this.cbWorkPhone2.Location = new Point(114, 90);
            this.cbWorkPhone2.Name = "cbWorkPhone2";
            this.cbWorkPhone2.Size = new Size(94, 17);
            this.cbWorkPhone2.TabIndex = 22;
            this.cbWorkPhone2.Text = "Work phone 2";
            this.cbWorkPhone2.UseVisualStyleBackColor = true;
            // 
            // cbHomePhone2
            // 
            this.cbHomePhone2.AutoSize = true;
            this.cbHomePhone2.Checked = true;
            this.cbHomePhone2.CheckState = CheckState.Checked;
            this.cbHomePhone2.Location = new Point(114, 67);
            this.cbHomePhone2.Name = "cbHomePhone2";
            this.cbHomePhone2.Size = new Size(96, 17);
            this.cbHomePhone2.TabIndex = 21;
            this.cbHomePhone2.Text = "Home phone 2";
            this.cbHomePhone2.UseVisualStyleBackColor = true;
            // 
            // cbCompanyPhone
            // 
            this.cbCompanyPhone.AutoSize = true;
            this.cbCompanyPhone.Checked = true;
            this.cbCompanyPhone.CheckState = CheckState.Checked;
            this.cbCompanyPhone.Location = new Point(114, 44);
            this.cbCompanyPhone.Name = "cbCompanyPhone";
            this.cbCompanyPhone.Size = new Size(128, 17);
            this.cbCompanyPhone.TabIndex = 20;
            this.cbCompanyPhone.Text = "Company main phone";
            this.cbCompanyPhone.UseVisualStyleBackColor = true;
            // 
            // cbEmail
            // 
            this.cbEmail.AutoSize = true;
            this.cbEmail.Checked = true;
            this.cbEmail.CheckState = CheckState.Checked;
            this.cbEmail.Location = new Point(114, 136);
            this.cbEmail.Name = "cbEmail";
            this.cbEmail.Size = new Size(54, 17);
            this.cbEmail.TabIndex = 19;
            this.cbEmail.Text = "E-mail";
            this.cbEmail.UseVisualStyleBackColor = true;
            // 
            // cbWorkPhone
            // 
            this.cbWorkPhone.AutoSize = true;
            this.cbWorkPhone.Checked = true;
            this.cbWorkPhone.CheckState = CheckState.Checked;
            this.cbWorkPhone.Location = new Point(6, 90);
            this.cbWorkPhone.Name = "cbWorkPhone";
            this.cbWorkPhone.Size = new Size(85, 17);
            this.cbWorkPhone.TabIndex = 18;
            this.cbWorkPhone.Text = "Work phone";
            this.cbWorkPhone.UseVisualStyleBackColor = true;
            // 
            // cbHomePhone
            // 
            this.cbHomePhone.AutoSize = true;
            this.cbHomePhone.Checked = true;
            this.cbHomePhone.CheckState = CheckState.Checked;
            this.cbHomePhone.Location = new Point(6, 67);
            this.cbHomePhone.Name = "cbHomePhone";
            this.cbHomePhone.Size = new Size(87, 17);
            this.cbHomePhone.TabIndex = 17;
            this.cbHomePhone.Text = "Home phone";
            this.cbHomePhone.UseVisualStyleBackColor = true;
            // 
            // cbMobilePhone
            // 
            this.cbMobilePhone.AutoSize = true;
            this.cbMobilePhone.Checked = true;
            this.cbMobilePhone.CheckState = CheckState.Checked;
            this.cbMobilePhone.Location = new Point(6, 44);
            this.cbMobilePhone.Name = "cbMobilePhone";
            this.cbMobilePhone.Size = new Size(90, 17);
            this.cbMobilePhone.TabIndex = 16;
            this.cbMobilePhone.Text = "Mobile phone";
            this.cbMobilePhone.UseVisualStyleBackColor = true;
            // 
            // cbNickName
            // 
            this.cbNickName.AutoSize = true;
            this.cbNickName.Checked = true;
            this.cbNickName.CheckState = CheckState.Checked;
            this.cbNickName.Location = new Point(114, 21);
            this.cbNickName.Name = "cbNickName";
            this.cbNickName.Size = new Size(74, 17);
            this.cbNickName.TabIndex = 15;
            this.cbNickName.Text = "Nickname";
            this.cbNickName.UseVisualStyleBackColor = true;
            // 
            // cbFullName
            // 
            this.cbFullName.AutoSize = true;
            this.cbFullName.Checked = true;
            this.cbFullName.CheckState = CheckState.Checked;
            this.cbFullName.Location = new Point(6, 21);
            this.cbFullName.Name = "cbFullName";
            this.cbFullName.Size = new Size(71, 17);
            this.cbFullName.TabIndex = 14;
            this.cbFullName.Text = "Full name";
            this.cbFullName.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnFullUpdate);
            this.panel2.Controls.Add(this.btnTerm);
            this.panel2.Controls.Add(this.btnSave);
            this.panel2.Controls.Add(this.btnCancel);
            this.panel2.Dock = DockStyle.Bottom;
            this.panel2.Location = new Point(0, 375);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(589, 33);
            this.panel2.TabIndex = 19;
            // 
            // btnFullUpdate
            // 
            this.btnFullUpdate.DialogResult = DialogResult.Ignore;
            this.btnFullUpdate.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(0)));
            this.btnFullUpdate.ForeColor = Color.CornflowerBlue;
            this.btnFullUpdate.Location = new Point(279, 3);
            this.btnFullUpdate.Name = "btnFullUpdate";
            this.btnFullUpdate.Size = new Size(99, 23);
            this.btnFullUpdate.TabIndex = 3;
            this.btnFullUpdate.Text = "FULL UPDATE";
            this.btnFullUpdate.UseVisualStyleBackColor = true;
            this.btnFullUpdate.Click += new EventHandler(this.BtnFullUpdate_Click);
            // 
            // btnTerm
            // 
            this.btnTerm.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(0)));
            this.btnTerm.ForeColor = Color.Gray;
            this.btnTerm.Location = new Point(478, 3);
            this.btnTerm.Name = "btnTerm";
            this.btnTerm.Size = new Size(99, 23);
            this.btnTerm.TabIndex = 2;
            this.btnTerm.Text = "TERMS OF USE";
            this.btnTerm.UseVisualStyleBackColor = true;
            this.btnTerm.Click += new EventHandler(this.BtnTerm_Click);
            // 
            // FrmSettings
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImageLayout = ImageLayout.Zoom;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(589, 408);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.settingsTabs);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmSettings";
            this.Text = "Call 2 Copy Settings";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.settingsTabs.ResumeLayout(false);
            this.baseSettings.ResumeLayout(false);
            this.outlookSettings.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
