/*
 * Keyboard, mouse and layout behaviour for the two grids and their search fields. The form's
 * ProcessCmdKey, the grid KeyDown handlers and the search-box KeyDown handler all send Enter,
 * Escape, Ctrl+C and F3 into shared helpers. Those helpers pick the history grid or the contacts
 * grid from the selected tab, then act on the current cell or the matching search box. Window
 * sizing runs once per session through ApplyAutoMainWindowSize. When it cannot measure yet, it
 * sets pendingAutoMainWindowSize, and QueueActiveGridOpenState later retries with force set from
 * that flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Copy2Call
{
    public partial class Copy2Call : Form
    {
        /// <summary>
        /// Shows a history number with one dash, based only on how many digits it holds. For
        /// example, "054 1234567" gives ten digits "0541234567", then "054-1234567". Nine digits
        /// "031234567" give "03-1234567", and six digits "123456" give "123-456". Any other digit
        /// count returns the input unchanged, separators included. Null or blank input also comes
        /// back as it is.
        /// </summary>
        private string FormatHistoryPhoneDisplay(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone)) return phone;
            string digits = Regex.Replace(phone, @"[^0-9]", "");
            if (digits.Length == 10) return digits.Insert(3, "-");
            if (digits.Length == 9) return digits.Insert(2, "-");
            if (digits.Length == 6) return digits.Insert(3, "-");
            return phone;
        }

        /// <summary>
        /// Handles Enter at form level. It acts only when focus is in the active grid or in the
        /// search box that belongs to the selected tab. That lets Enter typed in a search box start
        /// the action on the grid's current cell.
        /// </summary>
        private bool TryProcessActiveGridEnter()
        {
            DataGridView grid = GetActiveGridForSizing();
            if (grid == null)
            {
                return false;
            }

            // The search box is checked against the selected tab, so a focused box on a tab that
            // is not selected never counts.
            bool searchHasFocus =
                (tabPages.SelectedTab == tabHistory2 && historySearchTextBox != null && historySearchTextBox.Focused) ||
                (tabPages.SelectedTab != tabHistory2 && outlookSearchTextBox != null && outlookSearchTextBox.Focused);

            if (!searchHasFocus && !grid.ContainsFocus)
            {
                return false;
            }

            // A false result here lets ProcessCmdKey pass Enter on to the base handling.
            return TryProcessCurrentGridCell(grid);
        }

        /// <summary>
        /// Starts the cell action only when the current cell is in a phone or e-mail column and
        /// holds non-blank text. It returns true only when the action was handed off, and callers
        /// use that to mark the key as handled.
        /// </summary>
        private bool TryProcessCurrentGridCell(DataGridView grid)
        {
            if (grid.CurrentCell == null || !IsActionableGridCell(grid, grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex))
            {
                return false;
            }

            // The cell is looked up again by row and column index so the argument passed on is
            // taken from the row's Cells collection.
            DataGridViewCell cell = grid.Rows[grid.CurrentCell.RowIndex].Cells[grid.CurrentCell.ColumnIndex];
            if (cell.Value == null || string.IsNullOrWhiteSpace(cell.Value.ToString()))
            {
                return false;
            }

            // Builds a cell event argument from the current column and row, so
            // ProcessDataGridEvent receives the same argument shape a grid cell event supplies.
            ProcessDataGridEvent(
                new DataGridViewCellEventArgs(grid.CurrentCell.ColumnIndex, grid.CurrentCell.RowIndex),
                grid,
                cell);
            return true;
        }

        /// <summary>
        /// Grid-level handling for Ctrl+C, Escape and Enter. The form's ProcessCmdKey tests the
        /// same keys, and this handler covers them when they reach the grid's KeyDown. Each branch
        /// suppresses the key only when its helper reports success, so failed cases keep the grid's
        /// default behaviour.
        /// </summary>
        private void GridView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                DataGridView grid = sender as DataGridView;
                if (grid != null && TryCopyCurrentGridCellToClipboard(grid))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                // Ctrl+C always stops here, whether or not the copy succeeded, so it never goes on
                // to the Enter check below.
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                if (HandleEscapeKey())
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                return;
            }

            if (e.KeyCode != Keys.Return)
            {
                return;
            }

            DataGridView activeGrid = sender as DataGridView;
            if (activeGrid != null && TryProcessCurrentGridCell(activeGrid))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Copies the cell text as it is displayed, not the raw value, taken from
        /// GetGridCellDisplayText. Cells in hidden columns and header positions with a negative
        /// index are refused.
        /// </summary>
        private bool TryCopyCurrentGridCellToClipboard(DataGridView grid)
        {
            if (grid == null || grid.CurrentCell == null)
            {
                return false;
            }

            DataGridViewCell cell = grid.CurrentCell;
            if (cell.RowIndex < 0 || cell.ColumnIndex < 0 || cell.OwningColumn == null || !cell.OwningColumn.Visible)
            {
                return false;
            }

            string text = GetGridCellDisplayText(cell) ?? string.Empty;
            try
            {
                // An empty cell clears the clipboard instead of leaving the earlier content there.
                // That way a paste afterwards gives nothing rather than stale text.
                if (text.Length == 0)
                {
                    Clipboard.Clear();
                }
                else
                {
                    Clipboard.SetText(text, TextDataFormat.UnicodeText);
                }

                StartupDiagnostic.Log(
                    "grid_cell_copied_to_clipboard",
                    "grid=" + grid.Name +
                    "; column=" + cell.OwningColumn.Name +
                    "; textLength=" + text.Length.ToString());
                return true;
            }
            catch (ExternalException ex)
            {
                StartupDiagnostic.Log(
                    "grid_cell_copy_clipboard_busy",
                    "grid=" + grid.Name +
                    "; column=" + cell.OwningColumn.Name +
                    "; type=" + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// A right click makes the clicked cell current. A later Ctrl+C or Enter then works on that
        /// cell rather than on the previously selected one. Header clicks have negative indexes and
        /// are skipped.
        /// </summary>
        private void GridView_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                DataGridView grid = sender as DataGridView;
                if (grid != null && e.ColumnIndex < grid.Columns.Count && e.RowIndex < grid.Rows.Count)
                {
                    grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
                }
            }
        }

        private void GridView_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            StartupDiagnostic.Log("manual_column_resize_window_fit_disabled", "grid=" + ((sender as DataGridView)?.Name ?? "unknown"));
        }

        /// <summary>
        /// Decides whether a cell can start a call or message. In the history grid only PhoneNum
        /// and Email count. In any other grid, Email and the eight contact phone columns listed in
        /// IsOutlookPhoneColumn count. Negative indexes and out-of-range column indexes return
        /// false.
        /// </summary>
        private bool IsActionableGridCell(DataGridView grid, int rowIndex, int columnIndex)
        {
            if (rowIndex < 0 || columnIndex < 0 || columnIndex >= grid.Columns.Count)
            {
                return false;
            }

            string columnName = grid.Columns[columnIndex].Name;
            if (grid == historyGridView)
            {
                return columnName == "PhoneNum" || columnName == "Email";
            }

            return columnName == "Email" || IsOutlookPhoneColumn(columnName);
        }

        /// <summary>
        /// Selects the first non-blank cell by column priority, not by row. Every row is scanned in
        /// the first listed column before the next column is tried. So a mobile number in row 5
        /// wins over a business number in row 0. Hidden columns, rows hidden by filtering and the
        /// new-row placeholder are skipped. When nothing matches, the current cell stays as it was.
        /// </summary>
        private void SelectFirstActionableGridCell(DataGridView grid)
        {
            if (grid == null || grid.Rows.Count == 0)
            {
                return;
            }

            // The order of this list sets the priority. It must stay in line with the column names
            // accepted by IsActionableGridCell and IsOutlookPhoneColumn.
            string[] actionableColumns = grid == historyGridView
                ? new string[] { "PhoneNum", "Email" }
                : new string[]
                {
                    "MobileTelephoneNumber",
                    "BusinessTelephoneNumber",
                    "CompanyTelephoneNumber",
                    "HomeTelephoneNumber",
                    "HomeTelephoneNumber2",
                    "PrimaryTelephoneNumber",
                    "OtherTelephoneNumber",
                    "BusinessTelephoneNumber2",
                    "Email",
                };

            foreach (string columnName in actionableColumns)
            {
                if (!grid.Columns.Contains(columnName) || !grid.Columns[columnName].Visible)
                {
                    continue;
                }

                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.IsNewRow || !row.Visible)
                    {
                        continue;
                    }

                    DataGridViewCell cell = row.Cells[columnName];
                    if (cell.Value != null && !string.IsNullOrWhiteSpace(cell.Value.ToString()))
                    {
                        grid.CurrentCell = cell;
                        return;
                    }
                }
            }
        }

        private bool IsOutlookPhoneColumn(string columnName)
        {
            return columnName == "MobileTelephoneNumber" ||
                   columnName == "CompanyTelephoneNumber" ||
                   columnName == "BusinessTelephoneNumber" ||
                   columnName == "BusinessTelephoneNumber2" ||
                   columnName == "HomeTelephoneNumber" ||
                   columnName == "HomeTelephoneNumber2" ||
                   columnName == "OtherTelephoneNumber" ||
                   columnName == "PrimaryTelephoneNumber";
        }

        /// <summary>
        /// Sets alignment, text colour and padding on a cell style, and always forces white text
        /// for selected cells whatever foreColor is passed.
        /// </summary>
        private void ApplyGridCellFormat(DataGridViewCellStyle cellStyle, DataGridViewContentAlignment alignment, Color foreColor, Padding padding)
        {
            cellStyle.Alignment = alignment;
            cellStyle.ForeColor = foreColor;
            cellStyle.SelectionForeColor = Color.White;
            cellStyle.Padding = padding;
        }

        /// <summary>
        /// Routes grid-driven sizing through the main sizing method without force, so it does
        /// nothing once a size has been applied this session.
        /// </summary>
        private void ApplyAutomaticGridWindowSize(bool recalculateColumnWidths = true)
        {
            ApplyAutoMainWindowSize(recalculateColumnWidths, "automatic_grid_window_size", false);
        }

        /// <summary>
        /// Sizes the window so the sizing grid shows all its visible columns and ten data rows,
        /// within the screen's working area. It returns early without touching the size when the
        /// form is disposed or has no handle. After one success, later calls without force are only
        /// logged. When the form is minimized or the grid has no columns or no visible columns, the
        /// call records a pending request with its reason, and QueueActiveGridOpenState retries it.
        /// </summary>
        private void ApplyAutoMainWindowSize(bool recalculateColumnWidths = true, string reason = "auto_main_window_size", bool force = false)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            if (!force && startupAutoMainWindowSizeApplied)
            {
                StartupDiagnostic.Log("auto_main_window_size_skip", "reason=" + (reason ?? string.Empty) + "; cause=alreadyAppliedThisSession; clientSize=" + ClientSize.Width.ToString() + "x" + ClientSize.Height.ToString());
                return;
            }

            if (WindowState == FormWindowState.Minimized)
            {
                pendingAutoMainWindowSize = true;
                pendingAutoMainWindowSizeReason = reason ?? string.Empty;
                StartupDiagnostic.Log("auto_main_window_size_deferred", "reason=" + (reason ?? string.Empty) + "; cause=minimized; clientSize=" + ClientSize.Width.ToString() + "x" + ClientSize.Height.ToString());
                return;
            }

            DataGridView grid = GetGridForAutoMainWindowSize();
            if (grid == null || grid.Columns.Count == 0)
            {
                pendingAutoMainWindowSize = true;
                pendingAutoMainWindowSizeReason = reason ?? string.Empty;
                StartupDiagnostic.Log("auto_main_window_size_deferred", "reason=" + (reason ?? string.Empty) + "; cause=noGridColumns; clientSize=" + ClientSize.Width.ToString() + "x" + ClientSize.Height.ToString());
                return;
            }

            // Column widths are recalculated before anything is measured, because the desired
            // width is built from the current column widths.
            if (recalculateColumnWidths)
            {
                ApplyDynamicGridColumnWidths(grid);
            }

            int visibleColumnCount = grid.Columns.Cast<DataGridViewColumn>().Count((DataGridViewColumn c) => c.Visible);
            if (visibleColumnCount == 0)
            {
                pendingAutoMainWindowSize = true;
                pendingAutoMainWindowSizeReason = reason ?? string.Empty;
                StartupDiagnostic.Log("auto_main_window_size_deferred", "reason=" + (reason ?? string.Empty) + "; cause=noVisibleColumns; grid=" + grid.Name);
                return;
            }

            int desiredClientWidth = CalculateAutoMainWindowClientWidth(grid);
            int gridHorizontalChrome = GetStableGridHorizontalChromeWidth(grid);
            int gridVerticalChrome = GetStableGridVerticalChromeHeight(grid);
            int desiredClientHeight = CalculateAutoMainWindowClientHeight(grid, gridVerticalChrome);
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            // The border size is the difference between the outer size and the client size. It is
            // used to turn the working-area limits into client-area limits.
            int borderWidth = Math.Max(0, Width - ClientSize.Width);
            int borderHeight = Math.Max(0, Height - ClientSize.Height);
            int maximumClientWidth = Math.Max(1, workingArea.Width - DynamicGridScreenMargin - borderWidth);
            int maximumClientHeight = Math.Max(1, workingArea.Height - DynamicGridScreenMargin - borderHeight);
            // The minimum is capped at the maximum, so on a small screen the clamp below never
            // ends up with a minimum larger than the maximum.
            int gridTightMinimumClientWidth = Math.Min(GetAutoMainWindowMinimumClientWidth(), maximumClientWidth);
            int gridTightMinimumClientHeight = Math.Min(AutoMainWindowMinClientHeight, maximumClientHeight);
            // The desired size is clamped between the minimum and the maximum. With a minimum of
            // 900 and a maximum of 1800, a desired width of 1500 stays 1500. A desired width of
            // 2100 becomes 1800, and 700 becomes 900. Height is clamped the same way.
            int finalClientWidth = Math.Max(gridTightMinimumClientWidth, Math.Min(maximumClientWidth, desiredClientWidth));
            int finalClientHeight = Math.Max(gridTightMinimumClientHeight, Math.Min(maximumClientHeight, desiredClientHeight));

            // MinimumSize is set before ClientSize, so an older, larger minimum cannot block the
            // new client size. SizeFromClientSize adds the border to the client minimum.
            MinimumSize = SizeFromClientSize(new Size(gridTightMinimumClientWidth, gridTightMinimumClientHeight));
            ClientSize = new Size(finalClientWidth, finalClientHeight);
            KeepMainWindowInsideWorkingArea(workingArea);
            LayoutTopBandHeaderItems();
            // These flags are updated only after a size has been applied, so any early return
            // above leaves the pending request in place.
            startupAutoMainWindowSizeApplied = true;
            pendingAutoMainWindowSize = false;
            pendingAutoMainWindowSizeReason = string.Empty;
            StartupDiagnostic.Log(
                "auto_main_window_size_applied",
                "reason=" + (reason ?? string.Empty) +
                "; force=" + force.ToString() +
                "; grid=" + grid.Name +
                "; visibleColumns=" + visibleColumnCount.ToString() +
                "; gridContentWidth=" + GetVisibleGridContentWidth(grid).ToString() +
                "; gridChromeWidth=" + gridHorizontalChrome.ToString() +
                "; gridChromeHeight=" + gridVerticalChrome.ToString() +
                "; desiredClient=" + desiredClientWidth.ToString() + "x" + desiredClientHeight.ToString() +
                "; minimumClient=" + gridTightMinimumClientWidth.ToString() + "x" + gridTightMinimumClientHeight.ToString() +
                "; finalClient=" + finalClientWidth.ToString() + "x" + finalClientHeight.ToString() +
                "; workingArea=" + workingArea.Width.ToString() + "x" + workingArea.Height.ToString());
        }

        private void LockWindowWidthToCurrentGridSize()
        {
            StartupDiagnostic.Log("window_width_lock_disabled", "formSize=" + Width.ToString() + "x" + Height.ToString());
        }

        /// <summary>
        /// Any tab other than history maps to the contacts grid, including when no tab is selected.
        /// </summary>
        private DataGridView GetActiveGridForSizing()
        {
            return tabPages.SelectedTab == tabHistory2 ? historyGridView : outlookGridView;
        }

        /// <summary>
        /// Prefers the contacts grid whenever its tab is present and it has columns, even while the
        /// history tab is selected, so the window width follows the contacts layout. After that it
        /// tries the active grid, then the history grid. As a last resort it returns the contacts
        /// grid as it is, which may have no columns. The caller checks for that.
        /// </summary>
        private DataGridView GetGridForAutoMainWindowSize()
        {
            if (tabPages.TabPages.Contains(tabOutlook2) && outlookGridView != null && outlookGridView.Columns.Count > 0)
            {
                return outlookGridView;
            }

            DataGridView activeGrid = GetActiveGridForSizing();
            if (activeGrid != null && activeGrid.Columns.Count > 0)
            {
                return activeGrid;
            }

            return historyGridView != null && historyGridView.Columns.Count > 0 ? historyGridView : outlookGridView;
        }

        /// <summary>
        /// The minimum client width is the largest of three values: the fixed
        /// AutoMainWindowMinClientWidth, the top header, and the footer. The header part is the
        /// wider of the history tab button's right edge and the extension rail, plus fixed gaps of
        /// 8, 16 and 12 around the settings button.
        /// </summary>
        private int GetAutoMainWindowMinimumClientWidth()
        {
            int railWidth = TopBandExtensionLeft + panelAddExts.Width;
            int topHeaderMinWidth =
                Math.Max(btnHistoryTab.Right, railWidth) +
                8 +
                btnSettings.Width +
                16 +
                12;

            return Math.Max(AutoMainWindowMinClientWidth, Math.Max(topHeaderMinWidth, GetFooterMinimumClientWidth()));
        }

        /// <summary>
        /// Computes a wider top-band minimum that also reserves a brand block. That block is the
        /// left gap plus two 340-pixel areas separated by 16. The space right of the settings
        /// button is measured and never taken as less than 12. The result is compared with the
        /// footer minimum, and the larger one is returned.
        /// </summary>
        private int GetTopBandMinimumClientWidth()
        {
            int settingsButtonAreaWidth = Math.Max(12, panel12.ClientSize.Width - btnSettings.Right);
            int railWidth = TopBandExtensionLeft + panelAddExts.Width;
            int brandBlockWidth = TopBandBrandLeftGap + TopBandBrandMinWidth + TopBandBrandRightGap + TopBandOctopusMinWidth;
            int minimumTopWidth =
                Math.Max(btnHistoryTab.Right, railWidth) +
                brandBlockWidth +
                TopBandOctopusConfigGap +
                btnSettings.Width +
                settingsButtonAreaWidth;

            int footerMinWidth = GetFooterMinimumClientWidth();
            return Math.Max(minimumTopWidth, footerMinWidth);
        }

        /// <summary>
        /// Adds up the footer's four icon panels and the preferred widths of their link labels. To
        /// that it adds a gap of 8 after each icon, three 18-pixel gaps between the four
        /// items, the call indicator, the dark panel when it is visible, and 16 on each side. With
        /// icons of 20, labels of 80, a gap of 10, an indicator of 24 and the dark panel hidden,
        /// the total is 16+400+32+30+24+0+16 = 518.
        /// </summary>
        private int GetFooterMinimumClientWidth()
        {
            int footerLeftPadding = 16;
            int footerBrandGap = 8;
            int footerItemGap = 18;
            int callIndicatorWidth = HistoryCallIconSize;
            // The panels and labels are paired by position, so both arrays must keep the same
            // length and order.
            Control[] footerPanels = new Control[] { panel9, panel8, panel7, panel10 };
            Control[] footerLabels = new Control[] { linkLabel3, linkLabel2, linkLabel1, linkLabel4 };
            int footerActualTextWidth = 0;
            for (int i = 0; i < footerPanels.Length; i++)
            {
                footerActualTextWidth += footerPanels[i].Width + footerLabels[i].PreferredSize.Width;
            }

            int footerDarkPanelWidth = panel5.Visible ? panel5.Width : 0;
            return footerLeftPadding +
                footerActualTextWidth +
                (footerBrandGap * footerPanels.Length) +
                (footerItemGap * (footerPanels.Length - 1)) +
                callIndicatorWidth +
                footerDarkPanelWidth +
                footerLeftPadding;
        }

        /// <summary>
        /// Width needed to show the grid without horizontal scrolling. It counts the row headers
        /// when they are shown, every visible column and 12 extra pixels. A vertical scrollbar
        /// width is added only when there are more than ten rows, which matches the ten-row height
        /// that CalculateAutoMainWindowClientHeight aims for.
        /// </summary>
        private int GetVisibleGridContentWidth(DataGridView grid)
        {
            int contentWidth = grid.RowHeadersVisible ? grid.RowHeadersWidth : 0;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column.Visible)
                {
                    contentWidth += column.Width;
                }
            }

            if (grid.Rows.Count > PreferredVisibleGridRows)
            {
                contentWidth += SystemInformation.VerticalScrollBarWidth;
            }

            return contentWidth + GridHorizontalScrollbarGuardWidth;
        }

        /// <summary>
        /// Desired client width is the grid content width plus the space that surrounds the grid
        /// horizontally inside the form.
        /// </summary>
        private int CalculateAutoMainWindowClientWidth(DataGridView grid)
        {
            int gridHorizontalChrome = GetStableGridHorizontalChromeWidth(grid);
            return GetVisibleGridContentWidth(grid) + gridHorizontalChrome;
        }

        /// <summary>
        /// Horizontal space around the grid. It uses the width difference between the tab control
        /// and the grid's tab page, but only when that difference is between 8 and 32.
        /// Otherwise it falls back to 8. The width of panel1 is added
        /// when that panel is shown.
        /// </summary>
        private int GetStableGridHorizontalChromeWidth(DataGridView grid)
        {
            int tabLeftPadding = 8;
            TabPage gridTabPage = grid == null ? null : grid.Parent as TabPage;
            if (gridTabPage != null && tabPages != null)
            {
                int tabChromeWidth = tabPages.Width - gridTabPage.Width;
                if (tabChromeWidth >= 8 && tabChromeWidth <= 32)
                {
                    tabLeftPadding = tabChromeWidth;
                }
            }

            int gridViewInset = tabLeftPadding;
            if (panel1 != null && panel1.Visible && panel1.Width > 0)
            {
                gridViewInset += panel1.Width;
            }

            return gridViewInset;
        }

        /// <summary>
        /// Vertical space around the grid. The header part is the grid's top offset within the form
        /// client area, replaced by TopBandOctopusVerticalExtent when it is zero or less or above
        /// 240. The footer part is panel4's height when it is visible. When the grid sits on a tab
        /// page, the gap below that page is added if it is 0 to 16, and otherwise a fixed 4.
        /// </summary>
        private int GetStableGridVerticalChromeHeight(DataGridView grid)
        {
            int headerHeight = GetControlTopRelativeToFormClient(grid);
            if (headerHeight <= 0 || headerHeight > 240)
            {
                headerHeight = TopBandOctopusVerticalExtent;
            }

            int footerHeight = panel4 != null && panel4.Visible ? panel4.Height : 0;
            TabPage gridTabPage = grid == null ? null : grid.Parent as TabPage;
            if (gridTabPage != null && tabPages != null)
            {
                int tabBottomPadding = tabPages.Height - gridTabPage.Bottom;
                if (tabBottomPadding >= 0 && tabBottomPadding <= 16)
                {
                    footerHeight += tabBottomPadding;
                }
                else
                {
                    footerHeight += 4;
                }
            }

            return headerHeight + footerHeight;
        }

        /// <summary>
        /// Sums the Top of each control up the parent chain until it reaches this form. A null
        /// control gives 0, which makes the caller use its fallback header height.
        /// </summary>
        private int GetControlTopRelativeToFormClient(Control control)
        {
            int top = 0;
            Control current = control;
            while (current != null && current != this)
            {
                top += current.Top;
                current = current.Parent;
            }

            return top;
        }

        /// <summary>
        /// Height of the column header plus exactly ten data rows. For example, a 30-pixel header
        /// and 22-pixel rows give 30 + 220 = 250, and the chrome height is added on top of that.
        /// </summary>
        private int CalculateAutoMainWindowClientHeight(DataGridView grid, int gridChromeHeight)
        {
            int headerHeight = grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0;
            int rowHeight = GetGridDataRowHeight(grid);
            int tenRowsHeight = headerHeight + (PreferredVisibleGridRows * rowHeight);

            return gridChromeHeight + tenRowsHeight;
        }

        /// <summary>
        /// Uses the first row's real height when rows exist. An empty grid falls back to the row
        /// template, taking the larger of its height and its minimum height.
        /// </summary>
        private int GetGridDataRowHeight(DataGridView grid)
        {
            if (grid.Rows.Count > 0)
            {
                return grid.Rows[0].Height;
            }

            return Math.Max(grid.RowTemplate.Height, grid.RowTemplate.MinimumHeight);
        }

        /// <summary>
        /// Runs the open-state work after the current message has been handled. The same state
        /// checks are repeated inside the queued delegate, because the form may have been closed,
        /// hidden or minimized in the meantime.
        /// </summary>
        private void QueueActiveGridOpenState()
        {
            if (IsDisposed || !IsHandleCreated || !Visible || WindowState == FormWindowState.Minimized)
            {
                return;
            }

            StartupDiagnostic.Log("queue_active_grid_open_state", "");
            BeginInvoke(new Action(delegate
            {
                if (IsDisposed || !Visible || WindowState == FormWindowState.Minimized)
                {
                    return;
                }

                using (StartupDiagnostic.Stage("active_grid_open_state_apply"))
                {
                    // A pending request is retried with force set to true, so the once-per-session
                    // guard does not block it. The first ever sizing runs without force. While a
                    // search or history filter is active, the existing column widths are kept and
                    // only the window size is recalculated.
                    if (pendingAutoMainWindowSize || !startupAutoMainWindowSizeApplied)
                    {
                        string sizeReason = pendingAutoMainWindowSize ? ("pending_" + pendingAutoMainWindowSizeReason) : "active_grid_open_state";
                        ApplyAutoMainWindowSize(!ShouldPreserveActiveGridLayout(), sizeReason, pendingAutoMainWindowSize);
                    }
                    else
                    {
                        LayoutTopBandHeaderItems();
                        StartupDiagnostic.Log("active_grid_open_state_auto_size_skip", "reason=alreadyAppliedThisSession; clientSize=" + ClientSize.Width.ToString() + "x" + ClientSize.Height.ToString());
                    }

                    // After sizing, the active grid returns to its top-left, and focus is queued
                    // for the search box of the selected tab.
                    ScrollActiveGridToTop();
                    QueueVisibleOpenSizingPasses("active_grid_open_state");
                    QueueFocusActiveSearchField();
                    DataGridView activeGrid = GetActiveGridForSizing();
                    StartupDiagnostic.Log(
                        "active_grid_open_state_result",
                        "selectedTab=" + (tabPages.SelectedTab == null ? "none" : tabPages.SelectedTab.Name) +
                        "; gridRows=" + (activeGrid == null ? 0 : activeGrid.Rows.Count).ToString() +
                        "; clientSize=" + ClientSize.Width.ToString() + "x" + ClientSize.Height.ToString());
                }
            }));
        }

        /// <summary>
        /// Reports whether the active view is currently narrowed. For the history tab, that means
        /// search text or either answer or direction filter set to something other than All. For
        /// the contacts tab, only search text counts.
        /// </summary>
        private bool ShouldPreserveActiveGridLayout()
        {
            if (tabPages.SelectedTab == tabHistory2)
            {
                return !string.IsNullOrWhiteSpace(GetHistorySearchText()) ||
                    historyAnswerFilter != HistoryAnswerFilter.All ||
                    historyDirectionFilter != HistoryDirectionFilter.All;
            }

            return !string.IsNullOrWhiteSpace(GetOutlookSearchText());
        }

        private void QueueVisibleOpenSizingPasses(string reason)
        {
            StartupDiagnostic.Log("visible_open_sizing_disabled", "reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Moves the window back inside the working area, and only while it is in the Normal state.
        /// With a working area from 0 to 1920 and a width of 800, a left of 1500 becomes min(1500,
        /// 1120) = 1120. A window wider than the area is pinned to the left edge, because Max is
        /// applied last.
        /// </summary>
        private void KeepMainWindowInsideWorkingArea(Rectangle workingArea)
        {
            if (WindowState != FormWindowState.Normal)
            {
                return;
            }

            int left = Math.Max(workingArea.Left, Math.Min(Left, workingArea.Right - Width));
            int top = Math.Max(workingArea.Top, Math.Min(Top, workingArea.Bottom - Height));
            Location = new Point(left, top);
        }

        /// <summary>
        /// Resets the horizontal scroll, makes the first visible column of row 0 current and
        /// scrolls row 0 into view. Both steps are skipped when row 0 is hidden by filtering.
        /// </summary>
        private void ScrollActiveGridToTop()
        {
            DataGridView grid = GetActiveGridForSizing();
            if (grid == null || grid.Rows.Count == 0)
            {
                return;
            }

            try
            {
                grid.HorizontalScrollingOffset = 0;
                if (grid.Rows[0].Visible)
                {
                    int firstVisibleColumnIndex = GetFirstVisibleColumnIndex(grid);
                    if (firstVisibleColumnIndex >= 0)
                    {
                        grid.CurrentCell = grid[firstVisibleColumnIndex, 0];
                    }
                    grid.FirstDisplayedScrollingRowIndex = 0;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private int GetFirstVisibleColumnIndex(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column.Visible)
                {
                    return column.Index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Replaces the strip's label and text box with a white bordered panel. The panel holds a
        /// borderless TextBox filling it and a "CLR" link on the right. The new TextBox is stored
        /// in outlookSearchTextBox or historySearchTextBox, which the focus, Enter and Escape logic
        /// read, and it is wired to that tab's filter and clear handlers.
        /// </summary>
        private void ReplaceSearchToolStripItems(ToolStrip searchStrip, ToolStripLabel searchLabel, ToolStripTextBox oldSearchBox, bool isOutlook)
        {
            searchLabel.Visible = false;
            oldSearchBox.Visible = false;
            searchStrip.Items.Remove(searchLabel);
            searchStrip.Items.Remove(oldSearchBox);

            TextBox searchTextBox = CreateEmbeddedSearchTextBox();
            LinkLabel clearLink = CreateEmbeddedClearLink();
            Panel searchHost = new Panel();
            searchHost.BackColor = Color.White;
            searchHost.BorderStyle = BorderStyle.FixedSingle;
            searchHost.Margin = new Padding(0);
            searchHost.Padding = new Padding(4, 1, 0, 0);
            searchHost.Size = new Size(SearchFieldWidth, SearchFieldHeight);

            Panel textHost = new Panel();
            textHost.BackColor = Color.White;
            textHost.Dock = DockStyle.Fill;
            textHost.Margin = new Padding(0);
            textHost.Padding = new Padding(2, 0, 2, 0);

            if (isOutlook)
            {
                clearLink.Click += BtnClearOutlookSearch_Click;
                searchTextBox.TextChanged += TbFilterOutlook_TextChanged;
                outlookSearchTextBox = searchTextBox;
            }
            else
            {
                clearLink.Click += BtnClearHistorySearch_Click;
                searchTextBox.TextChanged += tbHistoryFilter_TextChanged;
                historySearchTextBox = searchTextBox;
            }

            searchTextBox.KeyDown += SearchTextBox_KeyDown;
            searchTextBox.Enter += SearchTextBox_Enter;
            ApplySearchCueText(searchTextBox);

            // Clicks on the padding around the text, which land on the host panels, still put
            // focus and the caret in the search box.
            MouseEventHandler focusOnMouseDown = delegate
            {
                FocusSearchTextBox(searchTextBox);
            };
            searchHost.MouseDown += focusOnMouseDown;
            textHost.MouseDown += focusOnMouseDown;

            textHost.Controls.Add(searchTextBox);
            searchHost.Controls.Add(textHost);
            searchHost.Controls.Add(clearLink);
            // BringToFront keeps the clear link drawn above the docked text area.
            clearLink.BringToFront();

            ToolStripControlHost searchHostItem = new ToolStripControlHost(searchHost);
            searchHostItem.AutoSize = false;
            searchHostItem.Margin = new Padding(0, 5, 0, 5);
            searchHostItem.Padding = new Padding(0);
            searchHostItem.Size = new Size(SearchFieldWidth, SearchFieldHeight);
            // The hosting item has AutoSize off and a fixed size, so it keeps the SearchFieldWidth
            // by 26 size rather than measuring its content.
            searchStrip.Items.Add(searchHostItem);
        }

        private TextBox CreateEmbeddedSearchTextBox()
        {
            TextBox textBox = new TextBox();
            textBox.BackColor = Color.White;
            textBox.BorderStyle = BorderStyle.None;
            textBox.Dock = DockStyle.Fill;
            textBox.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            textBox.ForeColor = Color.Black;
            // Left-to-right layout and left alignment are fixed on the box, whatever input
            // language is switched on when it gets focus.
            textBox.RightToLeft = RightToLeft.No;
            textBox.TextAlign = HorizontalAlignment.Left;
            return textBox;
        }

        private LinkLabel CreateEmbeddedClearLink()
        {
            LinkLabel clearLink = new LinkLabel();
            clearLink.ActiveLinkColor = BrandDarkBlue;
            clearLink.BackColor = Color.White;
            clearLink.Dock = DockStyle.Right;
            clearLink.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            clearLink.LinkBehavior = LinkBehavior.NeverUnderline;
            clearLink.LinkColor = BrandDarkBlue;
            clearLink.Padding = Padding.Empty;
            clearLink.Size = new Size(38, 22);
            clearLink.TabStop = false;
            clearLink.Text = "CLR";
            clearLink.TextAlign = ContentAlignment.MiddleCenter;
            clearLink.VisitedLinkColor = BrandDarkBlue;
            return clearLink;
        }

        /// <summary>
        /// EM_SETCUEBANNER needs a native window handle. It is sent at once when the handle already
        /// exists, and otherwise when the handle is created. A wParam of 1 keeps the hint shown
        /// while the empty box has focus.
        /// </summary>
        private void ApplySearchCueText(TextBox textBox)
        {
            if (textBox.IsHandleCreated)
            {
                SendMessage(textBox.Handle, EM_SETCUEBANNER, (IntPtr)1, "Search...");
                return;
            }

            textBox.HandleCreated += delegate
            {
                SendMessage(textBox.Handle, EM_SETCUEBANNER, (IntPtr)1, "Search...");
            };
        }

        /// <summary>
        /// Focuses the box, switches input to Hebrew, then puts the caret at the end without
        /// selecting text, so typing adds to the existing search.
        /// </summary>
        private void FocusSearchTextBox(TextBox textBox)
        {
            textBox.Focus();
            SwitchSearchInputLanguageToHebrew();
            textBox.Select(textBox.TextLength, 0);
        }

        private void SearchTextBox_Enter(object sender, EventArgs e)
        {
            SwitchSearchInputLanguageToHebrew();
        }

        /// <summary>
        /// Activates the first installed input language whose culture is Hebrew. When none is
        /// installed, the current input language stays unchanged.
        /// </summary>
        private void SwitchSearchInputLanguageToHebrew()
        {
            foreach (InputLanguage inputLanguage in InputLanguage.InstalledInputLanguages)
            {
                if (string.Equals(inputLanguage.Culture.TwoLetterISOLanguageName, "he", StringComparison.OrdinalIgnoreCase))
                {
                    InputLanguage.CurrentInputLanguage = inputLanguage;
                    return;
                }
            }
        }

        /// <summary>
        /// Focuses the search box twice: once right after the current message, and again when the
        /// debounce timer fires. That later attempt applies focus again after the open-state steps.
        /// The timer is created on first use only. Stopping it and starting it again restarts the
        /// wait, so several quick calls lead to one tick.
        /// </summary>
        private void QueueFocusActiveSearchField()
        {
            if (IsDisposed || !IsHandleCreated || !Visible || WindowState == FormWindowState.Minimized)
            {
                return;
            }

            BeginInvoke(new Action(FocusActiveSearchField));
            if (searchFocusTimer == null)
            {
                searchFocusTimer = new Timer();
                searchFocusTimer.Interval = DynamicGridSizingDebounceMs;
                searchFocusTimer.Tick += SearchFocusTimer_Tick;
            }

            searchFocusTimer.Stop();
            searchFocusTimer.Start();
        }

        private void SearchFocusTimer_Tick(object sender, EventArgs e)
        {
            searchFocusTimer.Stop();
            FocusActiveSearchField();
        }

        private void FocusActiveSearchField()
        {
            TryFocusActiveSearchField();
        }

        /// <summary>
        /// Focuses the search box of the selected tab. It returns false when that box does not
        /// exist, is hidden or is disabled, so F3 then falls through to other handling.
        /// </summary>
        private bool TryFocusActiveSearchField()
        {
            TextBox textBox = tabPages.SelectedTab == tabHistory2 ? historySearchTextBox : outlookSearchTextBox;
            if (textBox == null)
            {
                return false;
            }

            if (!textBox.Visible || !textBox.Enabled)
            {
                return false;
            }

            FocusSearchTextBox(textBox);
            StartupDiagnostic.Log("active_search_focus_applied", "selectedTab=" + (tabPages.SelectedTab == null ? "none" : tabPages.SelectedTab.Name));
            return true;
        }

        /// <summary>
        /// Form-level Escape, marked handled only when HandleEscapeKey acted.
        /// </summary>
        private void Copy2Call_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape)
            {
                return;
            }

            if (HandleEscapeKey())
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Checks Escape, F3, Ctrl+C and Enter in that order. Escape returns HandleEscapeKey's
        /// result directly and never reaches base.ProcessCmdKey. The other keys go on to the base
        /// only when their helper declines, for example Ctrl+C outside the grid or Enter on a cell
        /// that is not actionable.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                return HandleEscapeKey();
            }

            if (keyData == Keys.F3 && TryFocusActiveSearchField())
            {
                return true;
            }

            if (keyData == (Keys.Control | Keys.C) && TryCopyFocusedGridCellToClipboard())
            {
                return true;
            }

            if (keyData == Keys.Return && TryProcessActiveGridEnter())
            {
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Copies only when focus is inside the active grid, so Ctrl+C in a search box keeps its
        /// normal text copy.
        /// </summary>
        private bool TryCopyFocusedGridCellToClipboard()
        {
            DataGridView grid = GetActiveGridForSizing();
            if (grid == null || !grid.ContainsFocus)
            {
                return false;
            }

            return TryCopyCurrentGridCellToClipboard(grid);
        }

        /// <summary>
        /// Key handling inside a search box. F3 refocuses the box, arrow keys move the grid
        /// selection through TryMoveActiveGridSelection, and Enter acts on the grid's current cell.
        /// Arrow keys are suppressed only when the move succeeds, so otherwise they still move the
        /// caret.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F3 && e.Modifiers == Keys.None)
            {
                if (TryFocusActiveSearchField())
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                return;
            }

            if (IsGridNavigationKey(e.KeyCode))
            {
                if (TryMoveActiveGridSelection(e.KeyCode))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                return;
            }

            if (e.KeyCode == Keys.Return)
            {
                if (TryProcessActiveGridEnter())
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                return;
            }

            if (e.KeyCode != Keys.Escape)
            {
                return;
            }

            // Escape is always suppressed here, even when HandleEscapeKey finds no search box.
            HandleEscapeKey();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Escape acts in steps. If the search box has text, the search is cleared and focus stays
        /// in the box when it was already there. If the box is empty and not focused, it takes
        /// focus. If the box is empty and already focused, nothing changes, but the key is still
        /// reported as handled. The result is false only when the active tab has no search box yet.
        /// </summary>
        private bool HandleEscapeKey()
        {
            TextBox searchTextBox = GetActiveSearchTextBox();
            if (searchTextBox == null)
            {
                return false;
            }

            bool hasText = !string.IsNullOrEmpty(searchTextBox.Text);
            bool hasFocus = searchTextBox.Focused;

            if (hasText)
            {
                ClearActiveSearch();
                if (hasFocus)
                {
                    FocusSearchTextBox(searchTextBox);
                }

                return true;
            }

            if (!hasFocus)
            {
                FocusSearchTextBox(searchTextBox);
            }

            return true;
        }

        private TextBox GetActiveSearchTextBox()
        {
            return tabPages.SelectedTab == tabHistory2 ? historySearchTextBox : outlookSearchTextBox;
        }

        /// <summary>
        /// Only the four arrow keys count. Home, End and the page keys stay with the search text
        /// box.
        /// </summary>
        private bool IsGridNavigationKey(Keys keyCode)
        {
            return keyCode == Keys.Left ||
                   keyCode == Keys.Right ||
                   keyCode == Keys.Up ||
                   keyCode == Keys.Down;
        }
    }
}
