/*
 * Lays out the top band and styles the contact and call-history grids. The preview image is placed
 * first and the brand band second, because the brand reads where the preview ended up and whether
 * it is visible. Grid setup runs in layers: StyleDataGridView sets the shared look,
 * StyleGridColumns and the two action-column methods set per-column defaults, and the
 * CellFormatting handlers reapply alignment, colour and padding on every paint. The CellPainting
 * handlers draw the call-type icon and a two-pixel accent around the current cell, and
 * CurrentCellChanged invalidates the grid so the accent follows the current cell. Column widths
 * come from a fixed per-name table; a separate measured path clamps text width between per-name
 * bounds.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Gma.System.MouseKeyHook;
using System.Drawing.Drawing2D;
using System.Runtime.ExceptionServices;
using System.Security;


using System.Drawing;
using System.Reflection;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.IO.Compression;
#pragma warning disable 0162

namespace Copy2Call
{
    public partial class Copy2Call : Form
    {

        /// <summary>
        /// Places the preview image to the right of the brand slot and left of the settings button,
        /// keeping the image's aspect ratio. The control is hidden when the space is too small or
        /// there is no image.
        /// </summary>
        private void LayoutTopBandOctopusPreview()
        {
            if (octopusPreviewControl == null)
                return;

            int brandSlotStartX = panelAddExts.Right + TopBandBrandLeftGap;
            // The slot starts at the largest of three candidates, so the preview never overlaps
            // the add-extension panel, the history filter panel or the 340 px brand minimum. For
            // example, if the brand slot starts at 420, the preview can start no earlier than 420
            // + 340 + 16 = 776. Because of this, LayoutTopBandBrand always finds at least 340 px
            // when the preview is visible.
            int previewSlotStartX = Math.Max(Math.Max(panelAddExts.Right + TopBandOctopusMargin, historyFilterPanel.Right + TopBandOctopusFilterGap), brandSlotStartX + TopBandBrandMinWidth + TopBandBrandRightGap);
            int availableWidth = btnSettings.Left - TopBandOctopusConfigGap - previewSlotStartX;
            // Height is the smaller of TopBandOctopusVerticalExtent and panel6's height minus 4,
            // and never negative.
            int availableHeight = Math.Min(TopBandOctopusVerticalExtent, Math.Max(0, panel6.Height - 4));

            if (availableWidth < 80 || availableHeight < 20 || octopusPreviewControl.Image == null)
            {
                octopusPreviewControl.Visible = false;
                return;
            }

            // Width follows height times the image ratio, raised to 80 and capped at the
            // available width. The image is then centred in the leftover space. For example, a
            // 200x100 image with a height of 60 gives a width of 120; with 300 px available, left
            // is the slot start plus 90.
            double imageRatio = (double)octopusPreviewControl.Image.Width / octopusPreviewControl.Image.Height;
            int drawWidth = Math.Min(availableWidth, Math.Max(80, (int)Math.Round(availableHeight * imageRatio)));
            int left = previewSlotStartX + Math.Max(0, (availableWidth - drawWidth) / 2);

            // The control is told the top band's height separately from its own size, which may be
            // shorter.
            octopusPreviewControl.TopBandHeight = Math.Max(0, panel12.Height);
            octopusPreviewControl.Visible = true;
            octopusPreviewControl.Location = new Point(left, panel6.Top);
            octopusPreviewControl.Size = new Size(drawWidth, availableHeight);
            octopusPreviewControl.BringToFront();
            octopusPreviewControl.Invalidate();
        }

        /// <summary>
        /// Must run after LayoutTopBandOctopusPreview, because the right edge depends on the
        /// preview's current Left and Visible. Without a visible preview, the brand stretches to
        /// the settings button gap.
        /// </summary>
        private void LayoutTopBandBrand()
        {
            if (topBandBrandControl == null)
                return;

            int left = panelAddExts.Right + TopBandBrandLeftGap;
            int rightLimit = octopusPreviewControl != null && octopusPreviewControl.Visible
                ? octopusPreviewControl.Left - TopBandBrandRightGap
                : btnSettings.Left - TopBandOctopusConfigGap;
            int width = rightLimit - left;

            // Below the 340 px minimum the brand is hidden rather than squeezed.
            if (width < TopBandBrandMinWidth)
            {
                topBandBrandControl.Visible = false;
                return;
            }

            topBandBrandControl.Visible = true;
            // The brand spans the full band height from y = 0.
            topBandBrandControl.Location = new Point(left, 0);
            topBandBrandControl.Size = new Size(width, panel12.Height);
            topBandBrandControl.BringToFront();
            // The panel and the settings button are raised after the brand so that the brand never
            // covers them.
            panelAddExts.BringToFront();
            btnSettings.BringToFront();
            topBandBrandControl.Invalidate();
        }

        /// <summary>
        /// Safe to call more than once: handlers are removed before they are added, so repeat calls
        /// do not subscribe twice.
        /// </summary>
        private void InitializeSearchFilterStripVisuals()
        {
            // KeyPreview lets Copy2Call_KeyDown see keys before the focused child control handles
            // them.
            this.KeyPreview = true;
            this.KeyDown -= Copy2Call_KeyDown;
            this.KeyDown += Copy2Call_KeyDown;

            toolStrip4.BackColor = SearchStripBlue;
            toolStrip1.BackColor = SearchStripBlue;
            toolStrip1.Size = new Size(220, toolStrip1.Height);
            historyFilterPanel.BackColor = SearchStripBlue;

            ReplaceSearchToolStripItems(toolStrip4, toolStripLabel1, tbFilterOutlook2, isOutlook: true);
            ReplaceSearchToolStripItems(toolStrip1, toolStripLabel2, tbHistoryFilter, isOutlook: false);

            // The refresh button becomes an icon-only flat button. Its border colour and
            // background match the strip, so only the hover and press colours show it as a button.
            btnRefreshOutlook.Image = GetImageResourceBitmap("Copy2CallRefreshBlue", SearchRefreshIconSize, SearchRefreshIconSize);
            btnRefreshOutlook.ImageAlign = ContentAlignment.MiddleCenter;
            btnRefreshOutlook.Padding = Padding.Empty;
            btnRefreshOutlook.Text = string.Empty;
            btnRefreshOutlook.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            btnRefreshOutlook.BackColor = SearchStripBlue;
            btnRefreshOutlook.ForeColor = BrandDarkBlue;
            btnRefreshOutlook.FlatStyle = FlatStyle.Flat;
            btnRefreshOutlook.FlatAppearance.BorderSize = 0;
            btnRefreshOutlook.FlatAppearance.BorderColor = SearchStripBlue;
            btnRefreshOutlook.FlatAppearance.MouseOverBackColor = Color.FromArgb(216, 236, 247);
            btnRefreshOutlook.FlatAppearance.MouseDownBackColor = Color.FromArgb(196, 222, 238);
            // Centres the button vertically in the strip. If the button is taller than the strip,
            // the top is clamped to 0.
            int refreshY = Math.Max(0, (toolStrip4.Height - SearchRefreshButtonSize) / 2);
            // Sits just right of the search field, SearchFieldWidth + 10 past the strip's left
            // padding.
            btnRefreshOutlook.Location = new Point(toolStrip4.Padding.Left + SearchFieldWidth + SearchRefreshButtonGap, refreshY);
            btnRefreshOutlook.Size = new Size(SearchRefreshButtonSize, SearchRefreshButtonSize);
            btnRefreshOutlook.Cursor = Cursors.Hand;
            mainWindowToolTip.SetToolTip(btnRefreshOutlook, "Refresh");

            progressBar1.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            // The progress bar follows the refresh button's right edge, so the button's position
            // must be set first.
            progressBar1.Location = new Point(btnRefreshOutlook.Right + 20, 9);
            progressBar1.Size = new Size(220, 18);
            progressBar1.BringToFront();
            // The button is raised after the progress bar so that it stays on top if the two
            // overlap.
            btnRefreshOutlook.BringToFront();

            // Wiring runs before the styles are applied, so the toggle buttons already respond
            // when their look is set.
            InitializeHistoryFilterButtonBehavior();
            UpdateHistoryFilterToggleStyles();
        }

        /// <summary>
        /// All four history filter buttons share one click handler. The handler is removed before
        /// it is added so that repeat calls do not attach it twice.
        /// </summary>
        private void InitializeHistoryFilterButtonBehavior()
        {
            var filterButtons = new[] { btnH_Answered, btnH_Missed, btnH_Incoming, btnH_Outgoing };

            foreach (Button filterButton in filterButtons)
            {
                filterButton.Click -= HistoryFilterButton_Click;
                filterButton.Click += HistoryFilterButton_Click;
            }
        }

        /// <summary>
        /// The two grids get the same base style, but each has its own formatting handler. Only the
        /// history grid has a painting handler that draws icons, and only the contact grid gets
        /// RowPostPaint. Every handler is removed before it is added, so calling this again does
        /// not fire handlers twice.
        /// </summary>
        private void InitializeDataGridViewVisuals()
        {
            tabOutlook2.BackColor = GridShellBlue;
            tabHistory2.BackColor = GridShellBlue;

            StyleDataGridView(outlookGridView);
            StyleDataGridView(historyGridView);

            outlookGridView.CellFormatting -= OutlookGridView_CellFormatting;
            historyGridView.CellFormatting -= HistoryGridView_CellFormatting;
            outlookGridView.CellPainting -= GridView_CellPainting;
            historyGridView.CellPainting -= HistoryGridView_CellPainting;
            outlookGridView.CurrentCellChanged -= GridView_CurrentCellChanged;
            historyGridView.CurrentCellChanged -= HistoryGridView_CurrentCellChanged;
            outlookGridView.CellMouseDown -= GridView_CellMouseDown;
            historyGridView.CellMouseDown -= GridView_CellMouseDown;
            outlookGridView.ColumnWidthChanged -= GridView_ColumnWidthChanged;
            historyGridView.ColumnWidthChanged -= GridView_ColumnWidthChanged;
            outlookGridView.KeyDown -= GridView_KeyDown;
            outlookGridView.RowPostPaint -= OutlookGridView_RowPostPaint;
            historyGridView.KeyDown -= GridView_KeyDown;

            outlookGridView.CellFormatting += OutlookGridView_CellFormatting;
            historyGridView.CellFormatting += HistoryGridView_CellFormatting;
            outlookGridView.CellPainting += GridView_CellPainting;
            historyGridView.CellPainting += HistoryGridView_CellPainting;
            outlookGridView.CurrentCellChanged += GridView_CurrentCellChanged;
            historyGridView.CurrentCellChanged += HistoryGridView_CurrentCellChanged;
            outlookGridView.CellMouseDown += GridView_CellMouseDown;
            historyGridView.CellMouseDown += GridView_CellMouseDown;
            outlookGridView.KeyDown += GridView_KeyDown;
            outlookGridView.RowPostPaint += OutlookGridView_RowPostPaint;
            historyGridView.KeyDown += GridView_KeyDown;
        }

        /// <summary>
        /// Shared base style for both grids. Selection is one whole row at a time and clipboard
        /// copy is turned off. Row and column header heights are fixed so that the 27 px row
        /// template and the 44 px header column stay stable.
        /// </summary>
        private void StyleDataGridView(DataGridView grid)
        {
            grid.BackgroundColor = GridShellBlue;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = GridLineBlue;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 29;
            grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            grid.RowHeadersWidth = GridRowHeaderWidth;
            grid.RowTemplate.Height = 27;
            grid.RowTemplate.MinimumHeight = 27;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;

            // A new Font is created for every grid styled. Columns without their own style are
            // right-aligned by default.
            grid.DefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(25, 25, 25);
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.DefaultCellStyle.SelectionBackColor = GridSelectedBlue;
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;

            // The alternating-row style repeats the selection colours, so a selected row looks the
            // same whether it is odd or even.
            grid.AlternatingRowsDefaultCellStyle.BackColor = GridAlternateBlue;
            grid.AlternatingRowsDefaultCellStyle.ForeColor = Color.FromArgb(25, 25, 25);
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = GridSelectedBlue;
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;

            grid.ColumnHeadersDefaultCellStyle.BackColor = GridHeaderBlue;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = BrandDarkBlue;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = GridHeaderBlue;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = BrandDarkBlue;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);

            grid.RowHeadersDefaultCellStyle.BackColor = GridHeaderBlue;
            grid.RowHeadersDefaultCellStyle.ForeColor = BrandDarkBlue;
            grid.RowHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.RowHeadersDefaultCellStyle.Padding = Padding.Empty;
            grid.RowHeadersDefaultCellStyle.SelectionBackColor = GridSelectedBlue;
            grid.RowHeadersDefaultCellStyle.SelectionForeColor = Color.White;
        }

        /// <summary>
        /// Sets per-column default styles by name. Names not present in the grid are skipped
        /// silently, so this can run before the columns exist. Selected text always turns white
        /// whatever foreColor is given.
        /// </summary>
        private void StyleGridColumns(DataGridView grid, DataGridViewContentAlignment alignment, Color foreColor, Padding padding, params string[] columnNames)
        {
            foreach (string columnName in columnNames)
            {
                if (!grid.Columns.Contains(columnName))
                    continue;

                DataGridViewColumn column = grid.Columns[columnName];
                column.DefaultCellStyle.Alignment = alignment;
                column.DefaultCellStyle.ForeColor = foreColor;
                column.DefaultCellStyle.Padding = padding;
                column.DefaultCellStyle.SelectionForeColor = Color.White;
            }
        }

        /// <summary>
        /// FullName is right-aligned with extra right padding and NickName is left-aligned with
        /// extra left padding. Every name containing a phone field gets the action blue.
        /// </summary>
        private void StyleOutlookGridActionColumns()
        {
            Color normalColor = Color.FromArgb(25, 25, 25);
            StyleGridColumns(outlookGridView, DataGridViewContentAlignment.MiddleRight, normalColor, new Padding(4, 0, 10, 0), "FullName");
            StyleGridColumns(outlookGridView, DataGridViewContentAlignment.MiddleLeft, normalColor, new Padding(10, 0, 4, 0), "NickName");
            StyleGridColumns(
                outlookGridView,
                DataGridViewContentAlignment.MiddleLeft,
                GridActionTextBlue,
                new Padding(4, 0, 4, 0),
                "MobileTelephoneNumber",
                "CompanyTelephoneNumber",
                "BusinessTelephoneNumber",
                "BusinessTelephoneNumber2",
                "HomeTelephoneNumber",
                "HomeTelephoneNumber2",
                "OtherTelephoneNumber",
                "PrimaryTelephoneNumber");
            StyleGridColumns(outlookGridView, DataGridViewContentAlignment.MiddleLeft, normalColor, new Padding(4, 0, 4, 0), "Email");
        }

        /// <summary>
        /// Sorts the contact list by FullName ascending through the binding list, not through the
        /// grid. Nothing happens if there is no bound list or if OutlookDirectoryEntry has no
        /// FullName property.
        /// </summary>
        private void ApplyOutlookFullNameSort()
        {
            if (outlookBindDir == null)
                return;

            PropertyDescriptor sortProperty = TypeDescriptor.GetProperties(typeof(OutlookDirectoryEntry))["FullName"];
            if (sortProperty == null)
                return;

            ((IBindingList)outlookBindDir).ApplySort(sortProperty, ListSortDirection.Ascending);
            if (outlookGridView.Columns.Contains("FullName"))
                outlookGridView.Columns["FullName"].HeaderCell.SortGlyphDirection = SortOrder.Ascending;
        }

        /// <summary>
        /// The TypeIcon column is locked at 44 px, the same as the row header width. Its cells use
        /// the header blue, so the icon strip reads as part of the header edge.
        /// </summary>
        private void StyleHistoryGridActionColumns()
        {
            Color normalColor = Color.FromArgb(25, 25, 25);

            if (historyGridView.Columns.Contains("TypeIcon"))
            {
                DataGridViewColumn typeIconColumn = historyGridView.Columns["TypeIcon"];
                typeIconColumn.DefaultCellStyle.BackColor = GridHeaderBlue;
                typeIconColumn.DefaultCellStyle.SelectionBackColor = GridSelectedBlue;
                typeIconColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                typeIconColumn.DefaultCellStyle.Padding = Padding.Empty;
                typeIconColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                typeIconColumn.Resizable = DataGridViewTriState.False;
                typeIconColumn.MinimumWidth = HistoryTypeColumnWidth;
                typeIconColumn.Width = HistoryTypeColumnWidth;
            }

            // PhoneNum uses the action blue like the contact grid's phone columns; the descriptive
            // columns use the normal near-black.
            StyleGridColumns(historyGridView, DataGridViewContentAlignment.MiddleLeft, GridActionTextBlue, new Padding(4, 0, 4, 0), "PhoneNum");
            StyleGridColumns(historyGridView, DataGridViewContentAlignment.MiddleLeft, normalColor, new Padding(4, 0, 4, 0), "Name", "Company", "Email");
        }

        /// <summary>
        /// Despite the name, widths come from the fixed table in GetStableGridColumnWidth, not from
        /// measuring content. Auto-sizing is turned off on the grid and on each column so the set
        /// widths are not recalculated.
        /// </summary>
        private void ApplyDynamicGridColumnWidths(DataGridView grid)
        {
            if (grid == null || grid.Columns.Count == 0)
                return;

            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // The row header is reset to 44 only while it is visible; otherwise its width is left
            // as it is.
            grid.RowHeadersWidth = grid.RowHeadersVisible ? GridRowHeaderWidth : grid.RowHeadersWidth;

            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                // UI-LOCK: phone columns are fixed at 128 px. Do not calculate phone columns
                // from content, header text, cell padding, or ellipsis state.
                if (column.Visible)
                {
                    // Hidden columns keep their current width.
                    int stableColumnWidth = GetStableGridColumnWidth(grid, column);
                    // MinimumWidth takes the smaller of the stable width and 60, and
                    // Width is set after it.
                    column.MinimumWidth = Math.Min(stableColumnWidth, 60);
                    column.Width = stableColumnWidth;
                }
            }

            StartupDiagnostic.Log("stable_grid_column_widths_applied", "grid=" + grid.Name + "; visibleColumns=" + grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible));
        }

        /// <summary>
        /// Looks a width up by column name, ignoring case. History-only names are checked first.
        /// Names shared by both grids follow, so the history grid also gets these values; for
        /// example, any name containing "Telephone" gets 128. Names matching nothing fall back to 120.
        /// </summary>
        private int GetStableGridColumnWidth(DataGridView grid, DataGridViewColumn column)
        {
            string columnName = column.Name ?? string.Empty;

            if (grid == historyGridView)
            {
                if (string.Equals(columnName, "TypeIcon", StringComparison.OrdinalIgnoreCase))
                    return HistoryTypeColumnWidth;

                if (string.Equals(columnName, "PhoneNum", StringComparison.OrdinalIgnoreCase))
                    return 128;

                if (string.Equals(columnName, "Name", StringComparison.OrdinalIgnoreCase))
                    return 260;

                if (string.Equals(columnName, "Company", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(columnName, "Email", StringComparison.OrdinalIgnoreCase))
                    return 220;
                if (string.Equals(columnName, "CallDate", StringComparison.OrdinalIgnoreCase))
                    return 150;
            }

            if (string.Equals(columnName, "FullName", StringComparison.OrdinalIgnoreCase))
                return 260;

            if (string.Equals(columnName, "NickName", StringComparison.OrdinalIgnoreCase))
                return 170;

            if (IsPhoneColumnName(columnName))
                return 128;

            if (string.Equals(columnName, "Email", StringComparison.OrdinalIgnoreCase))
                return 220;

            if (string.Equals(columnName, "CompanyName", StringComparison.OrdinalIgnoreCase))
                return 190;

            return 120;
        }

        /// <summary>
        /// Measures the widest of the header text and every visible, non-new row's displayed text,
        /// adds padding and clamps the result to the bounds. It also sets the column's Resizable
        /// flag as a side effect. For example, with a 60 px header, a longest cell of 150 px and
        /// padding of 16, the result is 166 within the range 90 to DynamicGridNameMaxColumnWidth.
        /// </summary>
        private int CalculateDynamicGridColumnWidth(DataGridView grid, DataGridViewColumn column, int minWidth, int maxWidth)
        {
            // Equal bounds mean a fixed-width column: it is locked and nothing is measured.
            if (minWidth == maxWidth)
            {
                column.Resizable = DataGridViewTriState.False;
                return minWidth;
            }

            column.Resizable = DataGridViewTriState.True;

            Font headerFont = grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
            Font cellFont = grid.DefaultCellStyle.Font ?? grid.Font;
            // A blank header falls back to the column name for measuring.
            string headerText = string.IsNullOrWhiteSpace(column.HeaderText) ? column.Name : column.HeaderText;
            int measuredWidth = MeasureGridTextWidth(headerText, headerFont);

            // Runs over every row, so the cost grows with the row count.
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow || !row.Visible)
                    continue;

                DataGridViewCell cell = row.Cells[column.Index];
                // A per-cell style font, such as one set in CellFormatting, takes priority over
                // the grid's default cell font.
                Font fontForCell = cell.InheritedStyle.Font ?? cellFont;
                string cellText = GetGridCellDisplayText(cell);
                measuredWidth = Math.Max(measuredWidth, MeasureGridTextWidth(cellText, fontForCell));
            }

            int calculatedWidth = measuredWidth + GetDynamicGridColumnPadding(column);

            return Math.Max(minWidth, Math.Min(maxWidth, calculatedWidth));
        }

        /// <summary>
        /// Gives the clamp range by column name, ignoring case. The checks run in order: TypeIcon
        /// applies only to the history grid and is fixed at 44. Phone columns are names containing
        /// "Telephone" or equal to PhoneNum. Names matching nothing get
        /// DynamicGridDefaultMinColumnWidth to 380.
        /// </summary>
        private void GetDynamicGridColumnBounds(DataGridView grid, DataGridViewColumn column, out int minWidth, out int maxWidth)
        {
            string columnName = column.Name ?? string.Empty;

            if (grid == historyGridView && string.Equals(columnName, "TypeIcon", StringComparison.OrdinalIgnoreCase))
            {
                minWidth = HistoryTypeColumnWidth;
                maxWidth = HistoryTypeColumnWidth;
                return;
            }

            if (IsPhoneColumnName(columnName) || string.Equals(columnName, "PhoneNum", StringComparison.OrdinalIgnoreCase))
            {
                minWidth = DynamicGridPhoneMinColumnWidth;
                maxWidth = DynamicGridPhoneMaxColumnWidth;
                return;
            }

            if (string.Equals(columnName, "Email", StringComparison.OrdinalIgnoreCase))
            {
                minWidth = DynamicGridDefaultMinColumnWidth;
                maxWidth = DynamicGridEmailMaxColumnWidth;
                return;
            }

            if (string.Equals(columnName, "FullName", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(columnName, "NickName", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(columnName, "Name", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(columnName, "Company", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(columnName, "CompanyName", StringComparison.OrdinalIgnoreCase))
            {
                minWidth = 90;
                maxWidth = DynamicGridNameMaxColumnWidth;
                return;
            }

            if (string.Equals(columnName, "CallDate", StringComparison.OrdinalIgnoreCase))
            {
                minWidth = DynamicGridDateMinColumnWidth;
                maxWidth = DynamicGridDateMaxColumnWidth;
                return;
            }

            minWidth = DynamicGridDefaultMinColumnWidth;
            maxWidth = DynamicGridDefaultMaxColumnWidth;
        }

        /// <summary>
        /// True for any name containing "Telephone" in any case, such as
        /// "BusinessTelephoneNumber2". Null and blank names give false.
        /// </summary>
        private bool IsPhoneColumnName(string columnName)
        {
            return !string.IsNullOrWhiteSpace(columnName) &&
                   columnName.IndexOf("Telephone", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Horizontal padding plus 4, with a floor of 16. For example, (4,0,10,0) gives 18 and
        /// (4,0,4,0) gives 16. The padding is read from the column's default style, so
        /// StyleGridColumns should run before widths are measured.
        /// </summary>
        private int GetDynamicGridColumnPadding(DataGridViewColumn column)
        {
            Padding padding = column.DefaultCellStyle.Padding;
            int paddingWidth = padding.Left + padding.Right;
            return Math.Max(DynamicGridColumnPadding, paddingWidth + 4);
        }

        /// <summary>
        /// Null or empty text measures 0. NoPrefix measures '&amp;' as a literal character.
        /// SingleLine and the 10000 px bounds prevent wrapping, and NoPadding leaves padding to
        /// GetDynamicGridColumnPadding.
        /// </summary>
        private int MeasureGridTextWidth(string text, Font font)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            return TextRenderer.MeasureText(
                text,
                font ?? this.Font,
                new Size(10000, 10000),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>
        /// FormattedValue goes through the grid's formatting, so history PhoneNum is measured as
        /// FormatHistoryPhoneDisplay shows it. If formatting throws, the raw Value is converted
        /// instead.
        /// </summary>
        private string GetGridCellDisplayText(DataGridViewCell cell)
        {
            if (cell == null)
                return string.Empty;

            try
            {
                object formattedValue = cell.FormattedValue;
                return formattedValue == null ? string.Empty : Convert.ToString(formattedValue);
            }
            catch
            {
                return cell.Value == null ? string.Empty : Convert.ToString(cell.Value);
            }
        }

        /// <summary>
        /// Assigns display positions 0 to 5 from CallDate down to TypeIcon. Any column missing from
        /// the grid is skipped.
        /// </summary>
        private void SetHistoryColumnOrder()
        {
            SetColumnDisplayIndex(historyGridView, "CallDate", 5);
            SetColumnDisplayIndex(historyGridView, "Email", 4);
            SetColumnDisplayIndex(historyGridView, "PhoneNum", 3);
            SetColumnDisplayIndex(historyGridView, "Company", 2);
            SetColumnDisplayIndex(historyGridView, "Name", 1);
            SetColumnDisplayIndex(historyGridView, "TypeIcon", 0);
        }

        private void SetColumnDisplayIndex(DataGridView grid, string columnName, int displayIndex)
        {
            if (grid.Columns.Contains(columnName))
                grid.Columns[columnName].DisplayIndex = displayIndex;
        }

        /// <summary>
        /// Negative indices are header cells and are left to the defaults. These styles apply at
        /// paint time and override the column defaults. For example, Email here gets (10,0,4,0)
        /// padding even though StyleOutlookGridActionColumns set (4,0,4,0).
        /// </summary>
        private void OutlookGridView_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            string columnName = outlookGridView.Columns[e.ColumnIndex].Name;
            Color normalColor = Color.FromArgb(25, 25, 25);

            // Columns for which IsOutlookPhoneColumn returns true get the action colour.
            if (IsOutlookPhoneColumn(columnName))
            {
                ApplyGridCellFormat(e.CellStyle, DataGridViewContentAlignment.MiddleLeft, GridActionTextBlue, new Padding(4, 0, 4, 0));
            }
            else if (columnName == "FullName")
            {
                ApplyGridCellFormat(e.CellStyle, DataGridViewContentAlignment.MiddleRight, normalColor, new Padding(4, 0, 10, 0));
            }
            else if (columnName == "NickName" || columnName == "Email")
            {
                ApplyGridCellFormat(e.CellStyle, DataGridViewContentAlignment.MiddleLeft, normalColor, new Padding(10, 0, 4, 0));
            }
        }

        /// <summary>
        /// Repeats the history column styles on every format pass and rewrites the phone number
        /// text for display only. The bound value is unchanged.
        /// </summary>
        private void HistoryGridView_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            string columnName = historyGridView.Columns[e.ColumnIndex].Name;
            Color normalColor = Color.FromArgb(25, 25, 25);

            if (columnName == "TypeIcon")
            {
                e.CellStyle.BackColor = GridHeaderBlue;
                e.CellStyle.SelectionBackColor = GridSelectedBlue;
                e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                e.CellStyle.Padding = Padding.Empty;
            }
            else if (columnName == "PhoneNum")
            {
                // Null values are left alone. FormattingApplied stops the grid from formatting the
                // rewritten string again.
                if (e.Value != null)
                {
                    e.Value = FormatHistoryPhoneDisplay(e.Value.ToString());
                    e.FormattingApplied = true;
                }

                ApplyGridCellFormat(e.CellStyle, DataGridViewContentAlignment.MiddleLeft, GridActionTextBlue, new Padding(4, 0, 4, 0));
            }
            else if (columnName == "Name" || columnName == "Company" || columnName == "Email")
            {
                ApplyGridCellFormat(e.CellStyle, DataGridViewContentAlignment.MiddleLeft, normalColor, new Padding(4, 0, 4, 0));
            }
        }

        /// <summary>
        /// The icon column is painted fully by hand. Every other cell is passed to the accent
        /// painter, which handles only the current cell. Nothing is painted here for header cells
        /// or when the grid has no TypeIcon column.
        /// </summary>
        private void HistoryGridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || !historyGridView.Columns.Contains("TypeIcon"))
                return;

            if (historyGridView.Columns[e.ColumnIndex].Name != "TypeIcon")
            {
                PaintCurrentGridCellAccent(historyGridView, e);
                return;
            }

            // The background follows the row's selection state, so the icon strip turns selected
            // blue along with the rest of the row.
            using (SolidBrush background = new SolidBrush((e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected ? GridSelectedBlue : GridHeaderBlue))
                e.Graphics.FillRectangle(background, e.CellBounds);

            // Only the border is painted by the grid, so any value text is never drawn over the
            // icon.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Border);

            // Values that are not an Icon draw no image. The icon is centred in the cell; for
            // example, a 44 by 27 cell with a 16 px icon places it at offset (14, 5).
            Icon icon = e.Value as Icon;
            if (icon != null)
            {
                Rectangle iconRect = new Rectangle(
                    e.CellBounds.Left + (e.CellBounds.Width - HistoryCallIconSize) / 2,
                    e.CellBounds.Top + (e.CellBounds.Height - HistoryCallIconSize) / 2,
                    HistoryCallIconSize,
                    HistoryCallIconSize);
                e.Graphics.DrawIcon(icon, iconRect);
            }

            DrawCurrentGridCellAccent(historyGridView, e);
            // Handled stops the grid's default painting from drawing over the custom icon cell.
            e.Handled = true;
        }

        private void GridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid != null)
                PaintCurrentGridCellAccent(grid, e);
        }

        /// <summary>
        /// After the whole grid is invalidated, the icon column is also invalidated by index so its
        /// hand-painted cells redraw the moved accent.
        /// </summary>
        private void HistoryGridView_CurrentCellChanged(object sender, EventArgs e)
        {
            GridView_CurrentCellChanged(sender, e);
            if (historyGridView.Columns.Contains("TypeIcon"))
                historyGridView.InvalidateColumn(historyGridView.Columns["TypeIcon"].Index);
        }

        /// <summary>
        /// Invalidating the whole grid repaints both the old and the new current cell, so the
        /// accent moves instead of leaving a stale rectangle.
        /// </summary>
        private void GridView_CurrentCellChanged(object sender, EventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid != null)
                grid.Invalidate();
        }

        /// <summary>
        /// For the current cell only, the grid paints every requested part except the dotted focus
        /// rectangle, and the accent border is drawn in its place. Handled then stops the grid from
        /// painting the cell a second time.
        /// </summary>
        private void PaintCurrentGridCellAccent(DataGridView grid, DataGridViewCellPaintingEventArgs e)
        {
            if (!IsCurrentGridCell(grid, e.RowIndex, e.ColumnIndex))
                return;

            DataGridViewPaintParts paintParts = e.PaintParts & ~DataGridViewPaintParts.Focus;
            e.Paint(e.CellBounds, paintParts);
            DrawCurrentGridCellAccent(grid, e);
            e.Handled = true;
        }

        private bool IsCurrentGridCell(DataGridView grid, int rowIndex, int columnIndex)
        {
            return grid.CurrentCell != null && grid.CurrentCell.RowIndex == rowIndex && grid.CurrentCell.ColumnIndex == columnIndex;
        }

        /// <summary>
        /// Shrinking the rectangle by one keeps the right and bottom edges of DrawRectangle inside
        /// the cell. The 2 px pen is centred on the edge, so half of its width falls inside the
        /// cell.
        /// </summary>
        private void DrawCurrentGridCellAccent(DataGridView grid, DataGridViewCellPaintingEventArgs e)
        {
            if (!IsCurrentGridCell(grid, e.RowIndex, e.ColumnIndex))
                return;

            Rectangle accentBounds = e.CellBounds;
            accentBounds.Width -= 1;
            accentBounds.Height -= 1;
            using (Pen borderPen = new Pen(GridCurrentCellAccent, 2.0F))
                e.Graphics.DrawRectangle(borderPen, accentBounds);
        }
    }
}
