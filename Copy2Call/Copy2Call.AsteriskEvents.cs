/*
 * Gives the main form keyboard movement in its grids, search clearing and reset, history filter
 * button styling, footer layout, and the AsterNET manager event handlers that drive the tray call
 * indicator and Octopus state and write call history. The Asterisk handlers share call-tracking
 * fields. NewChannel stores the user's outgoing channel in currChannel, OriginateResponse stores a
 * matching originate in currOriginate, and Hangup reads both to pick the direction, number and
 * display name for LogCall before ResetCurrentAsteriskCallTracking clears them. Every handler
 * first checks that the event concerns the configured extension, and logs the ones it ignores.
 * Caller names come from FindUserByNumber, which compares digits only against the local contact
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using AsterNET.Manager.Action;
using Copy2Call.Properties;

namespace Copy2Call
{
    public partial class Copy2Call : Form
    {
        /// <summary>
        /// Moves the current cell of the active grid one step with the arrow keys, counting only
        /// visible rows and columns. Hidden rows and columns are skipped because positions are
        /// taken in the filtered lists, not in the grid's own indexes. For example, with visible
        /// rows at indexes 0, 2 and 5 and the current cell in row 2, Down selects row 5. At an edge
        /// the position is clamped, and the key still counts as handled. Returns false so the
        /// caller can let the key through when there is no grid, no usable cell or a key other than
        /// an arrow.
        /// </summary>
        private bool TryMoveActiveGridSelection(Keys keyCode)
        {
            var grid = GetActiveGridForSizing();
            if (grid == null || grid.Rows.Count == 0 || grid.Columns.Count == 0)
            {
                return false;
            }

            // When nothing is selected yet, a starting cell is chosen first. The check after it
            // covers the case where no cell could be chosen.
            if (grid.CurrentCell == null)
            {
                SelectFirstActionableGridCell(grid);
            }

            if (grid.CurrentCell == null)
            {
                return false;
            }

            // Rows are ordered by Index but columns by DisplayIndex, so Left and Right follow the
            // on-screen column order even when the user has reordered columns. The new-row
            // placeholder is left out so navigation never lands on it.
            var visibleRows = grid.Rows.Cast<DataGridViewRow>()
                .Where(row => !row.IsNewRow && row.Visible)
                .OrderBy(row => row.Index)
                .ToList();
            var visibleColumns = grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Visible)
                .OrderBy(column => column.DisplayIndex)
                .ToList();

            int rowPosition = visibleRows.FindIndex(row => row.Index == grid.CurrentCell.RowIndex);
            int columnPosition = visibleColumns.FindIndex(column => column.Index == grid.CurrentCell.ColumnIndex);
            // The current cell can sit in a row or column that has since been hidden, for example
            // by a filter. It then has no position in the visible lists and the move is refused.
            if (rowPosition < 0 || columnPosition < 0)
            {
                return false;
            }

            switch (keyCode)
            {
                case Keys.Left:
                    columnPosition = Math.Max(0, columnPosition - 1);
                    break;
                case Keys.Right:
                    columnPosition = Math.Min(visibleColumns.Count - 1, columnPosition + 1);
                    break;
                case Keys.Up:
                    rowPosition = Math.Max(0, rowPosition - 1);
                    break;
                case Keys.Down:
                    rowPosition = Math.Min(visibleRows.Count - 1, rowPosition + 1);
                    break;
                default:
                    return false;
            }

            // Focus is moved to the grid before the cell is set, so the selection shows as the
            // active one and later keys go to the grid.
            grid.Focus();
            grid.CurrentCell = visibleRows[rowPosition].Cells[visibleColumns[columnPosition].Index];
            return true;
        }

        /// <summary>
        /// Clears the search box the user is most likely working in. A focused search box wins over
        /// the selected tab, the History tab selects the history search, and every other tab falls
        /// back to the contact search.
        /// </summary>
        private void ClearActiveSearch()
        {
            if (historySearchTextBox != null && historySearchTextBox.Focused)
            {
                ClearHistorySearch();
                return;
            }

            if (outlookSearchTextBox != null && outlookSearchTextBox.Focused)
            {
                ClearOutlookSearch();
                return;
            }

            if (tabPages.SelectedTab == tabHistory2)
            {
                ClearHistorySearch();
                return;
            }

            ClearOutlookSearch();
        }

        /// <summary>
        /// After clearing, focus is sent back to a search field by a queued call rather than at
        /// once, so the button click finishes before focus moves.
        /// </summary>
        private void BtnClearOutlookSearch_Click(object sender, EventArgs e)
        {
            ClearOutlookSearch();
            QueueFocusActiveSearchField();
        }

        private void BtnClearHistorySearch_Click(object sender, EventArgs e)
        {
            ClearHistorySearch();
            QueueFocusActiveSearchField();
        }

        /// <summary>
        /// Clears only one box: the contact search text box when it exists, and the toolbar filter
        /// box only when it does not. ClearMainSearchAndFilters is the method that empties every
        /// box.
        /// </summary>
        private void ClearOutlookSearch()
        {
            if (outlookSearchTextBox != null)
            {
                outlookSearchTextBox.Text = string.Empty;
                return;
            }

            tbFilterOutlook2.Text = string.Empty;
        }

        private void ClearHistorySearch()
        {
            if (historySearchTextBox != null)
            {
                historySearchTextBox.Text = string.Empty;
                return;
            }

            tbHistoryFilter.Text = string.Empty;
        }

        /// <summary>
        /// Empties every contact and history search box, then applies both filters once with empty
        /// text. The flag is saved and restored rather than simply set to false, so a call nested
        /// inside another reset does not end the outer reset early. Any code that reads the flag
        /// while the boxes change sees a reset in progress.
        /// </summary>
        private void ClearMainSearchAndFilters()
        {
            bool wasResetting = isResettingMainSearchFilters;
            isResettingMainSearchFilters = true;
            try
            {
                SetTextBoxText(outlookSearchTextBox, string.Empty);
                SetToolStripTextBoxText(tbFilterOutlook, string.Empty);
                SetToolStripTextBoxText(tbFilterOutlook2, string.Empty);
                SetToolStripTextBoxText(toolStripTextBox2, string.Empty);
                SetTextBoxText(historySearchTextBox, string.Empty);
                SetToolStripTextBoxText(tbHistoryFilter, string.Empty);
            }
            finally
            {
                isResettingMainSearchFilters = wasResetting;
            }

            // The filters are applied directly after the flag is restored, so the grids show
            // everything even when no box's text actually changed.
            ApplyOutlookSearchFilter(string.Empty);
            ApplyHistorySearchFilter(string.Empty);
        }

        /// <summary>
        /// Assigns only when the text differs and accepts a null box, so callers can pass controls
        /// that may not have been created.
        /// </summary>
        private static void SetTextBoxText(TextBox textBox, string text)
        {
            if (textBox != null && textBox.Text != text)
            {
                textBox.Text = text;
            }
        }

        private static void SetToolStripTextBoxText(ToolStripTextBox textBox, string text)
        {
            if (textBox != null && textBox.Text != text)
            {
                textBox.Text = text;
            }
        }

        /// <summary>
        /// The answer filter and the direction filter are independent, so one button in each pair
        /// can be lit at the same time. Both buttons of a pair are unlit when their filter holds
        /// any other value.
        /// </summary>
        private void UpdateHistoryFilterToggleStyles()
        {
            StyleHistoryFilterButton(btnH_Answered, historyAnswerFilter == HistoryAnswerFilter.Answered);
            StyleHistoryFilterButton(btnH_Missed, historyAnswerFilter == HistoryAnswerFilter.Missed);
            StyleHistoryFilterButton(btnH_Incoming, historyDirectionFilter == HistoryDirectionFilter.Incoming);
            StyleHistoryFilterButton(btnH_Outgoing, historyDirectionFilter == HistoryDirectionFilter.Outgoing);
        }

        /// <summary>
        /// A selected button keeps the orange brand color on hover and press, so it does not appear
        /// to lose its selection while the mouse is over it. Unselected buttons get a light hover
        /// color and the header blue when pressed.
        /// </summary>
        private void StyleHistoryFilterButton(Button button, bool isSelected)
        {
            button.BackColor = isSelected ? BrandOrange : SearchControlBlue;
            button.ForeColor = isSelected ? Color.White : BrandDarkBlue;
            button.FlatAppearance.MouseOverBackColor = isSelected ? BrandOrange : Color.FromArgb(245, 250, 253);
            button.FlatAppearance.MouseDownBackColor = isSelected ? BrandOrange : GridHeaderBlue;
        }

        private void Panel4_Resize(object sender, EventArgs e)
        {
            LayoutFooterContactGroups();
        }

        /// <summary>
        /// Places the four icon-panel and link groups in one row, left to right, starting at 20.
        /// Each link sits after its panel with a padding, and each group is followed by a gap.
        /// The gap is reduced first and the padding second, and only when the preferred spacing
        /// does not fit. The 26 pixels appear in every width sum as a fixed
        /// reserve.
        /// </summary>
        private void LayoutFooterContactGroups()
        {
            // The two arrays are paired by index: panels[i] is always followed by links[i], so
            // their order must be kept in step.
            var panels = new[] { panel9, panel8, panel7, panel10 };
            var links = new[] { linkLabel2, linkLabel4, linkLabel3, linkLabel1 };

            // When panel5 is visible, the row ends where panel11 starts, measured in panel4's
            // coordinates. A result that is not positive or is wider than panel4 falls back to the
            // full client width.
            int footerWidth = panel5.Visible ? panel5.Left + panel11.Left : panel4.ClientSize.Width;
            if (footerWidth <= 0 || footerWidth > panel4.ClientSize.Width)
            {
                footerWidth = panel4.ClientSize.Width;
            }

            int availableWidth = footerWidth - 20;
            if (availableWidth <= 0)
            {
                return;
            }

            // The total counts each panel's width plus its link's preferred width, so the links
            // are measured at their natural size and never clipped by this code.
            int panelsWidth = 0;
            for (int i = 0; i < panels.Length; i++)
            {
                panelsWidth += panels[i].Width + links[i].PreferredSize.Width;
            }

            const int panelPadding = 12;
            int preferredMinimumGroupGap = 58;
            int remainingWidth = availableWidth - panelsWidth - (panelPadding * panels.Length) - 26;
            // For example, with 400 pixels of panels and links and 600 available, the preferred
            // total is 400 + 48 + 174 + 26 = 648. That is too wide, so remainingWidth is 600 - 400
            // - 48 - 26 = 126 and the gap becomes 126 / 3 = 42. The gap never drops below 14.
            if (panelsWidth + (panelPadding * panels.Length) + ((panels.Length - 1) * preferredMinimumGroupGap) + 26 > availableWidth)
            {
                preferredMinimumGroupGap = Math.Max(14, remainingWidth / (panels.Length - 1));
            }

            // The spare width is recomputed with the reduced gap. In the example above, 400 + 48 +
            // 126 + 26 = 600 fits exactly, so the padding stays at 12. When it still does not fit,
            // the padding is shared out of what is left, with a minimum of 8. At these minimums
            // the row can still be wider than the footer.
            remainingWidth = availableWidth - panelsWidth - (preferredMinimumGroupGap * (panels.Length - 1)) - 26;
            int actualPanelPadding = panelPadding;
            if (panelsWidth + (actualPanelPadding * panels.Length) + ((panels.Length - 1) * preferredMinimumGroupGap) + 26 > availableWidth)
            {
                actualPanelPadding = Math.Max(8, remainingWidth / panels.Length);
            }

            int x = 20;
            for (int i = 0; i < panels.Length; i++)
            {
                var panel = panels[i];
                var link = links[i];
                var linkSize = link.PreferredSize;

                // Each panel and link is centered vertically in panel4 on its own height, and the
                // top is clamped at 0 when the item is taller than the footer.
                panel.Location = new Point(x, Math.Max(0, (panel4.Height - panel.Height) / 2));
                link.Location = new Point(panel.Right + actualPanelPadding, Math.Max(0, (panel4.Height - linkSize.Height) / 2));
                // The next group starts after the link's preferred width rather than its actual
                // Width, which matches the width used in the sums above.
                x = link.Left + linkSize.Width + preferredMinimumGroupGap;
            }
        }

        private void astCon_Cdr(object sender, AsterNET.Manager.Event.CdrEvent e)
        {
        }

        /// <summary>
        /// Maps the extension status of the configured extension to the tray indicator. Status 0
        /// returns the tray, and an active Octopus call, to idle. Status 8 starts the incoming
        /// indicator, and 1, 2 or 16 start the outgoing indicator. Any other value leaves the state
        /// as it is.
        /// </summary>
        private void astCon_ExtStatus(object sender, AsterNET.Manager.Event.ExtensionStatusEvent e)
        {
            if (!IsConfiguredExtensionValue(e.Exten))
            {
                LogIgnoredAsteriskEvent("ExtensionStatus", e.Exten);
                return;
            }

            if (e.Status == 0)
            {
                // These checks avoid resetting a state that is already idle, so repeated idle
                // statuses cause no redundant state changes.
                if (currentTrayCallIndicatorState != TrayCallIndicatorState.Idle)
                {
                    SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                }

                if (isOctopusCallActive)
                {
                    SetOctopusState(OctopusState.Idle);
                }
            }
            else if (e.Status == 8)
            {
                StartTrayCallIndicatorForExtension(TrayCallIndicatorState.Incoming);
            }
            else if (e.Status == 1 || e.Status == 2 || e.Status == 16)
            {
                StartTrayCallIndicatorForExtension(TrayCallIndicatorState.Outgoing);
            }
        }
        
        /// <summary>
        /// A new channel whose caller number is the user's own extension is an outgoing call. Its
        /// unique id and event are kept so that Hangup and OriginateResponse can later recognise
        /// the same call. A channel that only mentions the extension in its channel name or
        /// connected number is treated as incoming.
        /// </summary>
        private void astCon_NewChannel(object sender, AsterNET.Manager.Event.NewChannelEvent e)
        {
            if (IsConfiguredExtensionValue(e.CallerIdNum))
            {
                currRingUID = e.UniqueId;
                currChannel = e;

                // The pending outgoing call is tied to this channel's unique id, which
                // TryFinalizePendingOutgoingFromHangup can use when the call ends.
                if (HasActivePendingOutgoingCall())
                {
                    pendingOutgoingCall.ChannelUniqueId = e.UniqueId;
                }

                StartTrayCallIndicatorForExtension(TrayCallIndicatorState.Outgoing);
            }
            else if (IsConfiguredExtensionEvent(e.Channel, e.Connectedlinenum))
            {
                StartTrayCallIndicatorForExtension(TrayCallIndicatorState.Incoming);
            }
            else
            {
                LogIgnoredAsteriskEvent("NewChannel", e.Channel, e.CallerIdNum, e.Connectedlinenum);
            }
        }

        /// <summary>
        /// A failed response during an active Octopus call logs the attempt as unsuccessful, drops
        /// the pending call and returns the tray and Octopus state to idle. This branch does not
        /// return, so the originate can still be recorded below.
        /// </summary>
        private void astCon_OriginateResponse(object sender, AsterNET.Manager.Event.OriginateResponseEvent e)
        {
            if (isOctopusCallActive && !IsSuccessResponse(e.Response))
            {
                LogPendingOutgoingAttempt(false);
                ClearPendingOutgoingCall();
                SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                SetOctopusState(OctopusState.Idle);
            }

            if (currChannel == null)
            {
                return;
            }

            // An originate is kept only when its caller number matches the tracked channel. When
            // it is set, Hangup takes its third branch and logs an outgoing call to
            // currOriginate.Exten.
            if (e.CallerIdNum == currChannel.CallerIdNum)
            {
                currOriginate = e;
            }
        }

        /// <summary>
        /// Handles the end of a call. The event is accepted if it has the tracked channel's unique
        /// id or mentions the configured extension. The tray and Octopus state are reset before
        /// anything else, so they return to idle even when a later step returns early. A hangup
        /// that completes a pending outgoing call is logged by that path alone. Otherwise, a hangup
        /// of the tracked channel is logged as one of three cases and the tracking fields are then
        /// cleared.
        /// </summary>
        private void astCon_Hangup(object sender, AsterNET.Manager.Event.HangupEvent e)
        {
            bool relatesToCurrentAsteriskCall = currChannel != null && string.Equals(e.UniqueId, currChannel.UniqueId, StringComparison.OrdinalIgnoreCase);
            bool relatesToConfiguredExtension = IsConfiguredExtensionEvent(e.Channel, e.CallerIdNum, e.Connectedlinenum);
            if (!relatesToCurrentAsteriskCall && !relatesToConfiguredExtension)
            {
                LogIgnoredAsteriskEvent("Hangup", e.Channel, e.CallerIdNum, e.Connectedlinenum);
                return;
            }

            if (currentTrayCallIndicatorState != TrayCallIndicatorState.Idle)
            {
                SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
            }

            if (isOctopusCallActive)
            {
                SetOctopusState(OctopusState.Idle);
            }

            if (TryFinalizePendingOutgoingFromHangup(e))
            {
                return;
            }

            if (currChannel == null)
            {
                return;
            }
        // The two locals hold different values: email is the email or secondary text passed
        // to LogCall, and CompanyName is the directory entry's company name, passed as the last
        // argument.
        string email = "";
        string CompanyName = "";

            // Only the hangup of the tracked channel itself is logged. Hangups of other legs of
            // the call return the UI to idle but write no history.
            if (e.UniqueId == currChannel.UniqueId)
            {
                // First case: the user's own extension is the caller, the channel's exten
                // attribute is "s" and no originate was recorded. It is logged as incoming, with
                // the connected number as the other party.
                if (IsConfiguredExtensionValue(e.CallerIdNum) && currChannel.Attributes["exten"] == "s" && currOriginate == null)
                {
                    
                    // The display name starts as the connected line name and is kept when neither
                    // number group below matches.
                    string displayName = e.ConnectedLineName;
                    var contact = FindUserByNumber(e.Connectedlinenum);
                    if (contact.CompanyName != "")
                    {
                        CompanyName = contact.CompanyName;
                    }
                    // A personal number (mobile, home or second home) takes priority when the
                    // entry has a full name, and its email goes with it. A company
                    // or business number uses the company name instead. The stored numbers are
                    // stripped to digits but compared with the event number as it arrives, so for
                    // example "+1 555-0102" matches only "15550102". Primary and other numbers are
                    // not checked here, even though FindUserByNumber can match on them.
                    if (((!string.IsNullOrEmpty(contact.MobileTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.MobileTelephoneNumber, @"[^0-9]", "") == e.Connectedlinenum) || (!string.IsNullOrEmpty(contact.HomeTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.HomeTelephoneNumber, @"[^0-9]", "") == e.Connectedlinenum) || (!string.IsNullOrEmpty(contact.HomeTelephoneNumber2) && System.Text.RegularExpressions.Regex.Replace(contact.HomeTelephoneNumber2, @"[^0-9]", "") == e.Connectedlinenum)) && contact.FullName != "")
                    {
                        displayName = contact.FullName;
                        email = contact.Email;
                    } else if ((!string.IsNullOrEmpty(contact.CompanyTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.CompanyTelephoneNumber, @"[^0-9]", "") == e.Connectedlinenum) || (!string.IsNullOrEmpty(contact.BusinessTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.BusinessTelephoneNumber, @"[^0-9]", "") == e.Connectedlinenum) || (!string.IsNullOrEmpty(contact.BusinessTelephoneNumber2) && System.Text.RegularExpressions.Regex.Replace(contact.BusinessTelephoneNumber2, @"[^0-9]", "") == e.Connectedlinenum))
                    {
                        if (contact.CompanyName != "")
                        {
                            displayName = contact.CompanyName;
                            email = "";
                        }
                    }

                   
                    // The call is marked answered when the channel was up at hangup, whatever the
                    // cause text says.
                    if (e.ChannelStateDesc.ToLower() == "up")
                    {
                        LogCall(displayName, e.Connectedlinenum, email, "In", true, CompanyName);
                    }
                    else
                    {
                        LogCall(displayName, e.Connectedlinenum, email, "In", false, CompanyName);
                    }

                }
                else if (currOriginate == null)
                {
                    // Second case: no originate was recorded, so the call is logged as outgoing to
                    // the number in the channel's exten attribute. The name starts empty because
                    // there is no connected line name to fall back on.
                    string displayName = "";
                    var contact = FindUserByNumber(e.Connectedlinenum);
                    if (contact.CompanyName != "")
                    {
                        CompanyName = contact.CompanyName;
                    }
                    if (((!string.IsNullOrEmpty(contact.MobileTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.MobileTelephoneNumber, @"[^0-9]", "") == e.Connectedlinenum) || (!string.IsNullOrEmpty(contact.HomeTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.HomeTelephoneNumber, @"[^0-9]", "") == e.Connectedlinenum) || (!string.IsNullOrEmpty(contact.HomeTelephoneNumber2) && System.Text.RegularExpressions.Regex.Replace(contact.HomeTelephoneNumber2, @"[^0-9]", "") == e.Connectedlinenum)) && contact.FullName != "")
                    {
                        displayName = contact.FullName;
                        email = contact.Email;
                    }
                    else if ((!string.IsNullOrEmpty(contact.CompanyTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.CompanyTelephoneNumber, @"[^0-9]", "") == e.Connectedlinenum) || (!string.IsNullOrEmpty(contact.BusinessTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.BusinessTelephoneNumber, @"[^0-9]", "") == e.Connectedlinenum) || (!string.IsNullOrEmpty(contact.BusinessTelephoneNumber2) && System.Text.RegularExpressions.Regex.Replace(contact.BusinessTelephoneNumber2, @"[^0-9]", "") == e.Connectedlinenum))
                    {
                        if (contact.CompanyName != "")
                        {
                            displayName = contact.CompanyName;
                            email = "";
                        }
                    }
                    
                    // An outgoing call counts as answered only when the state and the cause text
                    // together read "up-normal clearing". Any other cause, even on an up channel,
                    // is logged as not answered. This branch always passes the entry's email,
                    // regardless of which number matched.
                    if (e.ChannelStateDesc.ToLower()+"-"+e.CauseTxt.ToLower() == "up-normal clearing")
                    {
                        LogCall(displayName, currChannel.Attributes["exten"], contact.Email, "Out", true,CompanyName);
                    }
                    else
                    {
                        LogCall(displayName, currChannel.Attributes["exten"], contact.Email, "Out", false, CompanyName);
                    }
                }
                else
                {
                    // Third case: a recorded originate supplies the dialed number, which is used
                    // both for the directory lookup and as the logged number.
                    string displayName = "";
                    var contact = FindUserByNumber(currOriginate.Exten);
                    if (contact.CompanyName != "")
                    {
                        CompanyName= contact.CompanyName;
                    }
                    if (((!string.IsNullOrEmpty(contact.MobileTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.MobileTelephoneNumber, @"[^0-9]", "") == currOriginate.Exten) || (!string.IsNullOrEmpty(contact.HomeTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.HomeTelephoneNumber, @"[^0-9]", "") == currOriginate.Exten) || (!string.IsNullOrEmpty(contact.HomeTelephoneNumber2) && System.Text.RegularExpressions.Regex.Replace(contact.HomeTelephoneNumber2, @"[^0-9]", "") == currOriginate.Exten)) && contact.FullName != "")
                    {
                        displayName = contact.FullName;
                        email = contact.Email;
                    }
                    else if ((!string.IsNullOrEmpty(contact.CompanyTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.CompanyTelephoneNumber, @"[^0-9]", "") == currOriginate.Exten) || (!string.IsNullOrEmpty(contact.BusinessTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(contact.BusinessTelephoneNumber, @"[^0-9]", "") == currOriginate.Exten) || (!string.IsNullOrEmpty(contact.BusinessTelephoneNumber2) && System.Text.RegularExpressions.Regex.Replace(contact.BusinessTelephoneNumber2, @"[^0-9]", "") == currOriginate.Exten))
                    {
                        if (contact.CompanyName != "")
                        {
                            displayName = contact.CompanyName;
                            email = "";
                        }
                    }


                    // When the connected number equals the caller number, the other side never
                    // connected, so the call is logged as not answered before the state and cause
                    // are looked at.
                    if (e.Connectedlinenum == e.CallerIdNum)
                    {
                        LogCall(displayName, currOriginate.Exten, contact.Email, "Out", false,  CompanyName);
                    }
                    else if (e.ChannelStateDesc.ToLower() + "-" + e.CauseTxt.ToLower() == "up-normal clearing")
                    {
                        LogCall(displayName, currOriginate.Exten, contact.Email, "Out", true, CompanyName);
                    }
                    else
                    {
                        LogCall(displayName, currOriginate.Exten, contact.Email, "Out", false, CompanyName);
                    }
                }
                // Clearing the tracked channel, originate and related fields here keeps the next
                // hangup from being matched to this call.
                ResetCurrentAsteriskCallTracking();
            }


        }

        /// <summary>
        /// Reacts to channel state changes for the configured extension. Ringing starts the tray
        /// indicator, and a ringing peer channel also shows the incoming pop-up and may open the
        /// CRM. A busy state returns everything to idle.
        /// </summary>
        private void astCon_NewState(object sender, AsterNET.Manager.Event.NewStateEvent e)
         {
            if (!IsConfiguredExtensionEvent(e.Channel, e.CallerIdNum, e.Connectedlinenum))
            {
                LogIgnoredAsteriskEvent("NewState", e.Channel, e.CallerIdNum, e.Connectedlinenum);
                return;
            }

            if (e.ChannelStateDesc != null)
            {
                // The direction comes from who is calling: the user's own number as the caller
                // means outgoing, and anything else means incoming.
                if (IsRingingState(e.ChannelStateDesc) && IsConfiguredExtensionEvent(e.Channel, e.CallerIdNum, e.Connectedlinenum))
                {
                    StartTrayCallIndicatorForExtension(IsConfiguredExtensionValue(e.CallerIdNum) ? TrayCallIndicatorState.Outgoing : TrayCallIndicatorState.Incoming);
                }

                try
                {
                    // Events whose connected number is the user's own extension are skipped, so
                    // ringing on the caller's own leg does not raise a pop-up.
                    if (!IsConfiguredExtensionValue(e.Connectedlinenum))
                    {
                        string chanState = e.ChannelStateDesc.ToLower();

                        if (chanState == "ringing")
                        {
                            currRinging = e;
                            if (IsConfiguredPeerChannel(e.Channel) && !IsConfiguredExtensionValue(e.Connectedlinenum))
                            {
                                currRinging = e;

                                string ConnectedLineName = e.ConnectedLineName;
                                // PhoneNumber keeps its fixed default unless the connected number
                                // has more than two digits. Short internal numbers therefore
                                // appear under that default in the pop-up and directory lookup.
                                // The CRM check also compares its length against a minimum.
                                string PhoneNumber = "0000000000";
                                if (System.Text.RegularExpressions.Regex.Replace(e.Connectedlinenum, @"[^0-9]", "").Length > 2)
                                {
                                    PhoneNumber = e.Connectedlinenum;
                                }
                                OutlookDirectoryEntry user = FindUserByNumber(PhoneNumber);

                                // When the business and company numbers are set and equal, the
                                // entry is taken to be a company and its company name is shown.
                                // Otherwise the contact's full name is shown. This replaces the
                                // connected line name from the event in every case, including when
                                // no contact matched.
                                if (!string.IsNullOrEmpty(user.CompanyTelephoneNumber) && user.BusinessTelephoneNumber == user.CompanyTelephoneNumber)
                                {
                                    ConnectedLineName = user.CompanyName;
                                }
                                else
                                {
                                    ConnectedLineName = user.FullName;
                                }

                                SetTrayCallIndicatorState(TrayCallIndicatorState.Incoming);
                                // The balloon stays up for 4000 milliseconds and shows both the
                                // number and the resolved name.
                                astTrayNotify.ShowBalloonTip(4000, "Incoming Call", "Incoming call from " + PhoneNumber + " (" + ConnectedLineName + ")", ToolTipIcon.Info);

                                // The CRM opens automatically only when a CRM command is set,
                                // auto-start is enabled, the number is longer than five characters
                                // and it is not the number configured to skip CRM. The raw
                                // connected line name from the event goes in as the caller name,
                                // and the resolved name goes into the summary. The launch result
                                // is not used.
                                if (!string.IsNullOrWhiteSpace(GetEffectiveCrmCommand()) && Settings.Default.startCRM && PhoneNumber.Length > 5 && PhoneNumber != Settings.Default.disableCRMphone)
                                {
                                    string crmLaunchResult;
                                    CrmLaunchHelper.TryLaunch(
                                        "AutoOpen",
                                        GetEffectiveCrmCommand(),
                                        PhoneNumber,
                                        e.ConnectedLineName,
                                        e.UniqueId,
                                        BuildCrmContactSummary("Incoming call", ConnectedLineName, PhoneNumber),
                                        string.Empty,
                                        GetEffectiveCrmSourceSummary(),
                                        out crmLaunchResult);
                                }
                            }
                        }
                        else if (chanState == "busy")
                        {
                            SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                            if (isOctopusCallActive)
                            {
                                SetOctopusState(OctopusState.Idle);
                            }
                        }
                    }
                }
                catch (Exception newStateEx)
                {
                    StartupDiagnostic.Log("asterisk_newstate_error", "type=" + newStateEx.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Returns the first directory entry, in directory order, that has any of eight phone
        /// fields equal to the given number after both sides are reduced to digits. For example,
        /// "(555) 010-2000" matches "555 0102000". It never returns null: when the lookup is
        /// disabled, the directory is missing, the number is empty or nothing matches, it returns a
        /// new empty entry. Callers can therefore read its properties without checks.
        /// </summary>
        private OutlookDirectoryEntry FindUserByNumber(string connectedlinenum)
        {
            OutlookDirectoryEntry contact = new OutlookDirectoryEntry();

            if (Settings.Default.useOutlook && LocalDirectory != null)
            {
                List<OutlookDirectoryEntry> filteredUsers = new List<OutlookDirectoryEntry>();
                if (!string.IsNullOrEmpty(connectedlinenum))
                {
                    // The input number is stripped inside the predicate, so it is reduced again
                    // for each field of each entry. Empty or null fields are skipped so that a
                    // blank field never matches.
                    filteredUsers = LocalDirectory
                            .Where(x => (!string.IsNullOrEmpty(x.MobileTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(x.MobileTelephoneNumber, @"[^0-9]", "").Equals(System.Text.RegularExpressions.Regex.Replace(connectedlinenum, @"[^0-9]", ""))) ||
                                         (!string.IsNullOrEmpty(x.HomeTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(x.HomeTelephoneNumber, @"[^0-9]", "").Equals(System.Text.RegularExpressions.Regex.Replace(connectedlinenum, @"[^0-9]", ""))) ||
                                         (!string.IsNullOrEmpty(x.HomeTelephoneNumber2) && System.Text.RegularExpressions.Regex.Replace(x.HomeTelephoneNumber2, @"[^0-9]", "").Equals(System.Text.RegularExpressions.Regex.Replace(connectedlinenum, @"[^0-9]", ""))) ||
                                         (!string.IsNullOrEmpty(x.PrimaryTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(x.PrimaryTelephoneNumber, @"[^0-9]", "").Equals(System.Text.RegularExpressions.Regex.Replace(connectedlinenum, @"[^0-9]", ""))) ||
                                         (!string.IsNullOrEmpty(x.OtherTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(x.OtherTelephoneNumber, @"[^0-9]", "").Equals(System.Text.RegularExpressions.Regex.Replace(connectedlinenum, @"[^0-9]", ""))) ||
                                         (!string.IsNullOrEmpty(x.CompanyTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(x.CompanyTelephoneNumber, @"[^0-9]", "").Equals(System.Text.RegularExpressions.Regex.Replace(connectedlinenum, @"[^0-9]", ""))) ||
                                         (!string.IsNullOrEmpty(x.BusinessTelephoneNumber) && System.Text.RegularExpressions.Regex.Replace(x.BusinessTelephoneNumber, @"[^0-9]", "").Equals(System.Text.RegularExpressions.Regex.Replace(connectedlinenum, @"[^0-9]", ""))) ||
                                         (!string.IsNullOrEmpty(x.BusinessTelephoneNumber2) && System.Text.RegularExpressions.Regex.Replace(x.BusinessTelephoneNumber2, @"[^0-9]", "").Equals(System.Text.RegularExpressions.Regex.Replace(connectedlinenum, @"[^0-9]", "")))
                            )
                            .ToList();
                }

                if (filteredUsers.Count > 0)
                {
                    contact = filteredUsers[0];
                }
            }
            return contact;
        }
    }
}
