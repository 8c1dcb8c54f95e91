/*
 * Runs the form's Asterisk manager connection and its Outlook contact side.
 * CreateAsteriskConnection resolves settings through AsteriskSettingsService and builds an
 * unconnected ManagerConnection with every event handler attached; ConnectToAsterisk later logs it
 * in, and RecreateAsteriskConnection logs the old one off before building anew. With no extension,
 * DisableAsteriskMonitoringNoExtension clears AstCon, the call state and the tray on the UI
 * thread. For Outlook, installation and profile checks gate COM access, a contacts cache is read
 * at startup and bound to the grid two seconds later, a refresh to Outlook starts after five
 * seconds, and a settings save compares before-and-after snapshots to choose between a full sync
 * and a grid reapply.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Formatters.Binary;
using AsterNET.Manager;
using AsterNET.Manager.Event;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using System.Xml.Linq;
using System.Configuration;
using Gma.System.MouseKeyHook;

namespace Copy2Call
{
    public partial class Copy2Call : Form
    {
        /// <summary>
        /// Stores a new connection in AstCon but does not log in; ConnectToAsterisk does that.
        /// AstCon is left null when the host is blank or any step throws. When no extension is
        /// configured, control passes to DisableAsteriskMonitoringNoExtension.
        /// </summary>
        private void CreateAsteriskConnection()
        {
            try
            {
                AsteriskRuntimeSettings runtimeSettings = AsteriskSettingsService.GetRuntimeSettings();
                // This runs before any early return, so even a run that builds no connection
                // leaves the event config cache in step with the settings just resolved.
                RefreshAsteriskEventConfigCache(runtimeSettings, "create-connection");
                if (string.IsNullOrWhiteSpace(runtimeSettings.Host))
                {
                    StartupDiagnostic.Log("asterisk_connection_not_created", "reason=missingHost");
                    AstCon = null;
                    return;
                }

                // A list holding only blank entries counts as empty, so ["", " "] takes this
                // branch just as a null list does.
                if (!HasRuntimeExtensions(runtimeSettings))
                {
                    DisableAsteriskMonitoringNoExtension("create_connection");
                    return;
                }

                // A missing password is only logged. The connection is still built with an empty
                // password, so the failure appears later, at login.
                if (!runtimeSettings.HasPassword)
                {
                    StartupDiagnostic.Log("asterisk_connection_password_missing", "value=<masked>");
                }

                // The null-coalesce means ManagerConnection always gets a string for the password,
                // an empty one when none was resolved.
                AstCon = new ManagerConnection(runtimeSettings.Host, runtimeSettings.Port, runtimeSettings.AmiUsername, runtimeSettings.AmiPassword ?? string.Empty);
                AstCon.KeepAlive = true;
                // The handlers are attached to this new object only. Each recreate builds a fresh
                // object and attaches them again, so the replaced object keeps its own
                // subscriptions until it is logged off.
                AstCon.Cdr += new AsterNET.Manager.CdrEventHandler(astCon_Cdr);
                AstCon.ExtensionStatus += new ExtensionStatusEventHandler(astCon_ExtStatus);
                AstCon.NewChannel += new NewChannelEventHandler(astCon_NewChannel);
                AstCon.OriginateResponse += new OriginateResponseEventHandler(astCon_OriginateResponse);
                AstCon.Hangup += new HangupEventHandler(astCon_Hangup);
                AstCon.NewState += new NewStateEventHandler(astCon_NewState);
                AstCon.Link += new LinkEventHandler(astCon_Link);
                AstCon.DialBegin += new DialBeginEventHandler(astCon_DialBegin);
                AstCon.DialEnd += new DialEndEventHandler(astCon_DialEnd);
                AstCon.BridgeEnter += new BridgeEnterEventHandler(astCon_BridgeEnter);
                AstCon.BridgeLeave += new BridgeLeaveEventHandler(astCon_BridgeLeave);
                AstCon.ConnectionState += new ConnectionStateEventHandler(astCon_ConnectionState);
                // The username is masked through Copy2CallEnvironmentService, and the password is
                // logged only as present or missing, never as its value.
                StartupDiagnostic.Log("asterisk_connection_created", "host=" + runtimeSettings.Host + "; port=" + runtimeSettings.Port + "; protocol=" + runtimeSettings.Protocol + "; username=" + Copy2CallEnvironmentService.MaskValueForLog("astUser", runtimeSettings.AmiUsername) + "; password=" + (runtimeSettings.HasPassword ? "<present>" : "<missing>") + "; extensions=" + BuildConfiguredExtensionSummary() + "; extensionSource=" + runtimeSettings.SourceSummary);
                // The no-extension shutdown passes true here, so a successful create and that
                // shutdown set the recheck timer in opposite ways.
                SetExtensionConfigurationRecheckTimer(false);
            }
            catch (Exception ex)
            {
                // Nulling AstCon on failure keeps callers from seeing a half-wired connection;
                // IsAsteriskConnected and ConnectToAsterisk both test AstCon for null.
                AstCon = null;
                StartupDiagnostic.Log("asterisk_connection_create_failed", "type=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Replaces the connection with one built from settings resolved afresh. AstCon is cleared
        /// before the old connection is logged off, so code that reads AstCon in between sees no
        /// connection rather than the one being closed. A logoff that throws is only logged and
        /// does not stop the new connection from being created.
        /// </summary>
        private void RecreateAsteriskConnection()
        {
            ManagerConnection oldConnection = AstCon;
            AstCon = null;
            // The flag and the tray icon told of the dropped link; the new one reports its own login.
            isAsteriskConnected = false;
            UpdateTrayIconState(false);
            if (oldConnection != null)
            {
                try
                {
                    oldConnection.Logoff();
                }
                catch (Exception ex)
                {
                    StartupDiagnostic.Log("asterisk_connection_recreate_logoff_failed", "type=" + ex.GetType().Name);
                }
            }

            // The new connection is not logged in here; the next ConnectToAsterisk call performs
            // Login on it.
            CreateAsteriskConnection();
        }

        /// <summary>
        /// Tests the list from the runtime settings, unlike HasConfiguredExtensions, which counts
        /// what GetConfiguredExtensionDigits returns.
        /// </summary>
        private static bool HasRuntimeExtensions(AsteriskRuntimeSettings settings)
        {
            return settings != null && settings.Extensions != null && settings.Extensions.Any(value => !string.IsNullOrWhiteSpace(value));
        }

        private static bool HasConfiguredExtensions()
        {
            return GetConfiguredExtensionDigits().Count > 0;
        }

        /// <summary>
        /// Shuts Asterisk monitoring down when no extension is set. Called off the UI thread, it
        /// posts itself with BeginInvoke and returns at once, so the shutdown happens later. State
        /// is reset first: the connection reference, call tracking, tray, octopus state and the
        /// extension settings. The recheck timer is then armed, and only after that is the old
        /// connection logged off.
        /// </summary>
        private void DisableAsteriskMonitoringNoExtension(string reason)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(DisableAsteriskMonitoringNoExtension), reason);
                return;
            }

            ManagerConnection oldConnection = AstCon;
            AstCon = null;
            isAsteriskConnected = false;
            ResetCurrentAsteriskCallTracking();
            SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
            UpdateTrayIconState(false);
            SetOctopusState(OctopusState.Idle);
            // Blanking astExten and astPeerID means later reads, such as the title text, find no
            // extension.
            ConfigurationManager.AppSettings["astExten"] = string.Empty;
            ConfigurationManager.AppSettings["astPeerID"] = string.Empty;
            SetExtensionConfigurationRecheckTimer(true);

            // The logoff comes after the state reset, so a logoff that throws is only logged and
            // cannot leave the form half reset.
            if (oldConnection != null)
            {
                try
                {
                    oldConnection.Logoff();
                }
                catch (Exception ex)
                {
                    StartupDiagnostic.Log("asterisk_no_extension_logoff_failed", "type=" + ex.GetType().Name);
                }
            }

            StartupDiagnostic.Log("asterisk_monitoring_disabled_no_extension", "reason=" + reason + "; source=" + BuildConfiguredExtensionSummary());
            UpdateAsteriskTitle();
        }

        /// <summary>
        /// Only true when an object exists and AsterNET reports it connected. A connection created
        /// but not yet logged in counts as not connected.
        /// </summary>
        private bool IsAsteriskConnected()
        {
            return AstCon != null && AstCon.IsConnected();
        }

        /// <summary>
        /// The extension check comes before the connection check, so a form with no extension never
        /// reads as reconnecting. For example, host "pbx" with no extension gives "Not connected -
        /// no extension configured (pbx)". With extension 201 and a live link it gives "Connected
        /// to: pbx Ext:201".
        /// </summary>
        private string BuildAsteriskTitleSuffix()
        {
            string host = ConfigurationManager.AppSettings["astHost"] ?? string.Empty;
            string extension = ConfigurationManager.AppSettings["astExten"] ?? string.Empty;

            if (!HasConfiguredExtensions())
            {
                return string.IsNullOrWhiteSpace(host)
                    ? "Not connected - no extension configured"
                    : "Not connected - no extension configured (" + host + ")";
            }

            if (!IsAsteriskConnected())
            {
                return "Disconnected, reconnecting to " + host + "...";
            }

            return "Connected to: " + host + " Ext:" + extension;
        }

        /// <summary>
        /// Text is a form property, so a call from another thread posts itself back through
        /// BeginInvoke and returns before the title changes.
        /// </summary>
        private void UpdateAsteriskTitle()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateAsteriskTitle));
                return;
            }

            this.Text = formText + " [v.3.6.11] Bravonix Computer Solutions Ltd.          " + BuildAsteriskTitleSuffix();
        }

        /// <summary>
        /// Logs in on a connection. The parameter has the same name as the AstCon field, so bare
        /// AstCon here means the parameter and this.AstCon means the field. A missing extension
        /// leads to the shutdown path and no login. Any exception is logged by its type name only.
        /// </summary>
        private void ConnectToAsterisk(ManagerConnection AstCon)
        {
            using (StartupDiagnostic.Stage("asterisk_timer_connect_attempt"))
            {
                try
                {
                    if (!HasConfiguredExtensions())
                    {
                        DisableAsteriskMonitoringNoExtension("connect_attempt");
                        StartupDiagnostic.Log("asterisk_timer_connect_attempt_result", "connected=false; reason=noExtension");
                        return;
                    }

                    // Both null creates the connection and takes the field. Only the parameter
                    // null falls back to the field. A non-null parameter is used as given, even
                    // when the field holds another object.
                    if (AstCon == null && this.AstCon == null)
                    {
                        CreateAsteriskConnection();
                        AstCon = this.AstCon;
                    }
                    else if (AstCon == null)
                    {
                        AstCon = this.AstCon;
                    }

                    // AstCon can still be null here when CreateAsteriskConnection gave up, for
                    // instance for a blank host, and then no login is tried.
                    if (AstCon != null)
                    {
                        AstCon.Login();
                    }
                    // IsConnected is read right after Login returns, so the logged result reflects
                    // the state at that moment.
                    StartupDiagnostic.Log("asterisk_timer_connect_attempt_result", "connected=" + (AstCon != null && AstCon.IsConnected()));
                }
                catch (Exception ex)
                {
                    StartupDiagnostic.Log("asterisk_timer_connect_attempt_error", "type=" + ex.GetType().Name);
                    // ignore, will retry
                }
            }
        }
        /// <summary>
        /// Tries the registry first and falls back to looking up the Outlook COM ProgID. A
        /// COMException from that lookup is read as not installed.
        /// </summary>
        public bool IsOutlookInstalled()
        {
            if (IsOutlookInstalledREG())
            {
                return true;
            }

            try
            { 
                return (System.Type.GetTypeFromProgID("Outlook.Application") != null);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
        }
        /// <summary>
        /// Either the machine-wide Outlook key or the per-user key under 16.0 counts as installed.
        /// Any exception, such as denied registry access, reads as not installed.
        /// </summary>
        public static bool IsOutlookInstalledREG()
        {
            try {
                using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Office\\Outlook")) {
                    if (localMachineKey != null) {
                        return true;
                    }
                }
                using (RegistryKey currentUserKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\Outlook")) {
                    if (currentUserKey != null) {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception) {
                return false;
            }
        }
        /// <summary>
        /// Walks the profile roots in the order listed and stops at the first one with at least one
        /// profile subkey or a non-blank DefaultProfile value. A missing key is skipped. An
        /// exception on any key ends the search at once with false and a reason naming the
        /// exception type, even if a later root would have held a profile.
        /// </summary>
        private static bool HasConfiguredOutlookProfile(out string reason)
        {
            string[] profileKeys = new string[]
            {
                "Software\\Microsoft\\Office\\16.0\\Outlook\\Profiles",
                "Software\\Microsoft\\Office\\15.0\\Outlook\\Profiles",
                "Software\\Microsoft\\Office\\14.0\\Outlook\\Profiles",
                "Software\\Microsoft\\Office\\12.0\\Outlook\\Profiles",
                "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles"
            };

            foreach (string profileKeyPath in profileKeys)
            {
                try
                {
                    using (RegistryKey profilesKey = Registry.CurrentUser.OpenSubKey(profileKeyPath))
                    {
                        if (profilesKey == null)
                        {
                            continue;
                        }

                        string[] profileNames = profilesKey.GetSubKeyNames();
                        object defaultProfile = profilesKey.GetValue("DefaultProfile");
                        if ((profileNames != null && profileNames.Length > 0) || (defaultProfile != null && !string.IsNullOrWhiteSpace(defaultProfile.ToString())))
                        {
                            reason = string.Empty;
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    reason = "Cannot read Outlook profile registry key: " + ex.GetType().Name;
                    return false;
                }
            }

            reason = "Outlook is not configured";
            return false;
        }
        /// <summary>
        /// Logs only when the previous check did not succeed, so repeated successes write a single
        /// entry. MarkOutlookUnavailable logs on every call.
        /// </summary>
        private void MarkOutlookAvailable(string context)
        {
            if (!lastOutlookAvailabilityCheckSucceeded)
            {
                StartupDiagnostic.Log("outlook_available", "context=" + context);
            }

            lastOutlookAvailabilityCheckSucceeded = true;
            outlookUnavailableReason = string.Empty;
        }
        private void MarkOutlookUnavailable(string context, string reason)
        {
            lastOutlookAvailabilityCheckSucceeded = false;
            // A blank reason is replaced, so outlookUnavailableReason is never empty after this
            // call.
            outlookUnavailableReason = string.IsNullOrWhiteSpace(reason) ? "Outlook is not configured" : reason;
            StartupDiagnostic.Log("outlook_unavailable", "context=" + context + "; reason=" + outlookUnavailableReason);
        }
        /// <summary>
        /// Uses the stored isOLinstalled flag as it stands and does not probe installation again.
        /// The profile check then runs against the registry on every call.
        /// </summary>
        private bool IsOutlookConfiguredForComAccess(string context)
        {
            if (!isOLinstalled)
            {
                MarkOutlookUnavailable(context, "Outlook is not installed");
                return false;
            }

            string profileReason;
            if (!HasConfiguredOutlookProfile(out profileReason))
            {
                MarkOutlookUnavailable(context, profileReason);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Checks three gates in order: the useOutlook setting, at least one non-blank used
        /// account, and the install-and-profile check. The first two only log a skip reason. Only
        /// the third can show a message box, and only when showUnavailableMessage is true.
        /// </summary>
        private bool CanUseOutlookContacts(string context, bool showUnavailableMessage)
        {
            if (!Properties.Settings.Default.useOutlook)
            {
                StartupDiagnostic.Log("outlook_contacts_skip", "context=" + context + "; reason=disabled");
                return false;
            }

            if (GetUsedOutlookAccountCount() == 0)
            {
                StartupDiagnostic.Log("outlook_contacts_skip", "context=" + context + "; reason=noUsedAccounts");
                return false;
            }

            if (!IsOutlookConfiguredForComAccess(context))
            {
                if (showUnavailableMessage)
                {
                    MessageBox.Show("Outlook is not configured. Copy2Call will run without Outlook contacts.", "Copy2Call", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }

            return true;
        }
        /// <summary>
        /// Attaches to a running Outlook instance when there is one. Only the single COM error code
        /// tested below leads to creating a new instance from the class ID; any other COM error is
        /// rethrown. The outer catch then marks Outlook unavailable and returns false with a null
        /// application.
        /// </summary>
        private bool TryGetOutlookApplication(string context, out Microsoft.Office.Interop.Outlook.Application application)
        {
            application = null;
            if (!IsOutlookConfiguredForComAccess(context))
            {
                return false;
            }

            try
            {
                try
                {
                    application = (Microsoft.Office.Interop.Outlook.Application)Marshal.GetActiveObject("Outlook.Application");
                    StartupDiagnostic.Log("outlook_application_source", "context=" + context + "; source=running");
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x800401E3))
                    {
                        throw;
                    }
                    application = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
                    StartupDiagnostic.Log("outlook_application_source", "context=" + context + "; source=new");
                }
                MarkOutlookAvailable(context);
                return true;
            }
            catch (Exception ex)
            {
                MarkOutlookUnavailable(context, "Outlook is not configured or cannot be opened: " + ex.GetType().Name);
                application = null;
                return false;
            }
        }
        string GetContactsCachePath()
        {
            return System.IO.Path.Combine(AppHistoryPath, "contacts.dat");
        }
        /// <summary>
        /// Reads the contacts cache at startup, only when Outlook use is on and a used account
        /// exists. The contacts are not bound straight away: they are parked in
        /// pendingCachedOutlookDirectory, and a timer binds them later. A missing, empty, wrongly
        /// typed or unreadable file returns false, leaving nothing pending.
        /// </summary>
        bool TryLoadCachedOutlookContactsAtStartup()
        {
            using (StartupDiagnostic.Stage("contacts_cache_startup_load_total"))
            {
                if (!Properties.Settings.Default.useOutlook || GetUsedOutlookAccountCount() == 0)
                {
                    StartupDiagnostic.Log("contacts_cache_startup_load_skip", "reason=outlookDisabledOrNoUsedAccounts");
                    return false;
                }

                string cachePath = GetContactsCachePath();
                StartupDiagnostic.LogFileProbe("contacts_cache_startup_file_probe", cachePath);
                try
                {
                    System.IO.FileInfo cacheInfo = new System.IO.FileInfo(cachePath);
                    if (!cacheInfo.Exists || cacheInfo.Length <= 0L)
                    {
                        StartupDiagnostic.Log("contacts_cache_startup_load_skip", "reason=missingOrEmpty");
                        return false;
                    }

                    BinaryFormatter binaryFmt = new BinaryFormatter();
                    List<OutlookDirectoryEntry> cachedContacts;
                    using (StartupDiagnostic.Stage("contacts_cache_deserialize"))
                    {
                        using (Stream loadStream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The as cast turns a file holding some other type into null rather
                            // than an exception, and the next check handles that case.
                            cachedContacts = binaryFmt.Deserialize(loadStream) as List<OutlookDirectoryEntry>;
                        }
                    }
                    if (cachedContacts == null)
                    {
                        StartupDiagnostic.Log("contacts_cache_startup_load_failed", "reason=unexpectedType");
                        return false;
                    }

                    pendingCachedOutlookDirectory = cachedContacts;
                    QueueCachedOutlookGridBind();
                    StartupDiagnostic.Log("contacts_cache_startup_load_success", "contactsCount=" + cachedContacts.Count + "; bind=deferred");
                    return true;
                }
                catch (Exception ex)
                {
                    StartupDiagnostic.Log("contacts_cache_startup_load_error", "type=" + ex.GetType().Name);
                    return false;
                }
            }
        }
        /// <summary>
        /// Counts every non-blank entry, duplicates included, while GetUsedOutlookAccountsSnapshot
        /// removes duplicates. For example, ["A", "a", " "] counts 2 here but snapshots as the
        /// single entry "A".
        /// </summary>
        int GetUsedOutlookAccountCount()
        {
            if (Properties.Settings.Default.usedAccounts == null)
            {
                return 0;
            }

            int count = 0;
            foreach (string account in Properties.Settings.Default.usedAccounts)
            {
                if (!string.IsNullOrWhiteSpace(account))
                {
                    count++;
                }
            }

            return count;
        }
        /// <summary>
        /// Copies the Outlook-related settings so that ApplyOutlookSettingsAfterSettingsSave can
        /// compare the values before a save with those after it.
        /// </summary>
        OutlookSettingsSnapshot CaptureOutlookSettingsSnapshot()
        {
            return new OutlookSettingsSnapshot
            {
                UseOutlook = Properties.Settings.Default.useOutlook,
                EnableAutoRefresh = Properties.Settings.Default.enableOLRefresh,
                AutoRefreshMinutes = Properties.Settings.Default.OLRefreshTime,
                UsedAccounts = GetUsedOutlookAccountsSnapshot(),
                ShowFullName = Properties.Settings.Default.showFullName,
                ShowNickname = Properties.Settings.Default.showNickname,
                ShowMobileTelephone = Properties.Settings.Default.showMobileTelephone,
                ShowCompanyTelephone = Properties.Settings.Default.showCompanyTelephone,
                ShowHomeTelephone = Properties.Settings.Default.showHomeTelephone,
                ShowHomeTelephone2 = Properties.Settings.Default.showHomeTelephone2,
                ShowBusinessTelephone = Properties.Settings.Default.showBusinessTelephone,
                ShowBusinessTelephone2 = Properties.Settings.Default.showBusinessTelephone2,
                ShowOtherTelephone = Properties.Settings.Default.showOtherTelephone,
                ShowPrimaryTelephone = Properties.Settings.Default.showPrimaryTelephone,
                ShowCompanyName = Properties.Settings.Default.showCompanyName,
                ShowEmail = Properties.Settings.Default.showEmail
            };
        }

        /// <summary>
        /// Reloads the JSON config into the settings property collection, then calls
        /// Settings.Default.Reload, so a snapshot taken right after reads the saved values.
        /// </summary>
        void ReloadSettingsMirrorFromJsonForSettingsApply(string reason)
        {
            UnifiedConfigService.ReloadCurrentConfig(Properties.Settings.Default.Properties);
            Properties.Settings.Default.Reload();
            StartupDiagnostic.Log("settings_json_mirror_reloaded", "reason=" + reason + "; path=" + UnifiedConfigService.ConfigPath + "; memoryOutlookFields=" + SettingsSaveTrace.SummarizeOutlookFieldsFromMemory());
        }
        internal string BuildSettingsSaveTraceGridSummary()
        {
            return "outlookVisibleColumns=" + SummarizeVisibleGridColumns(outlookGridView) + "; historyVisibleColumns=" + SummarizeVisibleGridColumns(historyGridView);
        }
        string SummarizeVisibleGridColumns(DataGridView grid)
        {
            if (grid == null || grid.Columns == null)
            {
                return "<none>";
            }

            return string.Join(",", grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Visible)
                .OrderBy(column => column.DisplayIndex)
                .Select(column => string.IsNullOrWhiteSpace(column.Name) ? column.HeaderText : column.Name)
                .ToArray());
        }
        /// <summary>
        /// Normalises the account list: blanks are dropped, entries are trimmed, duplicates that
        /// differ only in case are removed, and the rest is sorted ignoring case. The same accounts
        /// in another order or case therefore give equal snapshots.
        /// </summary>
        string[] GetUsedOutlookAccountsSnapshot()
        {
            if (Properties.Settings.Default.usedAccounts == null)
            {
                return new string[0];
            }

            return Properties.Settings.Default.usedAccounts.Cast<string>()
                .Where(account => !string.IsNullOrWhiteSpace(account))
                .Select(account => account.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(account => account, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        /// <summary>
        /// Treats a null array as empty and compares by position, ignoring case. This works because
        /// both inputs come sorted from GetUsedOutlookAccountsSnapshot; for example, ["a", "B"]
        /// equals ["A", "b"].
        /// </summary>
        bool AreStringSnapshotsEqual(string[] before, string[] after)
        {
            before = before ?? new string[0];
            after = after ?? new string[0];
            if (before.Length != after.Length)
            {
                return false;
            }

            for (int i = 0; i < before.Length; i++)
            {
                if (!string.Equals(before[i], after[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Covers only the twelve column visibility flags. UseOutlook, the accounts and the
        /// auto-refresh values are compared separately by the caller.
        /// </summary>
        bool HasOutlookFieldVisibilityChanged(OutlookSettingsSnapshot before, OutlookSettingsSnapshot after)
        {
            return before.ShowFullName != after.ShowFullName
                || before.ShowNickname != after.ShowNickname
                || before.ShowMobileTelephone != after.ShowMobileTelephone
                || before.ShowCompanyTelephone != after.ShowCompanyTelephone
                || before.ShowHomeTelephone != after.ShowHomeTelephone
                || before.ShowHomeTelephone2 != after.ShowHomeTelephone2
                || before.ShowBusinessTelephone != after.ShowBusinessTelephone
                || before.ShowBusinessTelephone2 != after.ShowBusinessTelephone2
                || before.ShowOtherTelephone != after.ShowOtherTelephone
                || before.ShowPrimaryTelephone != after.ShowPrimaryTelephone
                || before.ShowCompanyName != after.ShowCompanyName
                || before.ShowEmail != after.ShowEmail;
        }
        bool HasLoadedOutlookContacts()
        {
            return OutlookDirectory != null && OutlookDirectory.Count > 0;
        }
        /// <summary>
        /// Binds any pending cached contacts, then binds OutlookDirectory when no binding list
        /// exists yet, and redoes the view setup without contacting Outlook. When search text is
        /// present, the view is set up without its default state and the grid is filtered again
        /// with that text.
        /// </summary>
        void ReapplyOutlookGridWithoutSync(string reason)
        {
            BindPendingCachedOutlookContacts("settings_" + reason);
            if (OutlookDirectory != null && outlookBindDir == null)
            {
                BindOutlookDirectoryToGrid(OutlookDirectory);
            }
            StartupDiagnostic.Log("settings_outlook_sync_skipped", "reason=" + reason + "; contactsLoaded=" + HasLoadedOutlookContacts() + "; useOutlook=" + Properties.Settings.Default.useOutlook + "; usedAccountsCount=" + GetUsedOutlookAccountCount());
            bool activeSearch = !string.IsNullOrWhiteSpace(GetOutlookSearchText());
            SetupOutlookView(!activeSearch, activeSearch ? "settings_save_search_active_" + reason : "settings_save_" + reason);
            if (outlookBindDir != null && LocalDirectory != null && activeSearch)
            {
                OutlookFilterGridView(outlookBindDir, LocalDirectory, GetOutlookSearchText());
            }
            QueueFocusActiveSearchField();
        }
        /// <summary>
        /// Chooses how to update the Outlook grid after a settings save. The reload comes first so
        /// that the after snapshot holds the saved values. The category only feeds the log, picked
        /// by priority with accounts first. The action is decided separately: a full sync only when
        /// Outlook is on with used accounts and either the accounts changed or Outlook was just
        /// switched on with no contacts loaded; every other case reapplies the grid.
        /// </summary>
        void ApplyOutlookSettingsAfterSettingsSave(OutlookSettingsSnapshot before)
        {
            StartupDiagnostic.Log("settings_main_outlook_apply_begin", "beforeMemoryFields=" + FormatOutlookSnapshot(before) + "; gridBefore=" + BuildSettingsSaveTraceGridSummary());
            ReloadSettingsMirrorFromJsonForSettingsApply("main-apply-outlook-before-after-snapshot");
            OutlookSettingsSnapshot after = CaptureOutlookSettingsSnapshot();
            bool useOutlookChanged = before.UseOutlook != after.UseOutlook;
            bool accountsChanged = !AreStringSnapshotsEqual(before.UsedAccounts, after.UsedAccounts);
            bool fieldVisibilityChanged = HasOutlookFieldVisibilityChanged(before, after);
            bool autoRefreshChanged = before.EnableAutoRefresh != after.EnableAutoRefresh || before.AutoRefreshMinutes != after.AutoRefreshMinutes;
            string category;
            if (accountsChanged)
            {
                category = "AccountsChanged";
            }
            else if (useOutlookChanged)
            {
                category = "UseOutlookChanged";
            }
            else if (fieldVisibilityChanged && !autoRefreshChanged)
            {
                category = "FieldVisibilityOnly";
            }
            else if (fieldVisibilityChanged && autoRefreshChanged)
            {
                category = "FieldVisibilityAndAutoRefreshChanged";
            }
            else if (autoRefreshChanged)
            {
                category = "AutoRefreshChanged";
            }
            else
            {
                category = "OtherSettingsOnly";
            }

            bool hasUsedAccounts = after.UsedAccounts != null && after.UsedAccounts.Length > 0;
            bool performGridSync = false;
            string actionReason = "reapplyGridOnly";
            // Example: only ShowEmail toggled gives category FieldVisibilityOnly and no sync. The
            // grid is reapplied and the window is auto-sized.
            if (after.UseOutlook && hasUsedAccounts)
            {
                if (accountsChanged)
                {
                    performGridSync = true;
                    actionReason = "accountsChanged";
                }
                else if (useOutlookChanged && !HasLoadedOutlookContacts())
                {
                    performGridSync = true;
                    actionReason = "useOutlookEnabledWithoutLoadedContacts";
                }
            }
            StartupDiagnostic.Log("settings_outlook_change_summary", "category=" + category + "; useOutlookChanged=" + useOutlookChanged + "; accountsChanged=" + accountsChanged + "; fieldVisibilityChanged=" + fieldVisibilityChanged + "; autoRefreshChanged=" + autoRefreshChanged + "; shouldRunFullSync=" + performGridSync + "; actionReason=" + actionReason + "; afterMemoryFields=" + FormatOutlookSnapshot(after) + "; gridBeforeReapply=" + BuildSettingsSaveTraceGridSummary());
            // The auto-size flags are set whenever visible fields change, on both paths. Only the
            // reapply path below applies the new size straight away.
            if (fieldVisibilityChanged)
            {
                startupAutoMainWindowSizeApplied = false;
                pendingAutoMainWindowSize = true;
                pendingAutoMainWindowSizeReason = "settings_save_outlook_fields_changed";
            }
            if (performGridSync)
            {
                OutlookRefreshContactsGrid();
            }
            else
            {
                ReapplyOutlookGridWithoutSync(category);
                StartupDiagnostic.Log("settings_main_outlook_apply_end", "category=" + category + "; gridAfter=" + BuildSettingsSaveTraceGridSummary());
                if (fieldVisibilityChanged)
                {
                    ApplyAutoMainWindowSize(true, "settings_save_outlook_fields_changed", true);
                }
            }
        }
        string FormatOutlookSnapshot(OutlookSettingsSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return "<null>";
            }

            return "UseOutlook=" + snapshot.UseOutlook + "; FullName=" + snapshot.ShowFullName + "; Nickname=" + snapshot.ShowNickname
                + "; Mobile=" + snapshot.ShowMobileTelephone + "; CompanyMain=" + snapshot.ShowCompanyTelephone + "; Home=" + snapshot.ShowHomeTelephone + "; Home2=" + snapshot.ShowHomeTelephone2
                + "; Work=" + snapshot.ShowBusinessTelephone + "; Work2=" + snapshot.ShowBusinessTelephone2 + "; Other=" + snapshot.ShowOtherTelephone
                + "; Primary=" + snapshot.ShowPrimaryTelephone + "; CompanyName=" + snapshot.ShowCompanyName + "; Email=" + snapshot.ShowEmail;
        }
        /// <summary>
        /// A null directory becomes an empty list. LocalDirectory is a separate copy, while the
        /// binding list wraps OutlookDirectory itself.
        /// </summary>
        void BindOutlookDirectoryToGrid(System.Collections.Generic.List<OutlookDirectoryEntry> directory)
        {
            OutlookDirectory = directory ?? new System.Collections.Generic.List<OutlookDirectoryEntry>();
            LocalDirectory = new System.Collections.Generic.List<OutlookDirectoryEntry>(OutlookDirectory);
            outlookBindDir = new SortableBindingList<OutlookDirectoryEntry>(OutlookDirectory);
            outlookGridView.AutoGenerateColumns = true;
            outlookGridView.DataSource = outlookBindDir;
        }
        /// <summary>
        /// Queues the bind only once: the flag is not cleared here, so later calls return early.
        /// The timer is created on first use with a 2000 ms interval and restarted, which gives
        /// startup that delay before the grid is bound.
        /// </summary>
        void QueueCachedOutlookGridBind()
        {
            if (hasQueuedCachedOutlookGridBind)
            {
                return;
            }

            hasQueuedCachedOutlookGridBind = true;
            if (cachedOutlookGridBindTimer == null)
            {
                cachedOutlookGridBindTimer = new System.Windows.Forms.Timer();
                cachedOutlookGridBindTimer.Interval = 2000;
                cachedOutlookGridBindTimer.Tick += CachedOutlookGridBindTimer_Tick;
            }

            cachedOutlookGridBindTimer.Stop();
            cachedOutlookGridBindTimer.Start();
            StartupDiagnostic.Log("contacts_cache_grid_bind_queued", "delayMs=" + cachedOutlookGridBindTimer.Interval);
        }
        /// <summary>
        /// The timer is stopped before binding, so each start leads to a single bind.
        /// </summary>
        void CachedOutlookGridBindTimer_Tick(object sender, EventArgs e)
        {
            cachedOutlookGridBindTimer.Stop();
            BindPendingCachedOutlookContacts("startup_timer");
        }
        /// <summary>
        /// Takes the pending list and clears it before binding. Whichever trigger runs second, the
        /// timer or a settings reapply, then finds nothing to do and returns.
        /// </summary>
        void BindPendingCachedOutlookContacts(string trigger)
        {
            if (pendingCachedOutlookDirectory == null)
            {
                return;
            }

            using (StartupDiagnostic.Stage("contacts_cache_deferred_grid_bind"))
            {
                List<OutlookDirectoryEntry> cachedContacts = pendingCachedOutlookDirectory;
                pendingCachedOutlookDirectory = null;
                BindOutlookDirectoryToGrid(cachedContacts);
                SetupOutlookView(true, "setup_outlook_view");
                StartupDiagnostic.Log("contacts_cache_deferred_grid_bind_result", "trigger=" + trigger + "; contactsCount=" + cachedContacts.Count);
                QueueVisibleOpenSizingPasses("contacts_cache_bind_" + trigger);
                QueueFocusActiveSearchField();
            }
        }
        /// <summary>
        /// Writes a .tmp file first and then swaps it in with File.Replace, removing the backup
        /// afterwards; on a first save the file is moved into place instead. A leftover .tmp is
        /// deleted beforehand because CreateNew fails on an existing file. If serialising fails,
        /// the earlier cache file stays untouched, and the exception reaches the caller.
        /// </summary>
        void SaveContactsCacheAtomically(List<OutlookDirectoryEntry> directory)
        {
            Directory.CreateDirectory(AppHistoryPath);
            string cachePath = GetContactsCachePath();
            string tempPath = cachePath + ".tmp";
            string backupPath = cachePath + ".bak";

            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            BinaryFormatter binaryFmt = new BinaryFormatter();
            using (Stream saveStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                binaryFmt.Serialize(saveStream, directory);
                saveStream.Flush();
            }

            if (File.Exists(cachePath))
            {
                File.Replace(tempPath, cachePath, backupPath, true);
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }
            }
            else
            {
                File.Move(tempPath, cachePath);
            }
        }
        /// <summary>
        /// Queues the refresh once and keeps the first reason, which is logged when the refresh
        /// starts. The timer does not require a visible window and waits 5000 ms.
        /// </summary>
        void QueueDeferredOutlookRefresh(string reason)
        {
            if (hasQueuedDeferredOutlookRefresh)
            {
                return;
            }

            hasQueuedDeferredOutlookRefresh = true;
            deferredOutlookRefreshReason = reason;
            StartupDiagnostic.Log("outlook_deferred_refresh_queued", "reason=" + reason);
            StartDeferredOutlookRefreshTimer("startup_timer", false, 5000);
        }
        /// <summary>
        /// Math.Max keeps the delay at least 1 ms, so an interval of 0 becomes 1. After the delay,
        /// StartDeferredOutlookRefreshInBackground runs on a thread-pool thread, not on the UI
        /// thread.
        /// </summary>
        void StartDeferredOutlookRefreshTimer(string trigger, bool requireVisibleWindow, int intervalMs)
        {
            int delayMs = Math.Max(1, intervalMs);
            StartupDiagnostic.Log("outlook_deferred_refresh_timer_start", "trigger=" + trigger + "; delayMs=" + delayMs);
            Task.Run(async () =>
            {
                await Task.Delay(delayMs);
                StartDeferredOutlookRefreshInBackground(trigger, requireVisibleWindow);
            });
        }
        /// <summary>
        /// Puts the Outlook tab back at index 0 and the History tab after it. Math.Min keeps the
        /// insert index within the tab count; since the Outlook tab is present by then, History
        /// lands at index 1.
        /// </summary>
        void EnsureOutlookTabsAvailable()
        {
            if (!tabPages.TabPages.Contains(tabOutlook2))
            {
                tabPages.TabPages.Insert(0, tabOutlook2);
            }
            if (!tabPages.TabPages.Contains(tabHistory2))
            {
                tabPages.TabPages.Insert(Math.Min(1, tabPages.TabPages.Count), tabHistory2);
            }
        }
        /// <summary>
        /// This overload always requires a visible, non-minimised window.
        /// </summary>
        void TryStartDeferredOutlookRefresh(string trigger)
        {
            TryStartDeferredOutlookRefresh(trigger, true);
        }
        /// <summary>
        /// Starts the refresh at most once. It returns early when already started or never queued,
        /// when the form is disposed or has no handle (BeginInvoke needs one), when a visible
        /// window is required and missing, or when Outlook cannot be used. The started flag is set
        /// before ConnectToOutlook is posted to the UI thread.
        /// </summary>
        void TryStartDeferredOutlookRefresh(string trigger, bool requireVisibleWindow)
        {
            if (hasStartedDeferredOutlookRefresh || !hasQueuedDeferredOutlookRefresh)
            {
                return;
            }

            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            if (requireVisibleWindow)
            {
                if (!Visible || WindowState == FormWindowState.Minimized)
                {
                    return;
                }
            }

            // A skip leaves hasStartedDeferredOutlookRefresh false, so a later trigger can try
            // again once Outlook becomes usable.
            if (!CanUseOutlookContacts("deferred_refresh_" + trigger, false))
            {
                StartupDiagnostic.Log("outlook_deferred_refresh_skip", "trigger=" + trigger + "; reason=outlookUnavailableOrDisabled");
                return;
            }

            hasStartedDeferredOutlookRefresh = true;
            StartupDiagnostic.Log("outlook_deferred_refresh_start", "trigger=" + trigger + "; reason=" + deferredOutlookRefreshReason);
            BeginInvoke(new Action(() =>
            {
                // The form can close between posting and running, so the disposal check is
                // repeated inside the posted action.
                if (IsDisposed)
                {
                    return;
                }

                using (StartupDiagnostic.Stage("connect_to_outlook_deferred_call"))
                {
                    ConnectToOutlook();
                }
            }));
        }
    }
}
