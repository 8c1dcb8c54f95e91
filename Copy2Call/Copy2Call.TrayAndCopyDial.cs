/*
 * Loads mail-client contacts into a list, sets up the contact and call-history grids, moves the
 * main window to and from the tray, and turns a double Ctrl+C into a dial. The first Ctrl+C
 * records what the clipboard held, and the second starts a timed check whose handler compares the
 * clipboard again and then either dials a phone number it finds or brings the window back. Many
 * fields are shared across these methods: the clipboard-tracking fields, the saved window state
 * and bounds, and the pending outgoing call. A dial attempt is first recorded with
 * BeginPendingOutgoingCall, and LogPendingOutgoingAttempt later writes it to the call log if it is
 * still fresh. Most steps also write named events through StartupDiagnostic.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Data;
using System.Text.RegularExpressions;
using System.Media;
using AsterNET.Manager;
using AsterNET.Manager.Event;
using System.Runtime.InteropServices;
using System.Drawing;
using System.ComponentModel;
using Gma.System.MouseKeyHook;
using Copy2Call.Properties;
using System.Configuration;
using System.Security.Principal;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace Copy2Call
{
    public partial class Copy2Call : Form
    {
        //get Outlook Contacts
        public List<Microsoft.Office.Interop.Outlook.ContactItem> GetListOfContacts(Microsoft.Office.Interop.Outlook.Application OutlookApp = null)
        {
            // The whole load is timed as one diagnostic stage, so every early return below also
            // closes the stage.
            using (StartupDiagnostic.Stage("get_list_of_contacts_total"))
            {

            // The list stays null only when a load is already running, so callers can tell a
            // skipped load (null) from one that found nothing (empty list).
            List<Microsoft.Office.Interop.Outlook.ContactItem> listOfContacts = null;

            // bail out if a load is already running
            if (isGetContactStarted == true)
            {
                StartupDiagnostic.Log("get_list_of_contacts_skipped", "reason=alreadyStarted");
                // Returns null rather than an empty list, so a caller that overlaps a running load
                // must check for null before using the result.
                return listOfContacts;
            }

            // Re-entry flag: it is set here and cleared on every exit path below, including when
            // getting the application fails and after a caught enumeration error.
            isGetContactStarted = true;
            Microsoft.Office.Interop.Outlook.Application OutlookInst;

            // A caller may pass an application instance it already holds; otherwise one is looked
            // up, and a failed lookup ends the load at once.
            if (OutlookApp == null)
            {
                // get Outlook instance
                if (!TryGetOutlookApplication("get_list_of_contacts", out OutlookInst))
                {
                    // The flag is cleared before this early return, otherwise every later load
                    // would be skipped as already running.
                    isGetContactStarted = false;
                    return new List<Microsoft.Office.Interop.Outlook.ContactItem>();
                }
            }
            else
            {
                OutlookInst = OutlookApp;
            }

            Microsoft.Office.Interop.Outlook.Items folderItems = null;
            Microsoft.Office.Interop.Outlook.NameSpace OutlookNS = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder Contacts = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder ContactsFolder = null;
            Microsoft.Office.Interop.Outlook.Stores OutlookStores = null;
            Microsoft.Office.Interop.Outlook.Folders folders = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder storeRoot = null;
            // Counts the stores whose display name matched the usedAccounts setting, for the
            // result log only.
            int selectedStores = 0;
            try
            {
                using (StartupDiagnostic.Stage("outlook_accounts_and_contact_enumeration"))
                {
                // initializing list of contacts
                Microsoft.Office.Interop.Outlook.NameSpace outlookSession = OutlookInst.Session;
                OutlookStores = outlookSession.Stores;
                Microsoft.Office.Interop.Outlook.Accounts outlookAccountItems = outlookSession.Accounts;
                // Logs the store count, the account count and the number of accounts selected in
                // settings before any folder is walked.
                StartupDiagnostic.Log("outlook_store_account_counts",
                    "storesCount=" + OutlookStores.Count.ToString() +
                    "; accountsCount=" + outlookAccountItems.Count.ToString() +
                    "; usedAccountsCount=" + GetUsedOutlookAccountCount().ToString());
                // The result list is created only after the session, store and account data have
                // been read, so a failure before this point leaves it null until the catch block
                // replaces it with an empty list.
                listOfContacts = new List<Microsoft.Office.Interop.Outlook.ContactItem>();

                // look into all active stores (Store | Accounts) of the loggedin user in Outlook
                OutlookAccounts = new List<string>();

                // OutlookAccounts is rebuilt from scratch on every load and holds each store
                // display name once, even when two stores share a name; this runs for every store,
                // selected or not.
                foreach (Microsoft.Office.Interop.Outlook.Store CurrentStore in OutlookStores)
                {

                    if (!OutlookAccounts.Contains(CurrentStore.DisplayName))
                        OutlookAccounts.Add(CurrentStore.DisplayName);


                    // for each active store - find the active Outlook account in settings
                    if (Settings.Default.usedAccounts.Contains(CurrentStore.DisplayName))
                    {
                        // Only stores whose display name is in the usedAccounts setting are
                        // scanned for contacts; the other stores still appear in OutlookAccounts.
                        selectedStores++;
                        // looking into the Store sub folders
                        folders = CurrentStore.GetRootFolder().Folders;
                        // Office COM collections are indexed from 1, so the loop runs i = 1
                        // through Count inclusive; starting at 0 would fail on the first access.
                        for (var i = 1; folders.Count >= i; i++)
                        {
                            // Only the direct child folders of each store root are checked here;
                            // deeper levels are reached through the recursion in
                            // ExtractContactsFromFolder.
                            storeRoot = folders[i];

                            // (1) Online Accounts (| Gmail | Onlily/Office 365 Mailbox)
                            if (storeRoot.Store.ExchangeStoreType.Equals(Microsoft.Office.Interop.Outlook.OlExchangeStoreType.olExchangeMailbox)
                                && storeRoot.DefaultItemType.Equals(Microsoft.Office.Interop.Outlook.OlItemType.olContactItem))
                            {
                                //Exchange user mailbox
                                ExtractContactsFromFolder(listOfContacts, storeRoot);
                                // The continue stops a mailbox contact folder that is also shown
                                // as an address book from being extracted a second time by the
                                // next check.
                                continue;
                            }

                            // (2.1) PST Account (it is a different type)
                            // (2.2) Public folder contacs (live on any default folder - so you need to add it - as any other user)
                            // if from PST(2.1), or Public contacts root folder (2.2)
                            if ((storeRoot.DefaultItemType.Equals(Microsoft.Office.Interop.Outlook.OlItemType.olContactItem)
                                && storeRoot.ShowAsOutlookAB)
                                || storeRoot.Name.ToLower().Contains("public"))
                            {
                                // Contact folder for an IMAP account (from a PST maybe?).
                                ExtractContactsFromFolder(listOfContacts, storeRoot);

                            }
                        }
                    }

                }
                }

                // The ?. guards keep this log line from throwing; both lists are normally set by
                // this point on the success path.
                StartupDiagnostic.Log(
                    "outlook_contact_enumeration_result",
                    "selectedStoresCount=" + selectedStores.ToString() +
                    "; outlookAccountsCount=" + (OutlookAccounts?.Count ?? 0).ToString() +
                    "; contactItemsCount=" + (listOfContacts?.Count ?? 0).ToString());
            }
            catch (Exception getListOfContactsEx)
            {
                // Any failure during enumeration marks the mail client as unavailable and returns
                // an empty list, so items gathered before the failure are dropped.
                StartupDiagnostic.Log("outlook_contact_enumeration_error", "type=" + getListOfContactsEx.GetType().Name);
                MarkOutlookUnavailable("get_list_of_contacts", getListOfContactsEx.Message);
                listOfContacts = new List<Microsoft.Office.Interop.Outlook.ContactItem>();
            }
            finally
            {
                // Each object is released only when it was assigned, and the release is skipped
                // when it is null.
                if (folderItems != null) Marshal.ReleaseComObject(folderItems);
                if (Contacts != null) Marshal.ReleaseComObject(Contacts);
                if (ContactsFolder != null) Marshal.ReleaseComObject(ContactsFolder);
                if (OutlookNS != null) Marshal.ReleaseComObject(OutlookNS);


            }


            // Clearing the flag here lets the next load run.
            isGetContactStarted = false;
            return listOfContacts;
            }
        }

        /// <summary>
        /// Appends every contact item in the folder to the shared list and recurses into any item
        /// that is itself a folder; items of other types, such as distribution lists, are skipped.
        /// </summary>
        private static void ExtractContactsFromFolder(List<Microsoft.Office.Interop.Outlook.ContactItem> contactItemsList, Microsoft.Office.Interop.Outlook.MAPIFolder folder)
        {
            // main PST folder begins as a folder container
            Microsoft.Office.Interop.Outlook.Items folderContacts = folder.Items;

            // The public folders root holds subfolders rather than contacts, so the search
            // descends to a contact folder first.
            if (folder.Name.ToLower() == "all public folders")
            {
                Microsoft.Office.Interop.Outlook.MAPIFolder currentFolder = folder;
                // Descends through the first subfolder at each level until it reaches a folder
                // with no children, and takes that leaf's items. Sibling subfolders at each level
                // are not visited.
                while (currentFolder.Folders.Count != 0)
                {
                    var childFolders = currentFolder.Folders;
                    Marshal.ReleaseComObject(currentFolder);
                    // Index 1 is the first child, because the COM collection starts at 1.
                    currentFolder = childFolders[1];
                }
                folderContacts = currentFolder.Items;
                Marshal.ReleaseComObject(currentFolder);
            }

            // iterate over the items in a contact folder
            foreach (object folderItem in folderContacts)
            {
                // case for contact item
                if (folderItem is Microsoft.Office.Interop.Outlook.ContactItem)
                {
                    // The item object is kept as it is, so the caller holds live contact objects,
                    // not copies of their fields.
                    contactItemsList.Add(folderItem as Microsoft.Office.Interop.Outlook.ContactItem);
                    continue;
                }

                // case for folder - heading into recursion
                if (folderItem is Microsoft.Office.Interop.Outlook.Folder)
                {
                    // Recursion handles nested folders to any depth, and each level adds to the
                    // same list.
                    ExtractContactsFromFolder(contactItemsList, (Microsoft.Office.Interop.Outlook.Folder)folderItem);
                    continue;
                }

            }

        }


        /// <summary>
        /// The grid is set up only when the mail directory is on in settings, data and the grid
        /// exist, and at least one account is selected; otherwise the contacts tab is removed. In
        /// both cases the auto-refresh timer is rebuilt from settings.
        /// </summary>
        private void SetupOutlookView(bool recalculateGridLayout = true, string layoutReason = "setup_outlook_view")
        {
            using (StartupDiagnostic.Stage("setup_outlook_view_total"))
            {

            // Records the inputs that decide the branch below, so a missing contacts tab can be
            // traced back to the condition that failed.
            StartupDiagnostic.Log(
                "setup_outlook_view_state",
                "useOutlook=" + Settings.Default.useOutlook.ToString() +
                "; directoryIsNull=" + (OutlookDirectory == null).ToString() +
                "; usedAccountsCount=" + GetUsedOutlookAccountCount().ToString() +
                "; recalculateGridLayout=" + recalculateGridLayout.ToString() +
                "; layoutReason=" + layoutReason);

            // case for using the outlook directory
            if (Settings.Default.useOutlook && OutlookDirectory != null && outlookGridView != null && GetUsedOutlookAccountCount() > 0)
            {
                // Any error while setting up the grid is shown to the user in a message box and
                // does not stop the timer setup that follows.
                try
                {
                    // make sure the Outlook tabs are attached
                    EnsureOutlookTabsAvailable();


                    // Columns are looked up by name, so the bound data must contain every column
                    // named here; a missing name throws and ends up in the catch below.
                    outlookGridView.Columns["FullName"].HeaderText = "Full Name";
                    outlookGridView.Columns["FullName"].Visible = Settings.Default.showFullName;

                    outlookGridView.Columns["NickName"].HeaderText = "Name";
                    outlookGridView.Columns["NickName"].Visible = Settings.Default.showNickname;

                    outlookGridView.Columns["CompanyName"].HeaderText = "Company Name";
                    outlookGridView.Columns["CompanyName"].Visible = Settings.Default.showCompanyName;

                    outlookGridView.Columns["MobileTelephoneNumber"].HeaderText = "Mobile phone";
                    outlookGridView.Columns["MobileTelephoneNumber"].Visible = Settings.Default.showMobileTelephone;

                    outlookGridView.Columns["CompanyTelephoneNumber"].HeaderText = "Company phone";
                    outlookGridView.Columns["CompanyTelephoneNumber"].Visible = Settings.Default.showCompanyTelephone;

                    outlookGridView.Columns["BusinessTelephoneNumber"].HeaderText = "Work phone";
                    outlookGridView.Columns["BusinessTelephoneNumber"].Visible = Settings.Default.showBusinessTelephone;

                    outlookGridView.Columns["BusinessTelephoneNumber2"].HeaderText = "Work phone 2";
                    outlookGridView.Columns["BusinessTelephoneNumber2"].Visible = Settings.Default.showBusinessTelephone2;

                    outlookGridView.Columns["HomeTelephoneNumber"].HeaderText = "Home phone";
                    outlookGridView.Columns["HomeTelephoneNumber"].Visible = Settings.Default.showHomeTelephone;

                    outlookGridView.Columns["HomeTelephoneNumber2"].HeaderText = "Home phone 2";
                    outlookGridView.Columns["HomeTelephoneNumber2"].Visible = Settings.Default.showHomeTelephone2;

                    outlookGridView.Columns["OtherTelephoneNumber"].HeaderText = "Other phone";
                    outlookGridView.Columns["OtherTelephoneNumber"].Visible = Settings.Default.showOtherTelephone;

                    outlookGridView.Columns["PrimaryTelephoneNumber"].HeaderText = "Primary phone";
                    outlookGridView.Columns["PrimaryTelephoneNumber"].Visible = Settings.Default.showPrimaryTelephone;

                    outlookGridView.Columns["Email"].HeaderText = "E-mail";
                    outlookGridView.Columns["Email"].Visible = Settings.Default.showEmail;
                    // The client ID column is always hidden, whatever the settings say; it stays
                    // in the data but is not shown.
                    outlookGridView.Columns["ClientIDZoom"].HeaderText = "Client ID";
                    outlookGridView.Columns["ClientIDZoom"].Visible = false;

                    // The row header width is fixed at 44 pixels before the action columns are
                    // styled, which may draw into that area.
                    outlookGridView.RowHeadersWidth = GridRowHeaderWidth;
                    StyleOutlookGridActionColumns();

                    // Sorting by full name runs on every call, even when the layout is kept, so
                    // refreshed data comes back in order.
                    using (StartupDiagnostic.Stage("outlook_fullname_sort"))
                    {
                        ApplyOutlookFullNameSort();
                    }

                    // Column widths and the window size are recalculated
                    // only when a layout recalculation is requested.
                    if (recalculateGridLayout)
                    {
                        using (StartupDiagnostic.Stage("outlook_dynamic_column_widths"))
                        {
                            ApplyDynamicGridColumnWidths(outlookGridView);
                        }
                        using (StartupDiagnostic.Stage("automatic_grid_window_size_outlook"))
                        {
                            // Only the first auto-size after the flag is clear counts as the
                            // startup size; the flag is then set, so later recalculations are
                            // passed false.
                            bool isStartupAutoSize = !outlookAutoMainWindowSizeApplied;
                            ApplyAutoMainWindowSize(false, "setup_outlook_view_columns_loaded", isStartupAutoSize);
                            outlookAutoMainWindowSizeApplied = true;
                        }
                    }
                    else
                    {
                        // When the layout is kept, for example while a search filter is active,
                        // only the reason and the current client size are logged, and widths and
                        // window size stay as the user left them.
                        StartupDiagnostic.Log(
                            "setup_outlook_view_layout_preserved",
                            "reason=" + layoutReason +
                            "; searchActive=" + (!string.IsNullOrWhiteSpace(GetOutlookSearchText())).ToString() +
                            "; clientSize=" + ClientSize.Width.ToString() + "x" + ClientSize.Height.ToString());
                    }
                    StartupDiagnostic.Log(
                        "setup_outlook_view_result",
                        "gridRows=" + outlookGridView.Rows.Count.ToString() +
                        "; visibleColumns=" + outlookGridView.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible).ToString());
                    outlookGridView.Refresh();
                    // The follow-up sizing passes are queued only when the layout was
                    // recalculated, matching the branch above.
                    if (recalculateGridLayout)
                    {
                        QueueVisibleOpenSizingPasses(layoutReason);
                    }

                }
                catch (Exception ex)
                {
                    StartupDiagnostic.Log("setup_outlook_view_error", "type=" + ex.GetType().Name);
                    MessageBox.Show("Error update view: " + ex.Message);
                }
            }
            else
            {
                // case for no data of contacts or hiding preferences
                tabOutlook2.Parent = null;
            }


            // The timer is always stopped first, so turning the setting off also stops a refresh
            // that is already scheduled.
            timer2.Enabled = false;
            // check if in options to enable the OL directory refresh every X time
            if (Settings.Default.enableOLRefresh == true)
            {
                // The interval is recalculated on every call as OLRefreshTime minutes ×
                // 60 × 1000 ms.
                timer2.Interval = (Settings.Default.OLRefreshTime * 60 * 1000);
                timer2.Enabled = true;
            }
            StartupDiagnostic.Log("outlook_auto_refresh_timer", "enabled=" + timer2.Enabled.ToString() + "; intervalMs=" + timer2.Interval.ToString());
            }
        }


        /// <summary>
        /// Sets headers, visibility, order and widths on the call-history grid, then sizes the
        /// window for it; any error is reported in a message box instead of being thrown.
        /// </summary>
        private void SetupHistoryView()
        {
            using (StartupDiagnostic.Stage("setup_history_view_total"))
            {
            try
            {
                // Automatic column sizing is turned off so that the widths set by
                // ApplyDynamicGridColumnWidths below are not replaced by the grid's own sizing.
                historyGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

                historyGridView.Columns["TypeIcon"].HeaderText = "Type";

                historyGridView.Columns["PhoneNum"].HeaderText = "Phone";

                historyGridView.Columns["Name"].HeaderText = "Name";

                historyGridView.Columns["Company"].HeaderText = "Company";

                historyGridView.Columns["Email"].HeaderText = "E-mail";

                historyGridView.Columns["CallDate"].HeaderText = "Date";

                historyGridView.Columns["CallType"].HeaderText = "Type";
                // CallType and IsAnswered stay in the bound data but are hidden; both are values
                // rather than displayed columns.
                historyGridView.Columns["CallType"].Visible = false;

                historyGridView.Columns["IsAnswered"].HeaderText = "Answered";
                historyGridView.Columns["IsAnswered"].Visible = false;

                historyGridView.RowHeadersVisible = false;
                // Saved filter state is loaded before the columns are styled and ordered, and the
                // filter toggle styles are updated only at the end, once the grid is laid out.
                LoadHistoryFilterStateFromSettings();
                historyGridView.RowHeadersWidth = GridRowHeaderWidth;
                StyleHistoryGridActionColumns();
                SetHistoryColumnOrder();
                using (StartupDiagnostic.Stage("history_dynamic_column_widths"))
                {
                    ApplyDynamicGridColumnWidths(historyGridView);
                }
                using (StartupDiagnostic.Stage("automatic_grid_window_size_history"))
                {
                    // The true argument asks for the history layout when the window is resized to
                    // fit the grid.
                    ApplyAutomaticGridWindowSize(true);
                }
                historyGridView.Refresh();
                UpdateHistoryFilterToggleStyles();
                QueueVisibleOpenSizingPasses("setup_history_view");
                StartupDiagnostic.Log(
                    "setup_history_view_result",
                    "gridRows=" + historyGridView.Rows.Count.ToString() +
                    "; visibleColumns=" + historyGridView.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible).ToString());
            }
            catch (Exception ex)
            {
                StartupDiagnostic.Log("setup_history_view_error", "type=" + ex.GetType().Name);
                MessageBox.Show("Error update view: " + ex.Message);
            }
            }
        }

        /// <summary>
        /// Order matters: environment settings are applied before the runtime configuration that
        /// builds on them, and the event config cache is refreshed last so it sees both.
        /// </summary>
        private void LoadUsersSettings()
        {

            AsteriskSettingsService.ApplyEnvironmentSettings();
            AsteriskSettingsService.ApplyRuntimeConfiguration();
            RefreshAsteriskEventConfigCache("load-users-settings");
        }

        private List<string> GetActiveExtensionValues()
        {
            return AsteriskSettingsService.GetActiveExtensionValues();
        }

        /// <summary>
        /// Shows up to four active extensions on the four radio buttons and copies the chosen one
        /// into the astExten and astPeerID app settings used at runtime.
        /// </summary>
        private void RefreshExtensionRadioButtons(string emptyText)
        {
            List<RadioButton> extensionButtons = new List<RadioButton>
            {
                rbExt,
                rbExt2,
                rbExt3,
                rbExt4
            };

            List<string> activeExtensions = GetActiveExtensionValues();
            // The event config cache is refreshed with the same extension list that is about to be
            // displayed, so both use one snapshot.
            RefreshAsteriskEventConfigCache(activeExtensions, ConfigurationManager.AppSettings["astPeerType"], "refresh-extension-radio-buttons");
            // Both values are cleared first, so when no active extension exists they stay empty
            // instead of keeping a stale extension.
            ConfigurationManager.AppSettings["astExten"] = string.Empty;
            ConfigurationManager.AppSettings["astPeerID"] = string.Empty;

            // Every button is reset and hidden first, so a button no longer needed does not keep
            // old text.
            foreach (RadioButton extensionButton in extensionButtons)
            {
                extensionButton.Text = emptyText;
                extensionButton.Visible = false;
                extensionButton.Enabled = false;
            }

            int extensionIndex = 0;
            foreach (string extensionValue in activeExtensions)
            {
                // Blank values are skipped without using a button, and values after the fourth
                // button are dropped.
                if (string.IsNullOrWhiteSpace(extensionValue) || extensionIndex >= extensionButtons.Count)
                {
                    continue;
                }

                // Example: for active values "101", "" and "102" with the second button checked,
                // button one shows 101 and button two shows 102. astExten is set to 101 and then
                // overwritten with 102, because a checked button later in the list wins over the
                // first one.
                string visibleValue = extensionValue.Trim();
                extensionButtons[extensionIndex].Text = visibleValue;
                extensionButtons[extensionIndex].Visible = true;
                extensionButtons[extensionIndex].Enabled = true;

                // the first active extension applies at runtime even when no extension radio has been selected yet
                if (extensionButtons[extensionIndex].Checked || extensionIndex == 0)
                {
                    ConfigurationManager.AppSettings["astExten"] = visibleValue;
                    ConfigurationManager.AppSettings["astPeerID"] = visibleValue;
                }

                extensionIndex++;
            }

            // relayout the top band header after the extension buttons change
            LayoutTopBandHeaderItems();
        }

        /// <summary>
        /// Applies only the environment settings, without the runtime configuration or cache
        /// refresh done in LoadUsersSettings.
        /// </summary>
        private void LoadEnvironmentVariables()
        {
            AsteriskSettingsService.ApplyEnvironmentSettings();
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                Regex regex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
                return regex.IsMatch(email);
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// A left click on the tray icon toggles the window: a visible, non-minimized window is
        /// hidden, and any other state is restored. Other mouse buttons are ignored here.
        /// </summary>
        private void astTrayNotify_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (this.Visible && WindowState != FormWindowState.Minimized)
                {
                    HideMainWindowToTray("tray_left_click");
                }
                else
                {
                    // when tray - hidden/minimized - bring it back to original size and show
                    RestoreCopy2CallMainWindow("tray_left_click");
                }
            }

        }

        /// <summary>
        /// Minimizing by any route other than the system menu command caught in WndProc is also
        /// turned into hiding to the tray.
        /// </summary>
        private void FormForTray_Resize(object sender, EventArgs e)
        {
            // when minimized - hide application
            if (FormWindowState.Minimized == WindowState) HideMainWindowToTray("window_minimized");
        }

        /// <summary>
        /// Saves the window state and its normal bounds, clears search and filters, then hides the
        /// window, with an animation when possible, and removes it from the taskbar.
        /// </summary>
        private void HideMainWindowToTray(string reason)
        {
            if (InvokeRequired)
            {
                // Calls from other threads, such as a keyboard hook callback, are re-posted to the
                // UI thread, because form members may only be touched there.
                BeginInvoke(new Action<string>(HideMainWindowToTray), reason);
                return;
            }

            // A second request that arrives while a hide is in progress returns at once instead of
            // running the hide twice.
            if (isHidingToTray)
            {
                StartupDiagnostic.Log(
                    "main_window_hide_to_tray_skip",
                    "reason=" + (reason ?? string.Empty) +
                    "; cause=alreadyHiding");
                return;
            }

            // A window that is already hidden only has its taskbar button removed, and its saved
            // state and bounds are left untouched.
            if (!Visible)
            {
                ShowInTaskbar = false;
                StartupDiagnostic.Log(
                    "main_window_hide_to_tray_skip",
                    "reason=" + (reason ?? string.Empty) +
                    "; cause=alreadyHidden");
                return;
            }

            if (WindowState != FormWindowState.Minimized)
            {
                // State and bounds are saved only when the window is not minimized, so a restore
                // returns to the last normal or maximized layout. For a maximized window,
                // RestoreBounds holds the bounds it will take when it is no longer maximized.
                _OldFormState = WindowState;
                normalBoundsBeforeTrayHide = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            }

            isHidingToTray = true;
            ClearMainSearchAndFilters();
            bool animated = false;
            try
            {
                // The animation is tried only for a non-minimized window whose handle exists; its
                // result is logged but does not change what follows.
                if (WindowState != FormWindowState.Minimized && IsHandleCreated)
                {
                    // hide with a diagonal slide
                    animated = AnimateWindow(Handle, TrayHideAnimationMs, AW_HIDE | AW_SLIDE | AW_HOR_POSITIVE | AW_VER_POSITIVE);
                }

                // The animation may already have hidden the window, so Hide is called only if it
                // is still visible.
                if (Visible)
                {
                    Hide();
                }

                ShowInTaskbar = false;
                StartupDiagnostic.Log(
                    "main_window_hidden_to_tray",
                    "reason=" + (reason ?? string.Empty) +
                    "; animated=" + animated.ToString() +
                    "; visible=" + Visible.ToString() +
                    "; windowState=" + WindowState.ToString() +
                    "; showInTaskbar=" + ShowInTaskbar.ToString());
            }
            finally
            {
                // The flag is cleared in finally, so an exception during the hide cannot leave
                // later hides blocked.
                isHidingToTray = false;
            }
        }

        /// <summary>
        /// Catches the system minimize command and hides the window to the tray instead, unless the
        /// application is shutting down.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The low four bits of wParam are masked off before the comparison, so the minimize
            // command matches whatever those bits hold.
            if (m.Msg == WM_SYSCOMMAND && (((int)m.WParam) & 0xFFF0) == SC_MINIMIZE && !isApplicationShutdownRequested)
            {
                HideMainWindowToTray("minimize_button");
                // Returning without calling the base procedure means the window is never actually
                // minimized through this command.
                return;
            }

            base.WndProc(ref m);
        }

        private void toolStripTextBox2_TextChanged(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Dials the number tagged with the context-menu source, so history and diagnostics can
        /// tell it apart from a hotkey dial.
        /// </summary>
        private void click2CallMenuItem_Call(string numberToCall)
        {
            DialNumber(numberToCall, DialSourceContextMenu);
        } // end of click2call

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RequestApplicationShutdown();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens an external page in the default browser through the shell.
            System.Diagnostics.Process.Start("https://www.vendor.example");
        }

        private void sharedDirectoryListView_DoubleClick(object sender, EventArgs e)
        {

        }

        private void addToMyDirectoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FrmDirectoryEditor fd = new FrmDirectoryEditor();
            // The editor is modal, so this handler does not return until the dialog is closed.
            fd.ShowDialog();
        }

        private void callToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Handles only Ctrl+C. When dialFlag is above zero this press counts as the second copy
        /// and schedules the clipboard check; otherwise it counts as a first copy and the clipboard
        /// is recorded before the copy takes effect.
        /// </summary>
        private void OnKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (!e.Control || e.KeyCode != Keys.C)
            {
                return;
            }

            if (dialFlag > 0)
            {
                StartDoubleCtrlCClipboardCheck();
            }
            else
            {
                CaptureFirstCtrlCClipboardBefore();
            }
        }

        private void CaptureFirstCtrlCClipboardBefore()
        {
            // The clipboard is read as it was before this copy so a later reading can tell whether
            // the copy changed it; a failed read sets the before-available flag to false.
            firstCtrlCClipboardBeforeAvailable = TryGetClipboardText(out firstCtrlCClipboardBefore);
            firstCtrlCClipboardAfter = string.Empty;
            firstCtrlCClipboardAfterAvailable = false;
            firstCtrlCClipboardChanged = false;
            // Records whether the copy began while this window had focus, which later decides
            // whether the window needs restoring.
            doubleCtrlCStartedInsideCopy2Call = ContainsFocus;
            StartupDiagnostic.Log(
                "first_ctrl_c_clipboard_before",
                "beforeAvailable=" + firstCtrlCClipboardBeforeAvailable.ToString() +
                "; insideCopy2Call=" + doubleCtrlCStartedInsideCopy2Call.ToString());
        }

        private void CaptureFirstCtrlCClipboardAfter()
        {
            firstCtrlCClipboardAfterAvailable = TryGetClipboardText(out firstCtrlCClipboardAfter);
            // Counts as changed only when both readings succeeded and the texts differ, compared
            // ordinally; a failed read counts as unchanged. Example: "hello" followed by
            // "054-1234567" counts as changed.
            firstCtrlCClipboardChanged = firstCtrlCClipboardBeforeAvailable &&
                firstCtrlCClipboardAfterAvailable &&
                !string.Equals(firstCtrlCClipboardBefore ?? string.Empty, firstCtrlCClipboardAfter ?? string.Empty, StringComparison.Ordinal);

            StartupDiagnostic.Log(
                "first_ctrl_c_clipboard_after",
                "afterAvailable=" + firstCtrlCClipboardAfterAvailable.ToString() +
                "; clipboardChanged=" + firstCtrlCClipboardChanged.ToString() +
                "; afterDigits=" + (firstCtrlCClipboardAfterAvailable ? DigitsOnly(firstCtrlCClipboardAfter).Length : 0).ToString());
        }

        /// <summary>
        /// Returns all double Ctrl+C state to its starting values, so the next Ctrl+C is treated as
        /// a new first copy.
        /// </summary>
        private void ResetCtrlCClipboardTracking()
        {
            dialFlag = 0;
            firstCtrlCClipboardBefore = string.Empty;
            firstCtrlCClipboardAfter = string.Empty;
            firstCtrlCClipboardBeforeAvailable = false;
            firstCtrlCClipboardAfterAvailable = false;
            firstCtrlCClipboardChanged = false;
            doubleCtrlCClipboardBefore = string.Empty;
            doubleCtrlCClipboardBeforeAvailable = false;
            doubleCtrlCStartedInsideCopy2Call = false;
            doubleCtrlCClipboardCheckPending = false;
        }

        /// <summary>
        /// Records the clipboard before the second copy and restarts the timer, because on key-down
        /// the foreground application may not have written its copy yet; the comparison therefore
        /// waits for the timer.
        /// </summary>
        private void StartDoubleCtrlCClipboardCheck()
        {
            // dialFlag is cleared at once, so a third quick Ctrl+C starts a new first copy instead
            // of scheduling another check.
            dialFlag = 0;
            doubleCtrlCClipboardBeforeAvailable = TryGetClipboardText(out doubleCtrlCClipboardBefore);
            doubleCtrlCStartedInsideCopy2Call = ContainsFocus;
            doubleCtrlCClipboardCheckPending = true;
            if (doubleCtrlCClipboardTimer == null)
            {
                InitializeDoubleCtrlCClipboardTimer();
            }

            // Stop followed by Start restarts the countdown, so a repeated second press pushes the
            // check later instead of running it twice.
            doubleCtrlCClipboardTimer.Stop();
            doubleCtrlCClipboardTimer.Start();
            StartupDiagnostic.Log(
                "double_ctrl_c_clipboard_check_scheduled",
                "beforeAvailable=" + doubleCtrlCClipboardBeforeAvailable.ToString() +
                "; insideCopy2Call=" + doubleCtrlCStartedInsideCopy2Call.ToString());
        }

        /// <summary>
        /// Runs after the second copy: a fresh phone number from the second copy is dialed first,
        /// then one from the first copy; if neither is found, the window is restored and the state
        /// reset.
        /// </summary>
        private void HandleDoubleCtrlCClipboardAfterCopy()
        {
            // Nothing is dialed or restored while the application is shutting down or after the
            // form is disposed.
            if (isApplicationShutdownRequested || IsDisposed)
            {
                doubleCtrlCClipboardCheckPending = false;
                return;
            }

            string afterText;
            bool afterAvailable = TryGetClipboardText(out afterText);
            bool secondChanged = doubleCtrlCClipboardBeforeAvailable &&
                afterAvailable &&
                !string.Equals(doubleCtrlCClipboardBefore ?? string.Empty, afterText ?? string.Empty, StringComparison.Ordinal);

            if (secondChanged)
            {
                string phoneFromSecond;
                if (TryExtractPhoneNumberForDoubleCtrlC(afterText, out phoneFromSecond))
                {
                    StartupDiagnostic.Log(
                        "double_ctrl_c_fresh_phone_detected",
                        "source=second-copy" +
                        "; digits=" + DigitsOnly(phoneFromSecond).Length.ToString());
                    // Tracking is reset before dialing, so a Ctrl+C pressed during the dial starts
                    // a new sequence.
                    ResetCtrlCClipboardTracking();
                    DialNumber(phoneFromSecond, DialSourceCtrlCGlobalHook);
                    return;
                }

                // A second copy that changed the clipboard but holds no number ends the sequence,
                // and the first copy is not checked.
                StartupDiagnostic.Log(
                    "double_ctrl_c_fresh_text_not_phone",
                    "source=second-copy" +
                    "; digits=" + DigitsOnly(afterText).Length.ToString());
                RestoreCopy2CallMainWindowUnlessAlreadyFocused();
                ResetCtrlCClipboardTracking();
                return;
            }

            string phoneFromFirst;
            // Used when the second copy did not change the clipboard, for example when the same
            // text was copied twice, so the text from the first copy is tried.
            if (firstCtrlCClipboardChanged && TryExtractPhoneNumberForDoubleCtrlC(firstCtrlCClipboardAfter, out phoneFromFirst))
            {
                StartupDiagnostic.Log(
                    "double_ctrl_c_fresh_phone_detected",
                    "source=first-copy" +
                    "; digits=" + DigitsOnly(phoneFromFirst).Length.ToString());
                ResetCtrlCClipboardTracking();
                DialNumber(phoneFromFirst, DialSourceCtrlCGlobalHook);
                return;
            }

            StartupDiagnostic.Log(
                "double_ctrl_c_no_fresh_phone_restore",
                "afterAvailable=" + afterAvailable.ToString() +
                "; clipboardChanged=" + secondChanged.ToString() +
                "; firstClipboardChanged=" + firstCtrlCClipboardChanged.ToString() +
                "; afterDigits=" + (afterAvailable ? DigitsOnly(afterText).Length : 0).ToString() +
                "; insideCopy2Call=" + doubleCtrlCStartedInsideCopy2Call.ToString());
            RestoreCopy2CallMainWindowUnlessAlreadyFocused();
            ResetCtrlCClipboardTracking();
        }

        /// <summary>
        /// Skips the restore only when the copy began inside this window and the window still has
        /// focus, so copying within the window does not redraw or move it.
        /// </summary>
        private void RestoreCopy2CallMainWindowUnlessAlreadyFocused()
        {
            if (doubleCtrlCStartedInsideCopy2Call && ContainsFocus)
            {
                return;
            }

            RestoreCopy2CallMainWindow("double_ctrl_c_no_fresh_phone");
        }

        /// <summary>
        /// Returns false only when clipboard access fails, for example when another process holds
        /// it open. A clipboard without text counts as a successful read of an empty string.
        /// </summary>
        private bool TryGetClipboardText(out string text)
        {
            text = string.Empty;
            try
            {
                if (!Clipboard.ContainsText())
                {
                    return true;
                }

                text = Clipboard.GetText() ?? string.Empty;
                return true;
            }
            catch (ExternalException ex)
            {
                StartupDiagnostic.Log("clipboard_read_failed", "type=" + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Tries the trimmed whole text first, then each number-like run in it, and returns the
        /// first one VerifyPhoneNum accepts; a result of "-1" means rejected.
        /// </summary>
        private bool TryExtractPhoneNumberForDoubleCtrlC(string text, out string phoneToDial)
        {
            phoneToDial = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (VerifyPhoneNum(trimmed) != "-1")
            {
                phoneToDial = trimmed;
                return true;
            }

            // A candidate is an optional star, then a digit, then 1 to 24 characters of digits,
            // dashes, spaces, plus signs, brackets or dots, then a final digit, so it is 3 to 26
            // characters long without the star. Example: "call 03-555-0101 now" yields
            // "03-555-0101".
            MatchCollection candidates = Regex.Matches(text, "\\*?[0-9][0-9\\-\\s +().]{1,24}[0-9]");
            foreach (Match candidate in candidates)
            {
                string value = candidate.Value.Trim();
                if (VerifyPhoneNum(value) != "-1")
                {
                    phoneToDial = value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the window again at its saved size and state, brings it to the front and queues
        /// grid and search focus updates; calls from other threads are re-posted to the UI thread.
        /// </summary>
        private void RestoreCopy2CallMainWindow(string reason)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(RestoreCopy2CallMainWindow), reason);
                return;
            }

            // Measured before any change below, so a window that was already visible and focused
            // is not activated again.
            bool alreadyForeground = Visible && WindowState != FormWindowState.Minimized && ContainsFocus;
            ApplyApplicationWindowIcon();
            ShowInTaskbar = true;

            // The saved bounds are applied only when the window was hidden from the normal state
            // and bounds were recorded, because a maximized window gets its size from its window
            // state.
            if (!Visible && _OldFormState == FormWindowState.Normal && normalBoundsBeforeTrayHide != Rectangle.Empty)
            {
                Bounds = normalBoundsBeforeTrayHide;
            }

            if (!Visible)
            {
                Show();
            }

            // A minimized window returns to maximized if that was its state before hiding, and to
            // normal otherwise.
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = _OldFormState == FormWindowState.Maximized
                    ? FormWindowState.Maximized
                    : FormWindowState.Normal;
            }

            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            if (!alreadyForeground)
            {
                Show();
                BringToFront();
                Activate();
                // Setting TopMost on and then off lifts the window above the others without
                // leaving it always on top.
                TopMost = true;
                TopMost = false;
            }

            QueueActiveGridOpenState();
            QueueFocusActiveSearchField();
            StartupDiagnostic.Log("main_window_restored", "reason=" + reason + "; alreadyForeground=" + alreadyForeground.ToString());
        }

        /// <summary>
        /// Records a dial attempt with the caller found by number, so the history entry written
        /// later can show a name, company and e-mail address.
        /// </summary>
        private void BeginPendingOutgoingCall(string originalNumber, string dialedNumber, string source)
        {
            // Either number may be empty: with no dialed number the original digits are used for
            // both, and with no original number the dialed digits are used for both.
            string dialedDigits = string.IsNullOrWhiteSpace(dialedNumber) ? DigitsOnly(originalNumber) : DigitsOnly(dialedNumber);
            string originalDigits = string.IsNullOrWhiteSpace(originalNumber) ? dialedDigits : DigitsOnly(originalNumber);
            OutlookDirectoryEntry match = FindUserByNumber(originalDigits);
            // The dialed digits are looked up only when the original digits found no name and the
            // two differ, for example when a prefix was added before dialing.
            if (string.IsNullOrWhiteSpace(match.FullName) && !string.Equals(dialedDigits, originalDigits, StringComparison.OrdinalIgnoreCase))
            {
                match = FindUserByNumber(dialedDigits);
            }

            pendingOutgoingCall = new PendingOutgoingCall
            {
                DialedNumber = dialedDigits,
                OriginalNumber = originalDigits,
                DisplayName = match.FullName ?? string.Empty,
                Company = match.CompanyName ?? string.Empty,
                Email = match.Email ?? string.Empty,
                Source = string.IsNullOrWhiteSpace(source) ? DialSourceProgram : source,
                StartedAt = DateTime.Now,
                ChannelUniqueId = string.Empty
            };
            StartupDiagnostic.Log("pending_outgoing_begin", "source=" + pendingOutgoingCall.Source + "; digitCount=" + pendingOutgoingCall.DialedNumber.Length.ToString());
        }

        /// <summary>
        /// A pending call counts as active for 60 seconds after it started; an older one is cleared
        /// here and reported as not active.
        /// </summary>
        private bool HasActivePendingOutgoingCall()
        {
            if (pendingOutgoingCall == null)
            {
                return false;
            }

            if ((DateTime.Now - pendingOutgoingCall.StartedAt).TotalSeconds > PendingOutgoingWindowSeconds)
            {
                StartupDiagnostic.Log("pending_outgoing_expired", "source=" + pendingOutgoingCall.Source);
                ClearPendingOutgoingCall();
                return false;
            }

            return true;
        }

        private void ClearPendingOutgoingCall()
        {
            pendingOutgoingCall = null;
        }

        /// <summary>
        /// Writes an outgoing history entry for a pending call that is still active, preferring the
        /// dialed digits and falling back to the original digits; nothing is written when both are
        /// empty.
        /// </summary>
        private void LogPendingOutgoingAttempt(bool answered)
        {
            if (!HasActivePendingOutgoingCall())
            {
                return;
            }

            string number = !string.IsNullOrWhiteSpace(pendingOutgoingCall.DialedNumber) ? pendingOutgoingCall.DialedNumber : pendingOutgoingCall.OriginalNumber;
            if (string.IsNullOrWhiteSpace(number))
            {
                return;
            }

            // Null name, company and e-mail are passed as empty strings. The pending call is not
            // cleared here, so clearing it is left to the caller.
            LogCall(pendingOutgoingCall.DisplayName ?? string.Empty, number, pendingOutgoingCall.Email ?? string.Empty, "Out", answered, pendingOutgoingCall.Company ?? string.Empty);
        }
    }
}
