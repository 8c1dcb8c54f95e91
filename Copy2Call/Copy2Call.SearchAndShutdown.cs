/*
 * Handles the main window's runtime behaviour. Phone-exchange events from AsterNET drive the tray
 * call indicator and call state. A global keyboard hook watches Ctrl+C for the copy-to-dial path,
 * and the contact and history grids are filtered and painted here. Event handlers act only on
 * events that IsConfiguredExtensionEvent ties to the configured extension, and they share
 * currentTrayCallIndicatorState and isOctopusCallActive to decide transitions. Shutdown goes
 * through RequestApplicationShutdown or FormClosing, and both end in one cleanup that runs only
 * once. Search boxes and history toggle buttons rebuild the bound lists from LocalDirectory and
 * LocalHistory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AsterNET.Manager;
using AsterNET.Manager.Event;
using AsterNET.Manager.Action;
using Gma.System.MouseKeyHook;
using System.Diagnostics;
using System.Threading;
using System.Drawing;


namespace Copy2Call
{
    public partial class Copy2Call : Form
    {

        /// <summary>
        /// Compares the given number with directory entries after every non-digit is stripped from
        /// both sides, so "+1 (555) 010-2030" and "15550102030" compare equal. The comparison runs
        /// only when the useOutlook setting is on, the directory is loaded and the number is
        /// non-empty; otherwise foundName keeps its initial empty string. An entry found by its
        /// company or business number gives its company name when it has one, any other entry its
        /// full name.
        /// </summary>
        private string FindNameByNumber(string connectedlinenum)
        {
            string foundName = "";

            if (Properties.Settings.Default.useOutlook && LocalDirectory != null)
            {

                if (!string.IsNullOrEmpty(connectedlinenum))
                {

                    // The first pass checks all eight phone fields of each entry. An entry matches
                    // as soon as the digits of any one field equal the number's digits, and empty
                    // fields are skipped rather than compared.
                    List<OutlookDirectoryEntry> anyPhoneMatches = LocalDirectory
                        .Where(
                        delegate (OutlookDirectoryEntry x)
                        {

                            if (!string.IsNullOrEmpty(x.MobileTelephoneNumber) && Regex.Replace(x.MobileTelephoneNumber, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            if (!string.IsNullOrEmpty(x.HomeTelephoneNumber) && Regex.Replace(x.HomeTelephoneNumber, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            if (!string.IsNullOrEmpty(x.HomeTelephoneNumber2) && Regex.Replace(x.HomeTelephoneNumber2, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            if (!string.IsNullOrEmpty(x.PrimaryTelephoneNumber) && Regex.Replace(x.PrimaryTelephoneNumber, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            if (!string.IsNullOrEmpty(x.OtherTelephoneNumber) && Regex.Replace(x.OtherTelephoneNumber, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            if (!string.IsNullOrEmpty(x.CompanyTelephoneNumber) && Regex.Replace(x.CompanyTelephoneNumber, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            if (!string.IsNullOrEmpty(x.BusinessTelephoneNumber) && Regex.Replace(x.BusinessTelephoneNumber, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            if (!string.IsNullOrEmpty(x.BusinessTelephoneNumber2) && Regex.Replace(x.BusinessTelephoneNumber2, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            return false;
                        }).ToList();

                    // The second pass applies the same digit comparison to only the company field
                    // and the two business fields.
                    List<OutlookDirectoryEntry> companyPhoneMatches = LocalDirectory
                        .Where(
                        delegate (OutlookDirectoryEntry x)
                        {

                            if (!string.IsNullOrEmpty(x.CompanyTelephoneNumber) && Regex.Replace(x.CompanyTelephoneNumber, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            if (!string.IsNullOrEmpty(x.BusinessTelephoneNumber) && Regex.Replace(x.BusinessTelephoneNumber, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }


                            if (!string.IsNullOrEmpty(x.BusinessTelephoneNumber2) && Regex.Replace(x.BusinessTelephoneNumber2, "[^0-9]", "").Equals(Regex.Replace(connectedlinenum, "[^0-9]", "")))
                            {
                                return true;
                            }

                            return false;
                        }).ToList();

                    if (anyPhoneMatches.Count > 0) foundName = anyPhoneMatches[0].FullName ?? "";
                    if (companyPhoneMatches.Count > 0 && !string.IsNullOrEmpty(companyPhoneMatches[0].CompanyName)) foundName = companyPhoneMatches[0].CompanyName;
                }
            }
        return foundName;
        }


      

        private void astCon_Link(object sender, LinkEvent e)
        {
            // Events whose channels and caller IDs don't belong to the configured extension are
            // logged and dropped, so calls of other extensions on the exchange never reach the
            // tray.
            if (!IsConfiguredExtensionEvent(e.Channel1, e.Channel2, e.CallerId1, e.CallerId2))
            {
                LogIgnoredAsteriskEvent("Link", e.Channel1, e.Channel2, e.CallerId1, e.CallerId2);
                return;
            }

            // A balloon appears only for a link between two different parties; a link with equal
            // caller IDs or equal channels shows nothing.
            if (e.CallerId1 != e.CallerId2 && e.Channel1 != e.Channel2)
            {
                // Extracts the extension from the channel name by splitting on "/…-" and deleting
                // the pieces. For "SIP/201-0000abcd" the split gives "SIP" and "0000abcd",
                // removing them leaves "/201-", and the two Replace calls below reduce that to
                // "201".
                string[] removeString = Regex.Split(e.Channel2, @"/.+-");
                string newString = e.Channel2;

                foreach (string item in removeString)
                {
                    newString = newString.Replace(item, "");
                }
                newString = newString.Replace("/", "");
                newString = newString.Replace("-", "");

                astTrayNotify.ShowBalloonTip(3000, "Answered Call", "AMI 1.0 - Answered call from " + e.CallerId1 + " on extn " + newString, ToolTipIcon.Info);
                
            }

        }

        private void astCon_DialBegin(object sender, DialBeginEvent e)
        {
            // Same extension filter as the Link handler; unrelated dial events are logged and
            // ignored.
            if (!IsConfiguredExtensionEvent(e.Channel, e.Src, e.Destination, e.DialString, e.CallerIdNum))
            {
                LogIgnoredAsteriskEvent("DialBegin", e.Channel, e.Src, e.Destination, e.DialString, e.CallerIdNum);
                return;
            }

            // Direction comes from which side matches. The extension on the calling side (channel,
            // source or caller ID) and not on the called side (destination or dial string) means
            // outgoing. Any other match, including both sides matching, is treated as incoming.
            bool isOutgoing = IsConfiguredExtensionEvent(e.Channel, e.Src, e.CallerIdNum);
            bool isIncoming = IsConfiguredExtensionEvent(e.Destination, e.DialString);
            TrayCallIndicatorState nextState = isOutgoing && !isIncoming
                ? TrayCallIndicatorState.Outgoing
                : TrayCallIndicatorState.Incoming;

            StartTrayCallIndicatorForExtension(nextState);
        }

        private void astCon_DialEnd(object sender, DialEndEvent e)
        {
            // Acts here only when a call is already showing and the event concerns the configured
            // extension. An answered dial sets the call state to calling; any other dial status
            // returns the tray to idle.
            if (currentTrayCallIndicatorState != TrayCallIndicatorState.Idle
                && IsConfiguredExtensionEvent(e.Channel, e.Src, e.Destination, e.DialString, e.CallerIdNum))
            {
                if (string.Equals(e.DialStatus, "ANSWER", StringComparison.OrdinalIgnoreCase))
                {
                    if (currentTrayCallIndicatorState == TrayCallIndicatorState.Idle)
                    {
                        SetTrayCallIndicatorState(TrayCallIndicatorState.Outgoing);
                    }
                    SetOctopusState(OctopusState.Calling);
                }
                else
                {
                    SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                }
            }

            // When TryFinalizePendingOutgoingFromDialEnd reports true, both the tray and the call
            // state go back to idle and handling stops before the active-call check below.
            if (TryFinalizePendingOutgoingFromDialEnd(e))
            {
                SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                SetOctopusState(OctopusState.Idle);
                return;
            }

            // The last step applies only while isOctopusCallActive is set.
            if (!isOctopusCallActive)
            {
                return;
            }

            // Any status other than ANSWER, such as BUSY or NOANSWER, means the dial ended
            // unanswered, so both states return to idle. An answered dial is left for the bridge
            // events to handle.
            if (!string.Equals(e.DialStatus, "ANSWER", StringComparison.OrdinalIgnoreCase))
            {
                SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                SetOctopusState(OctopusState.Idle);
            }
        }

        private void astCon_BridgeEnter(object sender, BridgeEnterEvent e)
        {
            if (!isOctopusCallActive)
            {
                return;
            }

            int bridgeChannels;
            // BridgeNumChannels arrives as a string. Only when it parses and shows at least two
            // channels, meaning both parties are in the bridge, does the tray switch to in-call. A
            // value of "1" or an unparsable value changes nothing.
            if (int.TryParse(e.BridgeNumChannels, out bridgeChannels) && bridgeChannels >= 2)
            {
                SetTrayCallIndicatorState(TrayCallIndicatorState.InCall);
                SetOctopusState(OctopusState.Calling);
            }
        }

        private void astCon_BridgeLeave(object sender, BridgeLeaveEvent e)
        {
            // Any channel leaving the bridge during an active call returns both states to idle.
            if (isOctopusCallActive)
            {
                SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                SetOctopusState(OctopusState.Idle);
            }
        }
   
        void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Handles key-up events from the global hook. Releasing Ctrl calls
            // ResetCtrlCClipboardTracking so tracking starts over, unless a clipboard check is
            // already pending, which is left to finish.
            if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.LControlKey)
            {
                if (!doubleCtrlCClipboardCheckPending)
                {
                    ResetCtrlCClipboardTracking();
                }
            }

            // A Ctrl+C that arrives while a check is pending is ignored. Otherwise the clipboard
            // after this copy is captured and dialFlag is set to 1.
            if (e.Control && e.KeyCode == Keys.C)
            {
                if (doubleCtrlCClipboardCheckPending)
                {
                    return;
                }

                CaptureFirstCtrlCClipboardAfter();

                dialFlag = 1;
            }

        }

        /// <summary>
        /// Returns the digits to dial, or the string "-1" when the input can't be used. Callers
        /// must test for "-1" rather than for null or empty.
        /// </summary>
        private string VerifyPhoneNum(string numberToCall)
        {
            if (string.IsNullOrWhiteSpace(numberToCall))
            {
                return "-1";
            }

            // Rejects text containing any character other than digits, hyphen, space, plus, star,
            // parentheses or dot, so "call 555" fails because of its letters.
            var x = System.Text.RegularExpressions.Regex.Replace(numberToCall, "[0-9- +*().]", "");
            if (x.Length > 0)
            {
                return "-1";
            }

            // Length is counted on digits only and must be 3 to 14. "+1 (555) 010-2030" keeps 11
            // digits and passes as "15550102030", while "*72" keeps 2 and fails.
            x = System.Text.RegularExpressions.Regex.Replace(numberToCall, @"[^0-9]", "");
            if (x.Length < 3 || x.Length > 14)
            {
                return "-1";
            }

            // A leading star is put back after the digit strip, so "*123" returns "*123", while a
            // star anywhere else is dropped. Substring can't fail here because the checks above
            // guarantee at least three characters.
            if (numberToCall.Substring(0, 1) == "*")
            {
                x = "*" + x;
            }

            return x;
        }

        void GlobalHookKeyPress(object sender, KeyPressEventArgs e)
        {
        }

       

        /// <summary>
        /// Installs a system-wide keyboard hook through MouseKeyHook, so key events arrive even
        /// when this window has no focus. Unsubscribe removes it again.
        /// </summary>
        public void SubscribeToKeys()
        {
            m_GlobalHook = Hook.GlobalEvents();
            m_GlobalHook.KeyDown += OnKeyDown;
            m_GlobalHook.KeyUp += OnKeyUp;
        }

        // Unsubscribe from events
        public void Unsubscribe()
        {
            // Returns at once when no hook is installed, so repeated calls do nothing.
            if (m_GlobalHook == null)
            {
                return;
            }

            // The finally clears the field even if Dispose throws, so a later call never touches
            // the disposed hook.
            try
            {
                m_GlobalHook.KeyDown -= OnKeyDown;
                m_GlobalHook.KeyUp -= OnKeyUp;
                m_GlobalHook.Dispose();
            }
            finally
            {
                m_GlobalHook = null;
            }
        }

        public void RequestApplicationShutdown()
        {
            if (IsDisposed)
            {
                return;
            }

            // Calls from other threads are posted to the UI thread with BeginInvoke, and the
            // method runs again there, because Close and Application.ExitThread belong on the
            // thread that owns the form. A failure to post is only logged.
            if (Thread.CurrentThread.ManagedThreadId != uiThreadId)
            {
                StartupDiagnostic.Log(
                    "application_shutdown_marshal_to_ui",
                    "fromThread=" + Thread.CurrentThread.ManagedThreadId.ToString() + "; uiThread=" + uiThreadId.ToString() + "; handleCreated=" + IsHandleCreated.ToString());

                try
                {
                    BeginInvoke(new Action(RequestApplicationShutdown));
                }
                catch (Exception exception)
                {
                    StartupDiagnostic.Log("application_shutdown_marshal_error", "type=" + exception.GetType().Name);
                }

                return;
            }

            StartupDiagnostic.Log("application_shutdown_requested", "");
            // The flag is set before Close so Copy2Call_FormClosing treats the close as a real
            // exit instead of hiding the window to the tray.
            isApplicationShutdownRequested = true;

            // Cleanup runs here first. The FormClosing that Close triggers calls it again, and
            // hasCleanedUpApplicationResources skips that second run.
            CleanupApplicationResourcesForShutdown();

            StartupDiagnostic.Log("application_shutdown_close_form", "");
            Close();

            StartupDiagnostic.Log("application_shutdown_exit_thread", "");
            // ExitThread ends the UI thread's message loop once the form has closed.
            Application.ExitThread();
        }

        /// <summary>
        /// Frees what the app holds at exit in a fixed order: save history, stop timers, remove the
        /// tray icon, log off the exchange, then remove the keyboard hook. Each step has its own
        /// try, so a failure is logged by exception type and the later steps still run.
        /// </summary>
        private void CleanupApplicationResourcesForShutdown()
        {
            // The flag is set before any step, so cleanup runs once and a re-entrant call during
            // cleanup also returns here.
            if (hasCleanedUpApplicationResources)
            {
                StartupDiagnostic.Log("shutdown_cleanup_skipped_already_done", "");
                return;
            }

            hasCleanedUpApplicationResources = true;
            StartupDiagnostic.Log("shutdown_cleanup_start", "");

            try
            {
                StartupDiagnostic.Log("shutdown_save_history_start", "");
                SaveHistory();
                StartupDiagnostic.Log("shutdown_save_history_end", "");
            }
            catch (Exception exception)
            {
                StartupDiagnostic.Log("shutdown_save_history_error", "type=" + exception.GetType().Name);
            }

            // Stopping the timers keeps their ticks from firing while the form is torn down. Each
            // timer may be null and is then skipped.
            try
            {
                StartupDiagnostic.Log("shutdown_timer_cleanup_start", "");

                if (externalDialTimer != null)
                {
                    externalDialTimer.Stop();
                }

                if (trayCallBlinkTimer != null)
                {
                    trayCallBlinkTimer.Stop();
                }

                if (extensionConfigurationTimer != null)
                {
                    extensionConfigurationTimer.Stop();
                }

                if (doubleCtrlCClipboardTimer != null)
                {
                    doubleCtrlCClipboardTimer.Stop();
                }

                if (cachedOutlookGridBindTimer != null)
                {
                    cachedOutlookGridBindTimer.Stop();
                }

                if (searchFocusTimer != null)
                {
                    searchFocusTimer.Stop();
                }

                StartupDiagnostic.Log("shutdown_timer_cleanup_end", "");
            }
            catch (Exception exception)
            {
                StartupDiagnostic.Log("shutdown_timer_cleanup_error", "type=" + exception.GetType().Name);
            }

            try
            {
                StartupDiagnostic.Log("shutdown_notify_cleanup_start", "");

                // Hiding the icon before Dispose takes it off the notification area.
                if (astTrayNotify != null)
                {
                    astTrayNotify.Visible = false;
                    astTrayNotify.Dispose();
                }

                StartupDiagnostic.Log("shutdown_notify_cleanup_end", "");
            }
            catch (Exception exception)
            {
                StartupDiagnostic.Log("shutdown_notify_cleanup_error", "type=" + exception.GetType().Name);
            }

            try
            {
                // The connection is moved into a local and the field is cleared first, so code
                // reading AstCon sees null from here on while logoff uses the local reference.
                ManagerConnection connection = AstCon;
                AstCon = null;

                if (connection != null)
                {
                    StartupDiagnostic.Log("shutdown_asterisk_logoff_start", "");

                    // Logoff runs on a pool thread and is awaited for at most 1000 ms, so a slow
                    // exchange can't hold up exit. Errors inside the task are swallowed, and a
                    // timeout is only logged.
                    bool logoffFinished = System.Threading.Tasks.Task.Run(delegate()
                    {
                        try
                        {
                            connection.Logoff();
                        }
                        catch
                        {
                        }
                    }).Wait(1000);

                    if (logoffFinished)
                    {
                        StartupDiagnostic.Log("shutdown_asterisk_logoff_end", "");
                    }
                    else
                    {
                        StartupDiagnostic.Log("shutdown_asterisk_logoff_timeout", "");
                    }
                }
            }
            catch (Exception exception)
            {
                StartupDiagnostic.Log("shutdown_asterisk_logoff_error", "type=" + exception.GetType().Name);
            }

            try
            {
                StartupDiagnostic.Log("shutdown_unsubscribe_start", "");
                Unsubscribe();
                StartupDiagnostic.Log("shutdown_unsubscribe_end", "");
            }
            catch (Exception exception)
            {
                StartupDiagnostic.Log("shutdown_unsubscribe_error", "type=" + exception.GetType().Name);
            }

            StartupDiagnostic.Log("shutdown_cleanup_end", "");
        }

        /// <summary>
        /// Clicking the window's close button only hides the window to the tray and cancels the
        /// close. A close for any other reason, such as Windows shutdown, Application.Exit or Task
        /// Manager, or one started by RequestApplicationShutdown, goes ahead and runs cleanup.
        /// </summary>
        private void Copy2Call_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !isApplicationShutdownRequested)
            {
                HideMainWindowToTray("close_button");
                e.Cancel = true;
                return;
            }

            // Setting the flag here as well means no later close request is turned into hiding to
            // the tray.
            isApplicationShutdownRequested = true;
            CleanupApplicationResourcesForShutdown();
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            // The address-book settings are captured before the dialog opens, so
            // ApplyOutlookSettingsAfterSettingsSave receives the values as they were before
            // editing.
            OutlookSettingsSnapshot outlookSnapshotBefore = CaptureOutlookSettingsSnapshot();
            // The stopwatch times both the dialog's construction and the modal session for the
            // diagnostic log.
            Stopwatch stopwatch = Stopwatch.StartNew();
            FrmSettings fs = new FrmSettings(this);
            StartupDiagnostic.Log("settings_dialog_constructed", "elapsedMs=" + stopwatch.ElapsedMilliseconds.ToString());
            DialogResult dr = fs.ShowDialog(this);
            StartupDiagnostic.Log("settings_dialog_closed", "result=" + dr.ToString() + "; elapsedMs=" + stopwatch.ElapsedMilliseconds.ToString());
            if (dr == DialogResult.OK)
            {
                // On OK the new settings are applied in this order: reload the settings mirror,
                // apply environment settings and CRM menu visibility, then runtime configuration,
                // rebuild the extension choices, reconnect to the exchange and refresh the title.
                // Address-book changes and the used-accounts baseline come last.
                ReloadSettingsMirrorFromJsonForSettingsApply("main-after-settings-ok");
                AsteriskSettingsService.ApplyEnvironmentSettings();
                ApplyCrmContextMenuVisibility();
                AsteriskSettingsService.ApplyRuntimeConfiguration();
                RefreshExtensionRadioButtons("");
                RecreateAsteriskConnection();
                UpdateAsteriskTitle();
                ApplyOutlookSettingsAfterSettingsSave(outlookSnapshotBefore);
                baseSettingsUserUsedAccounts = GetUsedOutlookAccountsSnapshot();
            }
            else
            {
                Copy2CallSelfUpdateLog.Write(
                    "settings_dialog_closed_without_save",
                    "full-update-legacy-file-disabled");
            }

            // A form shown with ShowDialog is only hidden when it closes, so it is disposed here
            // explicitly after both branches.
            fs.Dispose();
        }


        private void TbFilterOutlook_TextChanged(object sender, EventArgs e)
        {
            // Text changes made while the filters are reset by code are ignored, so clearing
            // several boxes doesn't rebuild the grid once per box. The history box below follows
            // the same rule.
            if (isResettingMainSearchFilters)
            {
                return;
            }

            ApplyOutlookSearchFilter(GetOutlookSearchText());
        }

        private void tbHistoryFilter_TextChanged(object sender, EventArgs e)
        {
            if (isResettingMainSearchFilters)
            {
                return;
            }

            ApplyHistorySearchFilter(GetHistorySearchText());
        }

        private string GetOutlookSearchText()
        {
            // Reads outlookSearchTextBox when it exists and falls back to tbFilterOutlook2
            // otherwise. GetHistorySearchText below picks its box the same way.
            return outlookSearchTextBox == null ? tbFilterOutlook2.Text : outlookSearchTextBox.Text;
        }

        private string GetHistorySearchText()
        {
            return historySearchTextBox == null ? tbHistoryFilter.Text : historySearchTextBox.Text;
        }

        private void ApplyOutlookSearchFilter(string filter)
        {
            // Nothing is filtered until both the bound list and the loaded directory exist.
            if (outlookBindDir == null || LocalDirectory == null)
            {
                return;
            }

            OutlookFilterGridView(outlookBindDir, LocalDirectory, filter);
        }

        private void ApplyHistorySearchFilter(string filter)
        {
            // The history binding source must exist as well, because HistoryFilterGridView
            // replaces its DataSource.
            if (historyBindDir == null || LocalHistory == null || historyBindSrc == null)
            {
                return;
            }

            HistoryFilterGridView(historyBindDir, LocalHistory, filter);
        }

        /// <summary>
        /// Rebuilds the bound contact list from source according to the filter. An empty or null
        /// filter keeps every entry.
        /// </summary>
        private void OutlookFilterGridView(SortableBindingList<OutlookDirectoryEntry> list, List<OutlookDirectoryEntry> source, string filter)
        {
            if (list == null || source == null)
            {
                return;
            }

            List<OutlookDirectoryEntry> output = source;

            if (!string.IsNullOrEmpty(filter))
            {
                string loweredFilter = filter.ToLower();

                // With phone search on, the digit-only filter (for "555-01" that is "55501") goes
                // to PhoneContainsSearch for each phone field whose show setting is on. The
                // lowered filter goes to TextContainsSearch for full name and nickname. Company
                // name is not searched in this mode.
                if (Properties.Settings.Default.searchPhones == true)
                {
                    string normalizedPhoneFilter = DigitsOnly(filter);
                    output = source
                        .Where(
                        delegate (OutlookDirectoryEntry x)
                        {
                            if (Properties.Settings.Default.showMobileTelephone == true && PhoneContainsSearch(x.MobileTelephoneNumber, normalizedPhoneFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showHomeTelephone == true && PhoneContainsSearch(x.HomeTelephoneNumber, normalizedPhoneFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showHomeTelephone2 == true && PhoneContainsSearch(x.HomeTelephoneNumber2, normalizedPhoneFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showBusinessTelephone == true && PhoneContainsSearch(x.BusinessTelephoneNumber, normalizedPhoneFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showBusinessTelephone2 == true && PhoneContainsSearch(x.BusinessTelephoneNumber2, normalizedPhoneFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showCompanyTelephone == true && PhoneContainsSearch(x.CompanyTelephoneNumber, normalizedPhoneFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showOtherTelephone == true && PhoneContainsSearch(x.OtherTelephoneNumber, normalizedPhoneFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showPrimaryTelephone == true && PhoneContainsSearch(x.PrimaryTelephoneNumber, normalizedPhoneFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showFullName == true && TextContainsSearch(x.FullName, loweredFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showNickname == true && TextContainsSearch(x.NickName, loweredFilter))
                            {
                                return true;
                            }

                            return false;
                        }).ToList();
                }
                else
                {
                    // Without phone search, only the enabled full name, company name and nickname
                    // fields are checked against the lowered filter.
                    output = source
                        .Where(
                        delegate (OutlookDirectoryEntry x)
                        {
                            if (Properties.Settings.Default.showFullName == true && TextContainsSearch(x.FullName, loweredFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showCompanyName == true && TextContainsSearch(x.CompanyName, loweredFilter))
                            {
                                return true;
                            }

                            if (Properties.Settings.Default.showNickname == true && TextContainsSearch(x.NickName, loweredFilter))
                            {
                                return true;
                            }

                            return false;
                        }).ToList();
                }
            }

            // The bound list is cleared and refilled in place rather than replaced, so the grid
            // keeps the same list object as its data.
            list.Clear();

            foreach (var item in output)
            {
                list.Add(item);
            }

            // Sorting by full name and then selecting the first usable cell run after every
            // refill, so order and selection are the same whichever filter produced the rows.
            ApplyOutlookFullNameSort();
            SelectFirstActionableGridCell(outlookGridView);
            outlookGridView.Refresh();
            StartupDiagnostic.Log("outlook_filter_layout_preserved", "filterActive=" + (!string.IsNullOrWhiteSpace(filter)).ToString() + "; rows=" + list.Count.ToString());
        }

        /// <summary>
        /// Unlike the contact filter, this builds a new SortableBindingList from the filtered
        /// entries and assigns it to historyBindSrc.DataSource each time.
        /// </summary>
        private void HistoryFilterGridView(SortableBindingList<HistoryDirectoryEntry> list, List<HistoryDirectoryEntry> sourceIn, string filter, string searchColumn = "")
        {
            if (sourceIn == null || historyBindSrc == null)
            {
                return;
            }

            IEnumerable<HistoryDirectoryEntry> filteredHistory = sourceIn;

            // The filter is compared as typed against the digits of PhoneNum, so it matches a
            // phone only when it is itself digits: "0102" matches "555-0102", "555-0102" matches
            // nothing there. Names are matched case-insensitively.
            if (!String.IsNullOrEmpty(filter))
            {
                filteredHistory = filteredHistory
                    .Where(x =>
                    (!string.IsNullOrEmpty(x.PhoneNum) &&
                    Regex.Replace(x.PhoneNum, @"[^0-9]", "").Contains(filter)) ||
                    (!string.IsNullOrEmpty(x.Name) &&
                    x.Name.ToLower().Contains(filter.ToLower())));
            }

            // Answer and direction filters narrow the text result further. IsAnswered and CallType
            // are strings, so they are compared with the exact texts "True"/"False" and
            // "In"/"Out". The query runs only when ToList is called below.
            if (historyAnswerFilter == HistoryAnswerFilter.Answered)
            {
                filteredHistory = filteredHistory.Where(m => m.IsAnswered.Equals("True"));
            }
            else if (historyAnswerFilter == HistoryAnswerFilter.Missed)
            {
                filteredHistory = filteredHistory.Where(m => m.IsAnswered.Equals("False"));
            }

            if (historyDirectionFilter == HistoryDirectionFilter.Incoming)
            {
                filteredHistory = filteredHistory.Where(m => m.CallType.Equals("In"));
            }
            else if (historyDirectionFilter == HistoryDirectionFilter.Outgoing)
            {
                filteredHistory = filteredHistory.Where(m => m.CallType.Equals("Out"));
            }

            historyBindSrc.DataSource = new SortableBindingList<HistoryDirectoryEntry>(filteredHistory.ToList());

            historyBindSrc.EndEdit();
            SelectFirstActionableGridCell(historyGridView);
            historyGridView.Refresh();
            StartupDiagnostic.Log("history_filter_layout_preserved", "filterActive=" + (!string.IsNullOrWhiteSpace(filter)).ToString() + "; rows=" + historyGridView.Rows.Count.ToString());
        }

        private void HistoryFilterButton_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                return;
            }

            ToggleHistoryFilter(button);
        }

        private void ToggleHistoryFilter(Button clickedButton)
        {
            // Each button flips its own filter between active and None. Answered and Missed share
            // one field, as do Incoming and Outgoing, so activating one replaces its partner: with
            // Answered on, clicking Missed switches straight to Missed. The state is then written
            // to settings, the grid is refiltered with the current search text, and the button
            // styles are updated.
            if (clickedButton == btnH_Answered)
            {
                historyAnswerFilter = historyAnswerFilter == HistoryAnswerFilter.Answered ? HistoryAnswerFilter.None : HistoryAnswerFilter.Answered;
            }
            else if (clickedButton == btnH_Missed)
            {
                historyAnswerFilter = historyAnswerFilter == HistoryAnswerFilter.Missed ? HistoryAnswerFilter.None : HistoryAnswerFilter.Missed;
            }
            else if (clickedButton == btnH_Incoming)
            {
                historyDirectionFilter = historyDirectionFilter == HistoryDirectionFilter.Incoming ? HistoryDirectionFilter.None : HistoryDirectionFilter.Incoming;
            }
            else if (clickedButton == btnH_Outgoing)
            {
                historyDirectionFilter = historyDirectionFilter == HistoryDirectionFilter.Outgoing ? HistoryDirectionFilter.None : HistoryDirectionFilter.Outgoing;
            }

            SaveHistoryFilterSettings();
            HistoryFilterGridView(historyBindDir, LocalHistory, GetHistorySearchText());
            UpdateHistoryFilterToggleStyles();
        }

        private void LoadHistoryFilterStateFromSettings()
        {
            bool hasAnswered = Properties.Settings.Default.cbH_Answered;
            bool hasMissed = Properties.Settings.Default.cbH_NotAnswered;
            bool hasIncoming = Properties.Settings.Default.cbH_Inbound;
            bool hasOutgoing = Properties.Settings.Default.cbH_Outbound;

            // Each pair of stored flags maps onto one three-state field: both true or both false
            // give None, otherwise the true flag wins. Saving straight back normalises the flags,
            // so Answered=true plus NotAnswered=true is written back as both false.
            historyAnswerFilter = hasAnswered == hasMissed ? HistoryAnswerFilter.None : hasAnswered ? HistoryAnswerFilter.Answered : HistoryAnswerFilter.Missed;
            historyDirectionFilter = hasIncoming == hasOutgoing ? HistoryDirectionFilter.None : hasIncoming ? HistoryDirectionFilter.Incoming : HistoryDirectionFilter.Outgoing;
            SaveHistoryFilterSettings();
        }

        private void SaveHistoryFilterSettings()
        {
            // Each flag is true only for the filter that is active, so at most one flag of each
            // pair is ever true.
            Properties.Settings.Default.cbH_Answered = historyAnswerFilter == HistoryAnswerFilter.Answered;
            Properties.Settings.Default.cbH_NotAnswered = historyAnswerFilter == HistoryAnswerFilter.Missed;
            Properties.Settings.Default.cbH_Inbound = historyDirectionFilter == HistoryDirectionFilter.Incoming;
            Properties.Settings.Default.cbH_Outbound = historyDirectionFilter == HistoryDirectionFilter.Outgoing;
        }

        private void OutlookGridView_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
        {
            // Clearing the header value keeps the grid from drawing its own text there before
            // RowPostPaint paints the row number.
            outlookGridView.Rows[e.RowIndex].HeaderCell.Value = string.Empty;
        }

        private void OutlookGridView_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            // Repaints the row header after the row is drawn: a blue background, highlighted when
            // the row holds the current cell, bottom and right border lines, and a 1-based number,
            // so row index 0 shows "1".
            DataGridView grid = (DataGridView)sender;
            Rectangle rowHeaderBounds = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, grid.RowHeadersWidth, e.RowBounds.Height);
            bool currentRow = grid.CurrentCell != null && grid.CurrentCell.RowIndex == e.RowIndex;
            Color backgroundColor = currentRow ? GridSelectedBlue : GridHeaderBlue;
            Color foregroundColor = currentRow ? Color.White : BrandDarkBlue;
            using (Brush backgroundBrush = new SolidBrush(backgroundColor))
            using (Pen borderPen = new Pen(GridLineBlue))
            {
                e.Graphics.FillRectangle(backgroundBrush, rowHeaderBounds);
                // A Rectangle's Bottom and Right lie one pixel outside it, so the lines are drawn
                // at Bottom - 1 and Right - 1 to stay inside the header.
                e.Graphics.DrawLine(borderPen, rowHeaderBounds.Left, rowHeaderBounds.Bottom - 1, rowHeaderBounds.Right, rowHeaderBounds.Bottom - 1);
                e.Graphics.DrawLine(borderPen, rowHeaderBounds.Right - 1, rowHeaderBounds.Top, rowHeaderBounds.Right - 1, rowHeaderBounds.Bottom);
            }

            // The text area is one pixel narrower to keep the number off the right border line.
            // The header font falls back to the grid's default font when none is set.
            Rectangle textBounds = new Rectangle(rowHeaderBounds.Left, rowHeaderBounds.Top, rowHeaderBounds.Width - 1, rowHeaderBounds.Height);
            TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), grid.RowHeadersDefaultCellStyle.Font ?? grid.DefaultCellStyle.Font, textBounds, foregroundColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
