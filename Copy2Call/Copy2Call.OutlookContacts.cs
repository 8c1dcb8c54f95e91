/*
 * Loads contacts and account lists from the local Outlook client for the dialing form.
 * ConnectToOutlook waits the configured delay, gives OutlookDirectory an empty list and starts
 * OutlookRefreshContactsGrid. That refresh runs LoadContactsFromOutlook on a long-running task,
 * then binds the result to the grid back on the form's thread.
 * StartDeferredOutlookRefreshInBackground runs the same load once, parks the list in
 * pendingCachedOutlookDirectory and posts the binding to the form. LoadContactsFromOutlook copies
 * each contact item into an OutlookDirectoryEntry, frees its COM object, reports progress and
 * writes the contacts.dat cache. TryRefreshOutlookAccountsForSettings turns the mail stores into
 * account names and match keys, keeps the old accounts when that fails, and may then pick the used
 * account that matches the A_USER_EMAIL variable.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Copy2Call.Properties;
using AsterNET.Manager;
using AsterNET.Manager.Event;


namespace Copy2Call
{
    public partial class Copy2Call : Form
    {
        /// <summary>
        /// One-shot load of a queued deferred refresh. The load runs on whichever thread calls this
        /// method. Binding to the grid is posted with BeginInvoke, so it always runs on the form's
        /// thread.
        /// </summary>
        private void StartDeferredOutlookRefreshInBackground(string trigger, bool requireVisibleWindow)
        {
            // Once started it never runs again, and nothing happens until a refresh has been
            // queued.
            if (hasStartedDeferredOutlookRefresh || !hasQueuedDeferredOutlookRefresh)
            {
                return;
            }

            // A hidden or minimized window returns before the started flag is set, so a later
            // trigger can still run the refresh.
            if (requireVisibleWindow && (!Visible || WindowState == FormWindowState.Minimized))
            {
                StartupDiagnostic.Log("outlook_deferred_refresh_timer_skip", "trigger=" + trigger + "; reason=notVisible");
                return;
            }

            // Passing false keeps any unavailable message from showing. This skip also leaves the
            // started flag unset.
            if (!CanUseOutlookContacts("deferred_background_refresh_" + trigger, false))
            {
                StartupDiagnostic.Log("outlook_deferred_refresh_skip", "trigger=" + trigger + "; reason=outlookUnavailableOrDisabled");
                return;
            }

            // Set before the load and never reset here, so a repeat call returns at the first
            // check even if the load below throws.
            hasStartedDeferredOutlookRefresh = true;
            StartupDiagnostic.Log("outlook_deferred_background_refresh_start", "trigger=" + trigger + "; reason=" + deferredOutlookRefreshReason);

            try
            {
                List<OutlookDirectoryEntry> loadedContacts;
                using (StartupDiagnostic.Stage("outlook_deferred_background_load_contacts"))
                {
                    loadedContacts = LoadContactsFromOutlook();
                }

                if (loadedContacts != null)
                {
                    // Parks the list for BindPendingCachedOutlookContacts. The same call also
                    // opens OutlookRefreshContactsGrid, so the list can still reach the grid there
                    // if the post below is skipped.
                    pendingCachedOutlookDirectory = loadedContacts;
                    StartupDiagnostic.Log("outlook_deferred_background_refresh_result", "contactsCount=" + loadedContacts.Count);

                    // BeginInvoke needs a live window handle. A disposed form, or one whose handle
                    // was never created, would throw.
                    if (!IsDisposed && IsHandleCreated)
                    {
                        try
                        {
                            // Returns at once; the binding runs later on the form's message loop.
                            BeginInvoke(new Action(() =>
                            {
                                BindPendingCachedOutlookContacts("deferred_background_refresh");
                            }));
                        }
                        catch (InvalidOperationException)
                        {
                            // The handle can be destroyed between the check above and this call.
                            // BeginInvoke then throws InvalidOperationException, and the binding
                            // is dropped.
                            StartupDiagnostic.Log("outlook_deferred_background_bind_skip", "reason=invokeUnavailable");
                        }
                    }
                    else
                    {
                        StartupDiagnostic.Log("outlook_deferred_background_bind_skip", "reason=formHandleUnavailable");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any load failure is only logged by type name. The started flag stays set, so
                // this path does not retry.
                StartupDiagnostic.Log("outlook_deferred_background_refresh_error", "type=" + ex.GetType().Name);
            }
            finally
            {
                // Logged only after the start event, so every start is paired with an end, whether
                // the load succeeded or failed.
                StartupDiagnostic.Log("outlook_deferred_background_refresh_end", string.Empty);
            }
        }
        //load Outlook directory
        public void OutlookRefreshContactsGrid() //asynchronously
        {
            // Never shows the unavailable message. The async overload returns to the caller at its
            // first await, so callers go on before the contacts are loaded.
            OutlookRefreshContactsGrid(false);
        }

        /// <summary>
        /// Loads and binds only when OutlookDirectory is non-null, and ends with SetupOutlookView
        /// on every path that does not return early. The slow work runs on a separate task. The
        /// await resumes on the calling context, so a call from the form's thread binds the grid on
        /// that thread. Both the load and the binding catch all exceptions, so the in-progress flag
        /// is always cleared.
        /// </summary>
        async private void OutlookRefreshContactsGrid(bool showUnavailableMessage)
        {
            using (StartupDiagnostic.Stage("outlook_refresh_contacts_grid_total"))
            {
                // Gives any list parked by the deferred refresh a chance to bind before this
                // refresh decides what to do.
                BindPendingCachedOutlookContacts("before_refresh");
                StartupDiagnostic.Log("outlook_refresh_state", "directoryIsNull=" + (OutlookDirectory == null) + "; useOutlook=" + Settings.Default.useOutlook);
                // A null directory skips loading entirely. ConnectToOutlook assigns an empty list
                // first, so its call does load.
                if (OutlookDirectory != null)
                {
                    // The method returns to the message loop at its await, so a second trigger
                    // could otherwise start a parallel load. The flag is cleared near the end.
                    if (isOutlookRefreshInProgress)
                    {
                        StartupDiagnostic.Log("outlook_refresh_skip", "reason=alreadyInProgress");
                        return;
                    }

                    // When Outlook cannot be used, the progress bar is hidden and only the view is
                    // set up.
                    if (!CanUseOutlookContacts("outlook_refresh_contacts_grid", showUnavailableMessage))
                    {
                        progressBar1.Visible = false;
                        SetupOutlookView(true, "setup_outlook_view");
                        return;
                    }

                    // Both try blocks below swallow their exceptions, so the reset after them is
                    // reached.
                    isOutlookRefreshInProgress = true;
                    EnsureOutlookTabsAvailable();
                    progressBar1.Visible = true;
                    try
                    {
                        List<OutlookDirectoryEntry> loadedContacts = null;
                        using (StartupDiagnostic.Stage("outlook_task_load_contacts_from_outlook"))
                        {
                            // LongRunning asks for a dedicated thread for the blocking COM calls
                            // and the cache write. LoadContactsFromOutlook reaches back to the
                            // progress bar through Invoke while this await is pending.
                            loadedContacts = await System.Threading.Tasks.Task.Factory.StartNew(() => LoadContactsFromOutlook(), System.Threading.Tasks.TaskCreationOptions.LongRunning);
                        }
                        // A null result keeps the previous directory. An empty list, which is what
                        // LoadContactsFromOutlook returns when Outlook is unavailable, replaces it
                        // and empties the grid.
                        if (loadedContacts != null)
                        {
                            OutlookDirectory = loadedContacts;
                        }
                        StartupDiagnostic.Log("outlook_task_result", "contactsCount=" + (OutlookDirectory == null ? 0 : OutlookDirectory.Count));
                    }
                    catch (Exception ex)
                    {
                        StartupDiagnostic.Log("outlook_task_error", "type=" + ex.GetType().Name);
                    }

                    try
                    {
                        using (StartupDiagnostic.Stage("outlook_grid_binding"))
                        {
                            // Binding still runs after a failed load, using the previous
                            // directory.
                            BindOutlookDirectoryToGrid(OutlookDirectory);
                        }
                        // Logs the grid's row count next to the count of the bound list, so a gap
                        // between the two shows up in the log.
                        StartupDiagnostic.Log("outlook_grid_binding_result", "gridRows=" + outlookGridView.Rows.Count + "; bindCount=" + (outlookBindDir == null ? 0 : outlookBindDir.Count));
                    }
                    catch (Exception ex)
                    {
                        StartupDiagnostic.Log("outlook_grid_binding_error", "type=" + ex.GetType().Name);
                    }
                    progressBar1.Visible = false;
                    isOutlookRefreshInProgress = false;
                }
                // Reached after a normal refresh and also when the directory was null.
                using (StartupDiagnostic.Stage("setup_outlook_view_after_refresh"))
                {
                    SetupOutlookView(true, "setup_outlook_view");
                }
            }
        }

        //upload Ms. Outlook contacts
        public bool ConnectToOutlook()
        {
            // Returns true only when the sharedDirectoryType setting equals OUTLOOK in any letter
            // case and the refresh was started. Because the refresh is async, true means the load
            // has begun, not that contacts are in the grid.
            using (StartupDiagnostic.Stage("connect_to_outlook_total"))
            {
                bool alreadyConnected = false;
                StartupDiagnostic.Log(
                    "connect_to_outlook_state",
                    "isInstalled=" + isOLinstalled +
                    "; useOutlook=" + Settings.Default.useOutlook +
                    "; usedAccountsCount=" + GetUsedOutlookAccountCount() +
                    "; delaySeconds=" + olDelay);

                if (CanUseOutlookContacts("connect_to_outlook", false))
                {
                    StartupDiagnostic.Log("connect_to_outlook_disable_form", string.Empty);
                    // The form stays disabled only through the delay and the refresh's synchronous
                    // part. It is enabled again before the background load finishes.
                    this.Enabled = false; //ustawia dostępność formularza
                    using (StartupDiagnostic.Stage("connect_to_outlook_startup_delay"))
                    {
                        // The setting is in seconds: olDelay 3 gives 3000 ms, and 0 gives no wait.
                        // This blocks the calling thread for the whole delay.
                        Thread.Sleep(olDelay * 1000);
                    }
                    try
                    {
                        using (StartupDiagnostic.Stage("connect_to_outlook_switch"))
                        {
                            // The null check comes first, because ToUpper on a missing key would
                            // throw. Any other value leaves the directory untouched and returns
                            // false.
                            if (ConfigurationManager.AppSettings["sharedDirectoryType"] != null && ConfigurationManager.AppSettings["sharedDirectoryType"].ToUpper() == "OUTLOOK")
                            {
                                // The fresh empty list lets OutlookRefreshContactsGrid pass its
                                // null check and actually load.
                                OutlookDirectory = new List<OutlookDirectoryEntry>();  //klasa kontaktow outlooka
                                OutlookRefreshContactsGrid();
                                alreadyConnected = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only failures raised before the refresh's first await reach here. Later
                        // errors are caught inside the refresh itself.
                        StartupDiagnostic.Log("connect_to_outlook_error", "type=" + ex.GetType().Name);
                        MarkOutlookUnavailable("connect_to_outlook", ex.Message);
                        SetupOutlookView(true, "setup_outlook_view");
                    }
                    // Runs after both the success path and the catch.
                    this.Enabled = true;
                    StartupDiagnostic.Log("connect_to_outlook_enable_form", "connected=" + alreadyConnected);
                }
                else
                {
                    // When Outlook is unusable the view is still set up, and the method returns
                    // false.
                    SetupOutlookView(true, "setup_outlook_view");
                }
                return alreadyConnected;
            }
        }

        /// <summary>
        /// Always returns a non-null list, which is empty when Outlook is unusable or the
        /// application cannot be obtained. Those early returns skip the cache write and leave
        /// isFirstStart unchanged. Otherwise every contact that reads cleanly is copied, the
        /// progress bar is updated through Invoke, and the list is written to contacts.dat before
        /// it is returned.
        /// </summary>
        private List<OutlookDirectoryEntry> LoadContactsFromOutlook()
        {
            using (StartupDiagnostic.Stage("load_contacts_from_outlook_total"))
            {
                List<OutlookDirectoryEntry> loadedContacts = new List<OutlookDirectoryEntry>();

                //Clear List and load contact from outlook
                string contactFilePath = Path.Combine(AppHistoryPath, "contacts.dat");
                // The probe is logged before the availability check, so every call records the
                // cache file's state.
                StartupDiagnostic.LogFileProbe("contacts_dat_probe_before_write", contactFilePath);

                // Returning early leaves the existing contacts.dat untouched.
                if (!CanUseOutlookContacts("load_contacts_from_outlook", false))
                {
                    return loadedContacts;
                }

                Microsoft.Office.Interop.Outlook.Application outlookApplication;
                using (StartupDiagnostic.Stage("outlook_application_get_or_create"))
                {
                    if (!TryGetOutlookApplication("load_contacts_from_outlook", out outlookApplication))
                    {
                        return loadedContacts;
                    }
                }

                List<Microsoft.Office.Interop.Outlook.ContactItem> contacts;
                using (StartupDiagnostic.Stage("outlook_get_list_of_contacts"))
                {
                    contacts = GetListOfContacts(outlookApplication);
                }
                // Turns null into an empty list, so the loop and the progress division need no
                // further checks.
                if (contacts == null)
                {
                    contacts = new List<Microsoft.Office.Interop.Outlook.ContactItem>();
                }
                StartupDiagnostic.Log(
                    "outlook_contact_items_result",
                    "contactItemsCount=" + (contacts == null ? 0 : contacts.Count) +
                    "; outlookAccountsCount=" + (OutlookAccounts == null ? 0 : OutlookAccounts.Count) +
                    "; usedAccountsCount=" + GetUsedOutlookAccountCount());

                int cntProgress = 0;

                using (StartupDiagnostic.Stage("outlook_contact_entry_conversion"))
                {
                    // A failure reading one contact skips just that entry, and the loop goes on
                    // with the next.
                    foreach (Microsoft.Office.Interop.Outlook.ContactItem entryFrom in contacts)
                    {
                        try
                        {
                            OutlookDirectoryEntry entryTo = new OutlookDirectoryEntry();
                            entryTo.FullName = entryFrom.FullName;
                            entryTo.NickName = entryFrom.NickName;
                            entryTo.CompanyName = entryFrom.CompanyName;
                            entryTo.CompanyTelephoneNumber = entryFrom.CompanyMainTelephoneNumber;
                            entryTo.MobileTelephoneNumber = entryFrom.MobileTelephoneNumber;
                            entryTo.HomeTelephoneNumber = entryFrom.HomeTelephoneNumber;
                            entryTo.HomeTelephoneNumber2 = entryFrom.Home2TelephoneNumber;
                            entryTo.BusinessTelephoneNumber = entryFrom.BusinessTelephoneNumber;
                            entryTo.BusinessTelephoneNumber2 = entryFrom.Business2TelephoneNumber;
                            entryTo.OtherTelephoneNumber = entryFrom.OtherTelephoneNumber;
                            entryTo.PrimaryTelephoneNumber = entryFrom.PrimaryTelephoneNumber;
                            // With showEmail off, Email stays unset, so neither the cache nor the
                            // grid holds addresses.
                            if (Settings.Default.showEmail)
                            {
                                entryTo.Email = entryFrom.Email1Address;
                            }
                            loadedContacts.Add(entryTo);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.GetType().Name + ": Error reading Outlook user");
                        }
                        // Runs after the try/catch for every item, failed ones included, so each
                        // contact's COM object is freed at once rather than at garbage collection.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(entryFrom);

                        // Progress is not shown on the first load or while minimized. Invoke
                        // blocks this worker until the form's thread has set the value.
                        if (!isFirstStart && this.WindowState != FormWindowState.Minimized && progressBar1 != null)
                        {
                            progressBar1.Invoke(new MethodInvoker(delegate
                            {
                                // Uses the count before the increment. Item 50 of 200 gives
                                // 50/200*100 = 25, and the last item shows 199/200*100, which
                                // truncates to 99. The bar is then reset to 0 below.
                                int progress = (int)(((float)cntProgress / contacts.Count) * 100);
                                progressBar1.Value = progress;
                                progressBar1.Update();
                            }));
                        }
                        cntProgress++;
                    }
                }

                StartupDiagnostic.Log("outlook_contact_entry_conversion_result", "directoryCount=" + loadedContacts.Count);

                if (!isFirstStart && this.WindowState != FormWindowState.Minimized && progressBar1 != null)
                {
                    progressBar1.Invoke(new MethodInvoker(delegate
                    {
                        progressBar1.Value = 0;
                        progressBar1.Update();
                    }));
                }


                // Cleared only after a load that reached the conversion step, so later loads show
                // progress. The early returns above leave it set.
                isFirstStart = false;
                //save to .dat local file
                try
                {
                    using (StartupDiagnostic.Stage("contacts_dat_write"))
                    {
                        // Called even when no contacts were converted. A failure is logged, and
                        // the list is still returned.
                        SaveContactsCacheAtomically(loadedContacts);
                    }
                    StartupDiagnostic.LogFileProbe("contacts_dat_probe_after_write", contactFilePath);
                }
                catch (Exception ex)
                {
                    StartupDiagnostic.Log("contacts_dat_write_error", "type=" + ex.GetType().Name);
                }
                return loadedContacts;
            }
        }
        /// <summary>
        /// Depth-first walk that collects only leaf folders. A folder with subfolders is not listed
        /// itself, so Inbox with children A and B yields A and B. Duplicate names are kept,
        /// folderList must not be null, and each name is also printed to the console.
        /// </summary>
        public static void GetFolders(Microsoft.Office.Interop.Outlook.MAPIFolder folder, List<string> folderList) //recursive get info from folders 
        {
            if (folder.Folders.Count == 0)
            {
                Console.WriteLine(folder.Name);
                folderList.Add(folder.Name);
            }
            else//przeszukanie wglab
                foreach (Microsoft.Office.Interop.Outlook.MAPIFolder el in folder.Folders)
                {
                    GetFolders(el, folderList);
                }

        }
        /// <summary>
        /// Same leaf-only walk, but it returns the names joined into one string, each followed by
        /// Environment.NewLine. Leaves A and B give "A" + NewLine + "B" + NewLine, and a tree with
        /// no leaves gives an empty string.
        /// </summary>
        public static string GetFoldersAsText(Microsoft.Office.Interop.Outlook.MAPIFolder folder) //recursive get info from folders 
        {
            string folderString = string.Empty;
            if (folder.Folders.Count == 0)
            {
                Console.WriteLine(folder.Name);
                folderString += folder.Name + Environment.NewLine;

            }
            else//przeszukanie wglab
                foreach (Microsoft.Office.Interop.Outlook.MAPIFolder subfolder in folder.Folders)
            {
                    folderString += GetFoldersAsText(subfolder);
                }
            return folderString;
        }

        /// <summary>
        /// Returns true only when at least one store yields a display name. In that case
        /// OutlookAccounts and the seed candidates are replaced, Outlook is marked available and
        /// auto-seeding is tried. Every failure goes through
        /// PreserveOutlookAccountsAfterSettingsEnumerationFailure, which keeps the previous
        /// accounts and returns false.
        /// </summary>
        public bool TryRefreshOutlookAccountsForSettings(out int accountCount)
        {
            // Assigned first so that the log below shows the current count.
            accountCount = OutlookAccounts == null ? 0 : OutlookAccounts.Count;
            using (StartupDiagnostic.Stage("settings_outlook_account_enumeration"))
            {
                StartupDiagnostic.Log(
                    "settings_outlook_account_enumeration_state",
                    "isInstalled=" + isOLinstalled +
                    "; useOutlook=" + Settings.Default.useOutlook +
                    "; currentAccountsCount=" + accountCount +
                    "; usedAccountsCount=" + GetUsedOutlookAccountCount());

                if (!isOLinstalled)
                {
                    MarkOutlookUnavailable(
                        "settings_outlook_account_enumeration",
                        "Outlook is not installed");
                    StartupDiagnostic.Log("settings_outlook_account_enumeration_skip", "reason=outlookNotInstalled");
                    return PreserveOutlookAccountsAfterSettingsEnumerationFailure(
                        out accountCount,
                        "outlookNotInstalled");
                }

                if (!IsOutlookConfiguredForComAccess("settings_outlook_account_enumeration"))
                {
                    StartupDiagnostic.Log("settings_outlook_account_enumeration_skip", "reason=outlookNotConfigured");
                    return PreserveOutlookAccountsAfterSettingsEnumerationFailure(
                        out accountCount,
                        "outlookNotConfigured");
                }

                // Declared outside the try so that the finally can release whichever objects were
                // obtained before a failure.
                Microsoft.Office.Interop.Outlook.Application outlookApplication = null;
                Microsoft.Office.Interop.Outlook.NameSpace outlookNameSpace = null;
                Microsoft.Office.Interop.Outlook.Stores outlookStores = null;
                Microsoft.Office.Interop.Outlook.Accounts outlookAccounts = null;
                try
                {
                    if (!TryGetOutlookApplication(
                        "settings_outlook_account_enumeration",
                        out outlookApplication))
                    {
                        return PreserveOutlookAccountsAfterSettingsEnumerationFailure(
                            out accountCount,
                            "outlookApplicationUnavailable");
                    }

                    outlookNameSpace = outlookApplication.Session;
                    outlookStores = outlookNameSpace.Stores;

                    List<OutlookAccountSeedCandidate> accountSeedCandidates = new List<OutlookAccountSeedCandidate>();
                    List<string> loadedAccounts = new List<string>();
                    try
                    {
                        // Reading Accounts can throw. The error is swallowed and the value stays
                        // null, so every candidate falls back to its store display name alone.
                        outlookAccounts = outlookNameSpace.Accounts;
                    }
                    catch
                    {
                    }

                    // Each store is released in the finally. An exception from building a
                    // candidate still reaches the outer catch after that release and ends the
                    // enumeration.
                    foreach (Microsoft.Office.Interop.Outlook.Store outlookStore in outlookStores)
                    {
                        try
                        {
                            OutlookAccountSeedCandidate candidate = BuildOutlookAccountSeedCandidate(outlookStore, outlookAccounts);
                            if (candidate != null && !string.IsNullOrWhiteSpace(candidate.SaveValue))
                            {
                                accountSeedCandidates.Add(candidate);
                                // Candidates keep duplicates, but the account names are
                                // de-duplicated ignoring case. Stores named "Mail" and "mail" give
                                // one account and two candidates, which the match step later
                                // collapses with Distinct.
                                if (!loadedAccounts.Contains(candidate.SaveValue, StringComparer.OrdinalIgnoreCase))
                                {
                                    loadedAccounts.Add(candidate.SaveValue);
                                }
                            }
                        }
                        finally
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookStore);
                        }
                    }

                    // No store with a readable display name is treated as Outlook not being
                    // configured.
                    if (loadedAccounts.Count == 0)
                    {
                        MarkOutlookUnavailable(
                            "settings_outlook_account_enumeration",
                            "Outlook is not configured");
                        StartupDiagnostic.Log(
                            "settings_outlook_account_enumeration_result",
                            "succeeded=false; reason=noAccounts");
                        return PreserveOutlookAccountsAfterSettingsEnumerationFailure(
                            out accountCount,
                            "noAccounts");
                    }

                    // The stored accounts are replaced only here, after a full pass with no
                    // exception.
                    OutlookAccounts = loadedAccounts;
                    outlookAccountSeedCandidates = accountSeedCandidates;
                    accountCount = OutlookAccounts.Count;
                    MarkOutlookAvailable("settings_outlook_account_enumeration");
                    StartupDiagnostic.Log(
                        "settings_outlook_account_enumeration_result",
                        "succeeded=true; accountsCount=" + accountCount);
                    // The seeding result is ignored; a successful enumeration returns true either
                    // way.
                    TryAutoSeedOutlookUsedAccountFromAUserEmail("settings_outlook_account_enumeration");
                    return true;
                }
                catch (Exception ex)
                {
                    MarkOutlookUnavailable(
                        "settings_outlook_account_enumeration",
                        "Outlook account enumeration failed: " + ex.GetType().Name);
                    StartupDiagnostic.Log(
                        "settings_outlook_account_enumeration_result",
                        "succeeded=false; type=" + ex.GetType().Name);
                    return PreserveOutlookAccountsAfterSettingsEnumerationFailure(
                        out accountCount,
                        ex.GetType().Name);
                }
                finally
                {
                    // The null checks cover failures that happened before each object was
                    // obtained.
                    if (outlookStores != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookStores);
                    }
                    if (outlookAccounts != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookAccounts);
                    }
                    if (outlookNameSpace != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookNameSpace);
                    }
                }
            }
        }

        /// <summary>
        /// Always returns false. The out value is the count of the accounts being kept, so 3
        /// earlier accounts give accountCount 3.
        /// </summary>
        private bool PreserveOutlookAccountsAfterSettingsEnumerationFailure(
            out int accountCount,
            string reason)
        {
            accountCount = OutlookAccounts == null ? 0 : OutlookAccounts.Count;
            StartupDiagnostic.Log(
                "settings_outlook_account_enumeration_preserve",
                "reason=" + reason +
                "; preservedAccountsCount=" + accountCount +
                "; usedAccountsCount=" + GetUsedOutlookAccountCount());
            return false;
        }

        /// <summary>
        /// Checks the gate first, so Outlook is not touched at startup unless seeding is wanted.
        /// The enumeration then does the seeding, and the count it returns is discarded.
        /// </summary>
        private void TryAutoSeedOutlookUsedAccountFromAUserEmailAtStartup()
        {
            if (!UnifiedConfigService.ShouldAttemptOutlookAutoSeedFromAUserEmail())
            {
                return;
            }

            int refreshedAccountCount;
            TryRefreshOutlookAccountsForSettings(out refreshedAccountCount);
        }

        /// <summary>
        /// The gate is checked again here because the enumeration also runs from settings. It
        /// returns true only when a unique match was actually stored as the used account.
        /// </summary>
        private bool TryAutoSeedOutlookUsedAccountFromAUserEmail(string reason)
        {
            if (!UnifiedConfigService.ShouldAttemptOutlookAutoSeedFromAUserEmail())
            {
                return false;
            }

            string matchedAccount;
            string matchStatus;
            if (!TryFindOutlookAutoSeedMatch(out matchedAccount, out matchStatus))
            {
                StartupDiagnostic.Log(
                    "outlook_a_user_email_auto_seed_match",
                    "reason=" + reason +
                    "; status=" + matchStatus +
                    "; availableAccountsCount=" + (OutlookAccounts == null ? 0 : OutlookAccounts.Count));
                return false;
            }

            OutlookAutoSeedResult seedResult = UnifiedConfigService.SeedOutlookUsedAccountFromAUserEmailMatch(
                matchedAccount,
                "outlook-a-user-email-auto-seed-" + reason);
            StartupDiagnostic.Log(
                "outlook_a_user_email_auto_seed_result",
                "reason=" + reason +
                "; matchStatus=" + matchStatus +
                "; seedStatus=" + seedResult.Status +
                "; seeded=" + seedResult.Seeded +
                "; usedBefore=" + seedResult.UsedAccountsBefore +
                "; usedAfter=" + seedResult.UsedAccountsAfter +
                "; useOutlookLocal=" + seedResult.LocalUseOutlook);
            if (seedResult.Seeded)
            {
                // The stored configuration changed under the in-memory settings. The settings are
                // reloaded and the environment is reapplied before the used-account snapshot is
                // taken, so the snapshot holds the seeded accounts, not the old ones.
                UnifiedConfigService.ReloadCurrentConfig(Settings.Default.Properties);
                Settings.Default.Reload();
                AsteriskSettingsService.ApplyEnvironmentSettings();
                baseSettingsUserUsedAccounts = GetUsedOutlookAccountsSnapshot();
            }
            return seedResult.Seeded;
        }

        /// <summary>
        /// A missing or invalid A_USER_EMAIL fails at once. Candidates come from the stored seed
        /// candidates, or from display-only entries made from OutlookAccounts. An SMTP match wins
        /// only when it is unique by SaveValue, ignoring case. Two different SMTP matches fail
        /// without trying the looser match. Example: "Work" and "work" both matching by SMTP
        /// collapse to one, and "Work" is chosen.
        /// </summary>
        private bool TryFindOutlookAutoSeedMatch(
            out string matchedAccount,
            out string matchStatus)
        {
            matchedAccount = string.Empty;
            matchStatus = "not-attempted";

            Copy2CallEnvironmentReadResult aUserEmailResult = Copy2CallEnvironmentService.ReadEnvVarWithSource("A_USER_EMAIL");
            if (!aUserEmailResult.Present || !IsValidEmail(aUserEmailResult.Value))
            {
                matchStatus = aUserEmailResult.Present ? "invalid-a-user-email" : "a-user-email-missing";
                return false;
            }

            // Drops null candidates and ones without a save value, which could never be stored.
            List<OutlookAccountSeedCandidate> accountCandidates = outlookAccountSeedCandidates == null
                ? new List<OutlookAccountSeedCandidate>()
                : outlookAccountSeedCandidates
                    .Where(candidate => candidate != null && !string.IsNullOrWhiteSpace(candidate.SaveValue))
                    .ToList();
            // Used only when no stored candidates survive the filter. The account names are
            // trimmed first.
            if (accountCandidates.Count == 0 && OutlookAccounts != null)
            {
                accountCandidates = OutlookAccounts
                    .Where(account => !string.IsNullOrWhiteSpace(account))
                    .Select(account => OutlookAccountSeedCandidate.FromDisplayOnly(account.Trim()))
                    .ToList();
            }

            if (accountCandidates.Count == 0)
            {
                matchStatus = "no-available-accounts";
                return false;
            }

            // Matching uses the trimmed address.
            string email = aUserEmailResult.Value.Trim();
            List<string> smtpMatches = accountCandidates
                .Where(candidate => candidate.MatchesSmtp(email))
                .Select(candidate => candidate.SaveValue)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (smtpMatches.Count == 1)
            {
                matchedAccount = smtpMatches[0];
                matchStatus = "exact-smtp";
                return true;
            }
            if (smtpMatches.Count > 1)
            {
                matchStatus = "multiple-smtp-matches";
                return false;
            }

            // Reached only when no candidate matched by SMTP. A single distinct match on a display
            // name or account text is still accepted.
            List<string> genericMatches = accountCandidates
                .Where(candidate => candidate.MatchesAny(email))
                .Select(candidate => candidate.SaveValue)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (genericMatches.Count == 1)
            {
                matchedAccount = genericMatches[0];
                matchStatus = "exact-display-or-account-text";
                return true;
            }

            // With several loose matches nothing is picked, to avoid guessing between accounts.
            matchStatus = genericMatches.Count > 1 ? "multiple-display-matches" : "no-match";
            return false;
        }

        /// <summary>
        /// Returns null for a store without a display name, and the caller drops it. Without the
        /// accounts collection, a store ID or a readable count, the candidate has only the display
        /// name. Otherwise it gains the display name and SMTP address of every account whose
        /// delivery store has the same ID, compared ignoring case.
        /// </summary>
        private OutlookAccountSeedCandidate BuildOutlookAccountSeedCandidate(
            Microsoft.Office.Interop.Outlook.Store store,
            Microsoft.Office.Interop.Outlook.Accounts accounts)
        {
            string displayName = SafeOutlookString(() => store.DisplayName);
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            OutlookAccountSeedCandidate candidate = OutlookAccountSeedCandidate.FromDisplayOnly(displayName.Trim());
            string storeId = SafeOutlookString(() => store.StoreID);
            if (accounts == null || string.IsNullOrWhiteSpace(storeId))
            {
                return candidate;
            }

            int accountCount;
            try
            {
                accountCount = accounts.Count;
            }
            catch
            {
                return candidate;
            }

            // Office collections start at index 1, so the loop runs from 1 up to and including
            // Count.
            for (int accountIndex = 1; accountIndex <= accountCount; accountIndex++)
            {
                Microsoft.Office.Interop.Outlook.Account account = null;
                Microsoft.Office.Interop.Outlook.Store deliveryStore = null;
                try
                {
                    account = accounts[accountIndex];
                    deliveryStore = account.DeliveryStore;
                    // An unreadable ID comes back empty. Since storeId is known to be non-blank,
                    // such an account never matches this store.
                    string accountStoreId = SafeOutlookString(() => deliveryStore.StoreID);
                    if (!string.Equals(storeId, accountStoreId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The second argument marks which key is an SMTP address, the only kind the
                    // strict match step uses.
                    candidate.AddMatchKey(SafeOutlookString(() => account.DisplayName), false);
                    candidate.AddMatchKey(SafeOutlookString(() => account.SmtpAddress), true);
                }
                catch
                {
                }
                finally
                {
                    // Both COM objects are released even when reading them threw or the account
                    // belonged to another store.
                    if (deliveryStore != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(deliveryStore);
                    }
                    if (account != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(account);
                    }
                }
            }

            return candidate;
        }

        /// <summary>
        /// Returns an empty string for a null delegate, a null result or any exception, such as a
        /// failed COM read. Other values are trimmed, so " Mailbox " becomes "Mailbox".
        /// </summary>
        private static string SafeOutlookString(Func<string> read)
        {
            try
            {
                return read == null ? string.Empty : (read() ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
