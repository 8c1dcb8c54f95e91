/*
 * Runs the startup of the main tray window, queues dial requests that come from outside the app,
 * and starts the update checks. The constructor builds the UI and creates its timers, reads a
 * delay argument and then loads environment variables and user settings. It then loads cached
 * contacts or queues a later refresh, creates the Asterisk connection if none exists, starts the
 * background worker, hooks global keys and loads call history. An external dial request is moved
 * onto the UI thread, held in one pending slot and retried by a one-second timer until the
 * connection is up or the attempts run out. A separate timer checks every 45 seconds for a
 * configured extension; once one appears it rebuilds the connection, and the automatic update
 * check runs at most once per process.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Configuration;
using System.Collections.Specialized;
using AsterNET.Manager;
using AsterNET;
using AsterNET.Manager.Event;
using AsterNET.Manager.Response;
using AsterNET.Manager.Action;
using Gma.System.MouseKeyHook;
using Copy2Call.UserControls;
using System.Drawing;


namespace Copy2Call
{
    public partial class Copy2Call : Form
    {
        /// <summary>
        /// Created in the constructor only while it is still null; the dial paths below dial only
        /// when it is non-null and IsConnected() returns true.
        /// </summary>
        public ManagerConnection AstCon;
        public List<OutlookDirectoryEntry> OutlookDirectory;
        public List<OutlookDirectoryEntry> LocalDirectory;
        public List<string> OutlookAccounts;
        private List<HistoryDirectoryEntry> LocalHistory;
        private IKeyboardMouseEvents m_GlobalHook;
        private FormWindowState _OldFormState;
        private int dialFlag;
        private NameValueCollection baseSettingsApp;
        private SortableBindingList<OutlookDirectoryEntry> outlookBindDir;
        private SortableBindingList<HistoryDirectoryEntry> historyBindDir;
        /// <summary>
        /// Set only when at least one command-line argument was passed, so it stays null otherwise.
        /// </summary>
        private string[] _args;
        /// <summary>
        /// Seconds parsed from the -d/-delay argument, set to 0 when that value is not a number and
        /// to DEFAULT_DELAY when the switch has no value; left at 0 when no delay switch is given.
        /// </summary>
        private int olDelay;
        private bool isAsteriskConnected;
        /// <summary>
        /// Passed as the current version to both the automatic and the manual update checks.
        /// </summary>
        private const string strVersion = "3.6.11";
        private const int EM_SETCUEBANNER = 5377;
        private const int SearchFieldWidth = 208;
        private const int SearchFieldHeight = 26;
        private const int PreferredVisibleGridRows = 10;
        private const int GridRowHeaderWidth = 44;
        private const int GridHorizontalScrollbarGuardWidth = 12;
        private const int AutoMainWindowMinClientWidth = 760;
        private const int AutoMainWindowMinClientHeight = 360;
        private const int AutoMainWindowRightMargin = 0;
        private const int AutoMainWindowBottomMargin = 0;
        private const int DynamicGridColumnPadding = 16;
        private const int DynamicGridDefaultMinColumnWidth = 80;
        private const int DynamicGridDefaultMaxColumnWidth = 380;
        private const int DynamicGridNameMaxColumnWidth = 450;
        private const int DynamicGridEmailMaxColumnWidth = 380;
        private const int DynamicGridPhoneMinColumnWidth = 118;
        private const int DynamicGridPhoneMaxColumnWidth = 180;
        private const int DynamicGridDateMinColumnWidth = 132;
        private const int DynamicGridDateMaxColumnWidth = 190;
        private const int DynamicGridScreenMargin = 40;
        private const int DynamicGridSizingDebounceMs = 120;
        private const int VisibleOpenSizingDebounceMs = 180;
        private const int VisibleOpenSizingPassCount = 3;
        private const int HistoryCallIconSize = 24;
        private const int HistoryTypeColumnWidth = 44;
        private const int TopBandOuterPadding = 8;
        private const int TopBandButtonTop = 4;
        private const int TopBandButtonHeight = 44;
        private const int TopBandTabButtonWidth = 104;
        private const int TopBandSettingsButtonWidth = 92;
        private const int TopBandExtensionLeft = 228;
        private const int TopBandExtensionButtonWidth = 48;
        private const int TopBandExtensionButtonHeight = 32;
        private const int TopBandExtensionButtonGap = 6;
        private const int TopBandBrandMinWidth = 340;
        private const int TopBandBrandLeftGap = 18;
        private const int TopBandBrandRightGap = 16;
        private const int TopBandOctopusMinWidth = 340;
        private const int TopBandOctopusMargin = 12;
        private const int TopBandOctopusConfigGap = 54;
        private const int TopBandOctopusFilterGap = 20;
        private const int TopBandOctopusVerticalExtent = 88;
        private const int SearchRefreshButtonSize = 30;
        private const int SearchRefreshIconSize = 26;
        private const int SearchRefreshButtonGap = 10;
        /// <summary>
        /// 45000 ms, so a missing extension is checked for again every 45 seconds until one is
        /// found.
        /// </summary>
        private const int ExtensionConfigurationRecheckIntervalMs = 45000;
        /// <summary>
        /// Delay before the clipboard is read after a copy; the timer's tick stops it first, so
        /// each Start gives exactly one read.
        /// </summary>
        private const int DoubleCtrlCClipboardDelayMs = 160;
        private const string TrayActiveIconResourceName = "Copy2CallTrayDarkBlueBold";
        private const string TrayInactiveIconResourceName = "Copy2CallTrayInactive";
        private const string TrayCallAlertIconResourceName = "Copy2CallTrayCallAlert";
        private const int TrayCallBlinkIntervalMs = 600;
        private const int WM_SYSCOMMAND = 274;
        private const int SC_MINIMIZE = 61472;
        private const int AW_HOR_POSITIVE = 1;
        private const int AW_VER_POSITIVE = 4;
        private const int AW_HIDE = 65536;
        private const int AW_SLIDE = 262144;
        private const int TrayHideAnimationMs = 150;
        private TextBox outlookSearchTextBox;
        private TextBox historySearchTextBox;
        private TopBandBrandControl topBandBrandControl;
        private OctopusPreviewControl octopusPreviewControl;
        private Image octopusIdleImage;
        private Image octopusCallingImage;
        private OctopusState currentOctopusState;
        private bool isOctopusCallActive;
        private TrayCallIndicatorState currentTrayCallIndicatorState;
        private bool trayCallBlinkShowAlertIcon;
        private HistoryAnswerFilter historyAnswerFilter;
        private HistoryDirectionFilter historyDirectionFilter;
        /// <summary>
        /// Retry timer for a queued external dial, with an interval of 1000 ms; it runs only while
        /// a request is waiting for the connection.
        /// </summary>
        private System.Windows.Forms.Timer externalDialTimer;
        private System.Windows.Forms.Timer trayCallBlinkTimer;
        private System.Windows.Forms.Timer extensionConfigurationTimer;
        private System.Windows.Forms.Timer doubleCtrlCClipboardTimer;
        private System.Windows.Forms.Timer cachedOutlookGridBindTimer;
        private System.Windows.Forms.Timer searchFocusTimer;
        private bool isResettingMainSearchFilters;
        private List<OutlookDirectoryEntry> pendingCachedOutlookDirectory;
        private bool hasQueuedCachedOutlookGridBind;
        /// <summary>
        /// Counts failed dial attempts for the current pending number and is reset to 0 whenever a
        /// new number is queued or the request ends.
        /// </summary>
        private int pendingExternalDialAttempts;
        private bool firstCtrlCClipboardBeforeAvailable;
        private bool firstCtrlCClipboardAfterAvailable;
        private bool firstCtrlCClipboardChanged;
        private bool doubleCtrlCClipboardBeforeAvailable;
        private bool doubleCtrlCStartedInsideCopy2Call;
        private bool doubleCtrlCClipboardCheckPending;
        /// <summary>
        /// The call made at queue time counts as attempt 1 and each timer tick adds one, so the
        /// 45th attempt comes after 44 ticks, about 44 seconds, and the request is dropped with an
        /// error balloon.
        /// </summary>
        private const int ExternalDialMaxAttempts = 45;
        private PendingOutgoingCall pendingOutgoingCall;
        /// <summary>
        /// Seconds value for the pending outgoing call window, kept beside the pending outgoing
        /// call state.
        /// </summary>
        private const int PendingOutgoingWindowSeconds = 60;
        /// <summary>
        /// Source tags passed to DialNumber together with the number, so each dial carries where it
        /// came from; queued external dials default to DialSourceProtocolOrCommandLine.
        /// </summary>
        private const string DialSourceProgram = "Program";
        private const string DialSourceCtrlCGlobalHook = "CtrlCGlobalHook";
        private const string DialSourceGrid = "Grid";
        private const string DialSourceRedial = "Redial";
        private const string DialSourceContextMenu = "ContextMenu";
        private const string DialSourceProtocolOrCommandLine = "ProtocolOrCommandLine";
        private const string DialSourceFooter = "Footer";
        private bool hasQueuedDeferredOutlookRefresh;
        private bool hasStartedDeferredOutlookRefresh;
        private bool isOutlookRefreshInProgress;
        private bool startupAutoMainWindowSizeApplied;
        private bool outlookAutoMainWindowSizeApplied;
        private bool pendingAutoMainWindowSize;
        private bool isApplicationShutdownRequested;
        private bool hasCleanedUpApplicationResources;
        private bool automaticUpdateCheckStarted;
        private bool isHidingToTray;
        /// <summary>
        /// Managed thread id of the thread that ran the constructor, kept for later checks against
        /// the UI thread.
        /// </summary>
        private int uiThreadId;
        private bool isGetContactStarted;
        public bool isOLinstalled;
        private IContainer components;
        private NotifyIcon astTrayNotify;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private TabControl tabPages;
        private TabPage tabHistory2;
        private TabPage tabOutlook2;
        private DataGridView outlookGridView;
        private ToolStripLabel toolStripLabel3;
        private ToolStripTextBox tbFilterOutlook;
        private BindingSource directoryEntryBindingSource;
        private Panel panel1;
        private Panel panel2;
        private Panel panel3;
        private LinkLabel linkLabel2;
        private LinkLabel linkLabel4;
        private LinkLabel linkLabel3;
        private ImageList imageListCalls;
        private DataGridView historyGridView;
        private ToolStrip toolStrip1;
        private ToolStripLabel toolStripLabel2;
        private ToolStripTextBox tbHistoryFilter;
        private Panel historyFilterPanel;
        private Button btnH_Outgoing;
        private Button btnH_Incoming;
        private Button btnH_Missed;
        private Button btnH_Answered;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Timer timer2;
        private Panel panel4;
        private Button btnSettings;
        private WebBrowser webBrowser1;
        private Panel panel5;
        private ToolStripLabel toolStripLabel4;
        private ToolStripTextBox toolStripTextBox2;
        private ToolStrip toolStrip4;
        private Panel panel6;
        private Panel panel8;
        private Panel panel9;
        private Panel panel7;
        private Panel panel10;
        private LinkLabel linkLabel1;
        private Panel panel11;
        private ContextMenuStrip userListContextMenu;
        private ToolStripMenuItem menuItemOLNewTicket;
        private ToolStripMenuItem menuItemOLOpenCard;
        private ToolStripMenuItem menuItemOLDial;
        private ToolStripSeparator toolStripSeparator2;
        private ContextMenuStrip callHistoryContextMenu;
        private ToolStripMenuItem menuItemRedial;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem menuItemNewTicket;
        private ToolStripMenuItem menuItemOpenCard;
        private BackgroundWorker backgroundWorker1;
        private Panel panelAddExts;
        private RadioButton rbExt;
        private RadioButton rbExt2;
        private RadioButton rbExt3;
        private RadioButton rbExt4;
        private ToolStrip toolStrip3;
        private ToolStripLabel toolStripLabel1;
        private ToolStripTextBox tbFilterOutlook2;
        private ProgressBar progressBar1;
        private Button btnRefreshOutlook;
        private GroupBox grpExt;
        private Panel panel12;
        private Button btnOutlookTab;
        private Button btnHistoryTab;

        /// <summary>
        /// Win32 AnimateWindow, taking the AW_* flag constants above combined as a bitmask in its
        /// flags parameter.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "AnimateWindow")]
        private static extern bool AnimateWindow(IntPtr hwnd, int time, int flags);

        /// <summary>
        /// This SendMessage overload marshals lParam as a Unicode string, which suits window
        /// messages whose argument is text.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Simply the inverse of the last availability result, which starts as true, so it reads
        /// false until a check fails.
        /// </summary>
        public bool IsOutlookUnavailableForSession
        {
            get { return !lastOutlookAvailabilityCheckSucceeded; }
        }

        public string OutlookUnavailableReason
        {
            get { return outlookUnavailableReason; }
        }

        private List<OutlookAccountSeedCandidate> outlookAccountSeedCandidates = new List<OutlookAccountSeedCandidate>();
        /// <summary>
        /// Defaults to 100 but is replaced in the constructor by the txtHistoryItems user setting
        /// before history is loaded.
        /// </summary>
        private int maxHistoryLength = 100;
        public string[] baseSettingsUserUsedAccounts = new string[0];
        private string formText = "";
        private BindingSource historyBindSrc = new BindingSource();
        /// <summary>
        /// Built from the static AppHistoryPath when the instance fields are initialized, before
        /// the constructor body runs.
        /// </summary>
        private string AppHistoryFilePath = AppHistoryPath + "\\history2.csv";
        private bool isFirstStart = true;
        /// <summary>
        /// Names of the contact phone properties; each one is a field that can hold a number for a
        /// single contact.
        /// </summary>
        private readonly List<string> allPhoneFields = new List<string>() { "CompanyTelephoneNumber", "MobileTelephoneNumber", "HomeTelephoneNumber", "HomeTelephoneNumber2", "BusinessTelephoneNumber", "BusinessTelephoneNumber2", "OtherTelephoneNumber", "PrimaryTelephoneNumber" };
        /// <summary>
        /// Filled in the constructor with one LightCyan entry per tab page, but only when the
        /// dictionary is still empty.
        /// </summary>
        private Dictionary<TabPage, Color> TabMainColors = new Dictionary<TabPage, Color>();
        private readonly ToolTip mainWindowToolTip = new ToolTip();
        /// <summary>
        /// Holds the designer's MinimumSize, captured right after InitializeComponent, as the base
        /// value for later size changes.
        /// </summary>
        private Size baseMinimumFormSize = Size.Empty;
        private string pendingExternalDialNumber = string.Empty;
        /// <summary>
        /// Default source for queued dials; every path that clears the pending request resets the
        /// source to this value.
        /// </summary>
        private string pendingExternalDialSource = DialSourceProtocolOrCommandLine;
        private string firstCtrlCClipboardBefore = string.Empty;
        private string firstCtrlCClipboardAfter = string.Empty;
        private string doubleCtrlCClipboardBefore = string.Empty;
        private string deferredOutlookRefreshReason = string.Empty;
        private string pendingAutoMainWindowSizeReason = string.Empty;
        /// <summary>
        /// Starts true so the mail client counts as available until a check actually fails.
        /// </summary>
        private bool lastOutlookAvailabilityCheckSucceeded = true;
        private string outlookUnavailableReason = string.Empty;
        private Rectangle normalBoundsBeforeTrayHide = Rectangle.Empty;

        /// <summary>
        /// The order of steps matters: timers exist before any dial can be queued, environment
        /// variables load before user settings, the connection exists before the worker starts, and
        /// history length is read before history loads.
        /// </summary>
        public Copy2Call(string[] args)
        {
            // Recorded first so the thread that built the form is known to all later code.
            uiThreadId = Thread.CurrentThread.ManagedThreadId;
            StartupDiagnostic.Log("form_constructor_start", "argsCount=" + (args == null ? 0 : args.Length));
            StartupDiagnostic.Log("runtime_startup_path", "path=" + Application.StartupPath);
            using (StartupDiagnostic.Stage("initialize_component")) {
                InitializeComponent();
                // Captured here, after the designer has set MinimumSize and before any layout code
                // can change it.
                baseMinimumFormSize = MinimumSize;
            }
            // The form handle must exist before the first poller event callback is queued.
            // Otherwise close-intent cancellation can call Invoke too early and throw.
            IntPtr initialMainFormHandle = Handle;
            StartupDiagnostic.Log("form_handle_created_for_shutdown", "handleCreated=" + IsHandleCreated.ToString() + "; uiThreadId=" + uiThreadId.ToString());
            ApplyApplicationWindowIcon();
            // The timers are only created and wired here; none of them starts until a dial, a copy
            // or a missing extension needs it.
            using (StartupDiagnostic.Stage("initialize_external_dial_timer")) {
                InitializeExternalDialTimer();
                InitializeTrayCallBlinkTimer();
                InitializeExtensionConfigurationTimer();
                InitializeDoubleCtrlCClipboardTimer();
            }

            // Only the first argument is examined; any first argument other than the delay
            // switches, help switches included, shows the usage box, and startup then continues.
            if (args.Length > 0)
            {
                _args = args;
                switch (args[0])
                {
                    case "-d":
                    case "/d":
                    case "-delay":
                    case "/delay":
                        // For example, "-d 5" sets olDelay to 5, "-d abc" shows the parse error
                        // and sets 0, and a bare "-d" uses DEFAULT_DELAY.
                        if (args.Length > 1 && args[1] != null)
                        {
                            try
                            {
                                this.olDelay = int.Parse(args[1]);
                            }
                            catch (FormatException ex)
                            {
                                this.olDelay = 0;
                                System.Console.WriteLine(ex.Message);
                                MessageBox.Show(ex.Message, "Copy2Call error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            this.olDelay = Copy2Call.DEFAULT_DELAY;
                        }
                        break;

                    // The usage text is only informational; startup continues after the box is
                    // closed.
                    default:
                        MessageBox.Show("Usage:\r\n" +
                            " Copy2Call [-d | /d | -delay | /delay] <seconds> for delayed connect to Ouotlook.\r\n" +
                            " Copy2Call [-h | /h | -help | /help | /?] for this help.\r\n" +
                            " Used environment variables:\r\n" +
                            "     A_C2C_EXT\tlocal user phone number (extention)\r\n" +
                            "     A_C2C_IP\tAsterisk server IP\r\n" +
                            "     A_C2C_ADDR\tCRM URL\r\n" +
                            "     A_C2C_USE_OL\tUse Outlook contacts (Y or N)\r\n" +
                            "     A_C2C_START_CRM\tStart CRM on call (Y or N)\r\n", "Copy2Call usage", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                }
            }

            // Builds the visual pieces: icon, footer contacts, top-band preview, tab buttons,
            // search strips and grid styling; tab changes are wired before UpdateTopTabButtons
            // sets the first state.
            using (StartupDiagnostic.Stage("resource_icon_and_ui_setup")) {
                ApplyApplicationWindowIcon();
                UpdateFooterContactIcons();
                LayoutFooterContactGroups();
                panel4.Resize += new EventHandler(Panel4_Resize);
                panel12.BringToFront();
                InitializeTopBandOctopusPreview();
                tabPages.SelectedIndexChanged += new EventHandler(TabPages_SelectedIndexChanged);
                UpdateTopTabButtons();
                InitializeSearchFilterStripVisuals();
                InitializeDataGridViewVisuals();
            }
            astTrayNotify.Text = "Copy2Call: Select the number and press CTRL+C twice";
            // Starts with the inactive tray icon, since no exchange connection exists yet at this
            // point.
            UpdateTrayIconState(false);
            astTrayNotify.MouseClick += new MouseEventHandler(astTrayNotify_MouseClick);

            using (StartupDiagnostic.Stage("environment_variables_load")) {
                LoadEnvironmentVariables();
            }
            // Takes its own copy of the app settings as a NameValueCollection, so later code can
            // read these values apart from ConfigurationManager.
            baseSettingsApp = new NameValueCollection(ConfigurationManager.AppSettings);
            // First snapshot of the accounts the user has chosen; it is taken again after
            // auto-seeding so that it includes any account added there.
            baseSettingsUserUsedAccounts = Properties.Settings.Default.usedAccounts.Cast<string>().ToArray();
            using (StartupDiagnostic.Stage("user_settings_load_apply")) {
                // Runs after LoadEnvironmentVariables, and the CRM context menu visibility is
                // applied once these settings are loaded.
                LoadUsersSettings();
                ApplyCrmContextMenuVisibility();
            }

            // Keeps the designer title as the base for the status text added to the window title.
            formText = this.Text;
            // Shows a disconnected state with the configured host until the connection reports in;
            // a missing astHost adds nothing to this string.
            this.Text = formText + " [v.3.6.11] Northwind Telephony Co.          Disconnected, reconnecting to " + ConfigurationManager.AppSettings["astHost"] + "...";

            ToolStripClick2Call toolStripClick2Call1 = new ToolStripClick2Call();
            toolStripClick2Call1.Call += new Click2CallControl.CallEventHandler(click2CallMenuItem_Call);

            // Without an astHost entry the configuration counts as unreadable, and the process
            // exits after the message.
            if (ConfigurationManager.AppSettings["astHost"] == null)
            {
                MessageBox.Show("Unable to read configuration file!");
                Environment.Exit(0);
            }



            if (TabMainColors.Count == 0)
            {
                foreach (TabPage item in tabPages.TabPages)
                {
                    TabMainColors.Add(item, Color.LightCyan);
                }
            }

            using (StartupDiagnostic.Stage("outlook_installed_check")) {
                isOLinstalled = IsOutlookInstalled();
            }
            using (StartupDiagnostic.Stage("outlook_a_user_email_auto_seed_startup")) {
                TryAutoSeedOutlookUsedAccountFromAUserEmailAtStartup();
                // Re-reads the used accounts, because the auto-seed step just above may have added
                // one.
                baseSettingsUserUsedAccounts = GetUsedOutlookAccountsSnapshot();
            }
            StartupDiagnostic.Log("outlook_settings", "useOutlook=" + Properties.Settings.Default.useOutlook.ToString() + "; usedAccountsCount=" + Properties.Settings.Default.usedAccounts.Count + "; isInstalled=" + isOLinstalled.ToString());
            StartupDiagnostic.LogFileProbe("contacts_dat_probe_before_outlook", Path.Combine(AppHistoryPath, "contacts.dat"));
            // When no cached contacts load, the mail-client tab is still shown with an empty grid,
            // and the live read is deferred so no COM work runs in the constructor; a loaded cache
            // skips this deferred refresh.
            if (!TryLoadCachedOutlookContactsAtStartup())
            {
                // Keep the Outlook tab visible during startup, but defer COM access.
                BindOutlookDirectoryToGrid(new List<OutlookDirectoryEntry>());
                SetupOutlookView(true, "setup_outlook_view");
                QueueDeferredOutlookRefresh("startup_cache_missing");
            }
            else
            {
                StartupDiagnostic.Log("outlook_deferred_refresh_not_queued", "reason=cacheLoadedUsingAutoRefreshTimer");
            }

            // Fills the extension choices before the connection is created.
            RefreshExtensionRadioButtons("---");
            if ((AstCon == null))
            {
                CreateAsteriskConnection();
            }
            StartupDiagnostic.Log("asterisk_background_worker_start", "");
            // The argument 10000 reaches the worker's DoWork handler as e.Argument.
            this.backgroundWorker1.RunWorkerAsync(10000);


            using (StartupDiagnostic.Stage("global_key_hook_subscribe")) {
                // The global key hook that watches for the double copy is subscribed only after
                // the connection and the worker are set up.
                SubscribeToKeys();
            }
            // Resize and Shown are attached last, so the setup above does not raise these
            // handlers.
            Resize += FormForTray_Resize;
            this.Shown += Copy2Call_Shown;

            // Parsed from the user setting, replacing the default of 100, and must be set before
            // LoadHistory reads history.
            this.maxHistoryLength = int.Parse(Properties.Settings.Default.txtHistoryItems);
            using (StartupDiagnostic.Stage("history_load_startup")) {
                LoadHistory();
            }
            StartupDiagnostic.Log("form_constructor_end", "");
        }

        /// <summary>
        /// Ticks once per second while a queued external dial waits for the connection.
        /// </summary>
        private void InitializeExternalDialTimer()
        {
            externalDialTimer = new System.Windows.Forms.Timer();
            externalDialTimer.Interval = 1000;
            externalDialTimer.Tick += ExternalDialTimer_Tick;
        }

        private void InitializeTrayCallBlinkTimer()
        {
            trayCallBlinkTimer = new System.Windows.Forms.Timer();
            trayCallBlinkTimer.Interval = TrayCallBlinkIntervalMs;
            trayCallBlinkTimer.Tick += TrayCallBlinkTimer_Tick;
        }

        private void InitializeExtensionConfigurationTimer()
        {
            extensionConfigurationTimer = new System.Windows.Forms.Timer();
            extensionConfigurationTimer.Interval = ExtensionConfigurationRecheckIntervalMs;
            extensionConfigurationTimer.Tick += ExtensionConfigurationTimer_Tick;
        }

        /// <summary>
        /// A one-shot delay; the tick handler stops the timer before it reads the clipboard.
        /// </summary>
        private void InitializeDoubleCtrlCClipboardTimer()
        {
            doubleCtrlCClipboardTimer = new System.Windows.Forms.Timer();
            doubleCtrlCClipboardTimer.Interval = DoubleCtrlCClipboardDelayMs;
            doubleCtrlCClipboardTimer.Tick += DoubleCtrlCClipboardTimer_Tick;
        }

        private void DoubleCtrlCClipboardTimer_Tick(object sender, EventArgs e)
        {
            doubleCtrlCClipboardTimer.Stop();
            HandleDoubleCtrlCClipboardAfterCopy();
        }

        /// <summary>
        /// On each tick the cached extension configuration is refreshed first; with still no
        /// extension the timer keeps running and only the title is updated, otherwise the timer
        /// stops and the extension buttons and the connection are rebuilt.
        /// </summary>
        private void ExtensionConfigurationTimer_Tick(object sender, EventArgs e)
        {
            if (isApplicationShutdownRequested || IsDisposed)
            {
                return;
            }

            RefreshAsteriskEventConfigCache("extension-recheck-timer");

            // Without an extension the method returns here and the timer stays enabled, so the
            // check repeats 45 seconds later.
            if (!HasConfiguredExtensions())
            {
                StartupDiagnostic.Log("asterisk_extension_recheck_no_extension", "source=" + BuildConfiguredExtensionSummary());
                UpdateAsteriskTitle();
                return;
            }

            StartupDiagnostic.Log("asterisk_extension_recheck_found_extension", "extensions=" + BuildConfiguredExtensionSummary());
            SetExtensionConfigurationRecheckTimer(false);
            RefreshExtensionRadioButtons("");
            // The connection is recreated so that it uses the extension just found.
            RecreateAsteriskConnection();
            UpdateAsteriskTitle();
        }

        /// <summary>
        /// Safe to call again with the same value: it starts only a stopped timer, stops only a
        /// running one, and does nothing before the timer exists.
        /// </summary>
        private void SetExtensionConfigurationRecheckTimer(bool enabled)
        {
            if (extensionConfigurationTimer == null)
            {
                return;
            }

            if (enabled)
            {
                if (!extensionConfigurationTimer.Enabled)
                {
                    extensionConfigurationTimer.Start();
                }
                return;
            }

            if (extensionConfigurationTimer.Enabled)
            {
                extensionConfigurationTimer.Stop();
            }
        }

        /// <summary>
        /// Uses the protocol/command-line source tag for callers that give no source.
        /// </summary>
        public void QueueExternalDial(string numberToCall)
        {
            QueueExternalDial(numberToCall, DialSourceProtocolOrCommandLine);
        }

        /// <summary>
        /// Accepts calls from any thread by re-posting them to the UI thread. Only one request is
        /// held at a time, so a new number replaces any pending one and resets its attempt count;
        /// blank numbers and a disposed form are ignored.
        /// </summary>
        public void QueueExternalDial(string numberToCall, string source)
        {
            if (string.IsNullOrWhiteSpace(numberToCall) || this.IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, string>(QueueExternalDial), numberToCall, source);
                return;
            }

            // Trimmed once here, so the retries and DialNumber all see the same value.
            pendingExternalDialNumber = numberToCall.Trim();
            pendingExternalDialSource = source;
            pendingExternalDialAttempts = 0;
            // Tries at once, so when the connection is already up the number is dialed without
            // waiting for a timer tick.
            TryDialPendingExternalNumber();
        }

        private void ExternalDialTimer_Tick(object sender, EventArgs e)
        {
            TryDialPendingExternalNumber();
        }

        /// <summary>
        /// Each call ends in one of four ways: nothing pending, so the timer stops; no extension,
        /// so the request is dropped; connected, so it dials; or not connected, so the attempt is
        /// counted and the timer keeps retrying until ExternalDialMaxAttempts.
        /// </summary>
        private void TryDialPendingExternalNumber()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(TryDialPendingExternalNumber));
                return;
            }

            if (string.IsNullOrWhiteSpace(pendingExternalDialNumber))
            {
                externalDialTimer.Stop();
                return;
            }

            // Without a configured extension there is nothing to dial from, so the request is
            // dropped at once instead of being retried.
            if (!HasConfiguredExtensions())
            {
                pendingExternalDialNumber = string.Empty;
                pendingExternalDialSource = DialSourceProtocolOrCommandLine;
                pendingExternalDialAttempts = 0;
                externalDialTimer.Stop();
                StartupDiagnostic.Log("external_dial_rejected_no_extension", "");
                astTrayNotify.ShowBalloonTip(3000, "Copy2Call", "No extension configured. External dial was not started.", ToolTipIcon.Error);
                return;
            }

            if (AstCon != null && AstCon.IsConnected())
            {
                // The number and source are copied and the pending state is cleared before
                // DialNumber, so the request is dialed only once and a failure inside DialNumber
                // does not lead to a retry.
                string numberToDial = pendingExternalDialNumber;
                string source = string.IsNullOrWhiteSpace(pendingExternalDialSource) ? DialSourceProtocolOrCommandLine : pendingExternalDialSource;
                pendingExternalDialNumber = string.Empty;
                pendingExternalDialSource = DialSourceProtocolOrCommandLine;
                pendingExternalDialAttempts = 0;
                externalDialTimer.Stop();
                DialNumber(numberToDial, source);
                return;
            }

            // The queued notice appears only on the first failed attempt, not on every tick.
            if (pendingExternalDialAttempts == 0)
            {
                astTrayNotify.ShowBalloonTip(2000, "Copy2Call", "External dial request queued until Asterisk is connected.", ToolTipIcon.Info);
            }

            pendingExternalDialAttempts++;
            // With the 1000 ms interval this gives up about 44 seconds after the request was
            // queued.
            if (pendingExternalDialAttempts >= ExternalDialMaxAttempts)
            {
                pendingExternalDialNumber = string.Empty;
                pendingExternalDialSource = DialSourceProtocolOrCommandLine;
                pendingExternalDialAttempts = 0;
                externalDialTimer.Stop();
                astTrayNotify.ShowBalloonTip(3000, "Copy2Call", "External dial request timed out before Asterisk connected.", ToolTipIcon.Error);
                return;
            }

            // The timer is started only after the first failed attempt; later ticks find it
            // already running.
            if (!externalDialTimer.Enabled)
            {
                externalDialTimer.Start();
            }
        }

        /// <summary>
        /// Showing the window the first time triggers the automatic update check.
        /// </summary>
        void Copy2Call_Shown(object sender, EventArgs e)
        {
            StartAutomaticBackgroundUpdateCheck("ui_shown");
        }

        /// <summary>
        /// Re-posts itself when called from another thread; it hides the window and removes it from
        /// the taskbar, with Normal kept as the state to return to.
        /// </summary>
        public void StartHiddenTrayStartup()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(StartHiddenTrayStartup));
                return;
            }

            _OldFormState = FormWindowState.Normal;
            ShowInTaskbar = false;
            Hide();
            StartupDiagnostic.Log("hidden_tray_startup_applied", "visible=" + Visible.ToString() + "; windowState=" + WindowState.ToString() + "; showInTaskbar=" + ShowInTaskbar.ToString());
            // The Shown event does not fire while the form stays hidden, so the update check is
            // started from here instead.
            StartAutomaticBackgroundUpdateCheck("hidden_tray_startup");
        }

        /// <summary>
        /// Runs once per process: the first trigger, Shown or hidden startup, starts the check and
        /// any later trigger is only logged.
        /// </summary>
        private void StartAutomaticBackgroundUpdateCheck(string trigger)
        {
            if (automaticUpdateCheckStarted)
            {
                Copy2CallSelfUpdateLog.Write("automatic_update_check_skip", "reason=already-started; trigger=" + trigger);
                return;
            }

            automaticUpdateCheckStarted = true;
            Copy2CallSelfUpdateLog.Write("automatic_update_check_start", "trigger=" + trigger + "; title=" + Text);
            Copy2CallSelfUpdateService.StartAutomaticCheck(this, strVersion);
        }

        /// <summary>
        /// Ignores the automaticUpdateCheckStarted flag, so a manual check always starts even after
        /// the automatic one has run.
        /// </summary>
        public void StartManualFullUpdateCheck()
        {
            Copy2CallSelfUpdateLog.Write("manual_full_update_requested", "source=settings");
            Copy2CallSelfUpdateService.StartManualCheck(this, strVersion);
        }

    }
}
