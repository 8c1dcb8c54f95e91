/*
 * Builds the controls of the main window. The top band (panel12) holds the two tab buttons, the
 * extension buttons in panelAddExts, the settings button and panel6, which spans the band and
 * gives the octopus preview its height. Below it the tab control, anchored on all sides, holds the
 * contacts page (search strip toolStrip4 with the refresh button and progress bar over it, and the
 * contacts grid) and the history page (search strip toolStrip1, the filter buttons in
 * historyFilterPanel and the history grid). The footer (panel4) holds the four contact icons and
 * links and the dark panel5. The tray icon carries the About / Exit menu. Only the handlers that
 * the constructor does not attach itself are wired here.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Copy2Call
{
    public partial class Copy2Call
    {
        /// <summary>
        /// Creates every designer control, sets its parent, name, layout and text, and wires the
        /// events listed at each control. The tab pages keep the order contacts (0), history (1),
        /// the order EnsureOutlookTabsAvailable restores.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.astTrayNotify = new NotifyIcon(this.components);
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.aboutToolStripMenuItem = new ToolStripMenuItem();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.tabPages = new TabControl();
            this.tabOutlook2 = new TabPage();
            this.tabHistory2 = new TabPage();
            this.outlookGridView = new DataGridView();
            this.historyGridView = new DataGridView();
            this.userListContextMenu = new ContextMenuStrip(this.components);
            this.menuItemOLDial = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.menuItemOLNewTicket = new ToolStripMenuItem();
            this.menuItemOLOpenCard = new ToolStripMenuItem();
            this.callHistoryContextMenu = new ContextMenuStrip(this.components);
            this.menuItemRedial = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.menuItemNewTicket = new ToolStripMenuItem();
            this.menuItemOpenCard = new ToolStripMenuItem();
            this.toolStrip4 = new ToolStrip();
            this.toolStripLabel1 = new ToolStripLabel();
            this.tbFilterOutlook2 = new ToolStripTextBox();
            this.toolStrip3 = new ToolStrip();
            this.toolStripLabel3 = new ToolStripLabel();
            this.tbFilterOutlook = new ToolStripTextBox();
            this.toolStripLabel4 = new ToolStripLabel();
            this.toolStripTextBox2 = new ToolStripTextBox();
            this.toolStrip1 = new ToolStrip();
            this.toolStripLabel2 = new ToolStripLabel();
            this.tbHistoryFilter = new ToolStripTextBox();
            this.btnRefreshOutlook = new Button();
            this.progressBar1 = new ProgressBar();
            this.historyFilterPanel = new Panel();
            this.btnH_Answered = new Button();
            this.btnH_Missed = new Button();
            this.btnH_Incoming = new Button();
            this.btnH_Outgoing = new Button();
            this.panel12 = new Panel();
            this.btnOutlookTab = new Button();
            this.btnHistoryTab = new Button();
            this.panelAddExts = new Panel();
            this.rbExt = new RadioButton();
            this.rbExt2 = new RadioButton();
            this.rbExt3 = new RadioButton();
            this.rbExt4 = new RadioButton();
            this.btnSettings = new Button();
            this.grpExt = new GroupBox();
            this.panel6 = new Panel();
            this.panel4 = new Panel();
            this.panel9 = new Panel();
            this.panel8 = new Panel();
            this.panel7 = new Panel();
            this.panel10 = new Panel();
            this.linkLabel2 = new LinkLabel();
            this.linkLabel4 = new LinkLabel();
            this.linkLabel3 = new LinkLabel();
            this.linkLabel1 = new LinkLabel();
            this.panel5 = new Panel();
            this.panel11 = new Panel();
            this.panel1 = new Panel();
            this.panel2 = new Panel();
            this.panel3 = new Panel();
            this.webBrowser1 = new WebBrowser();
            this.directoryEntryBindingSource = new BindingSource(this.components);
            this.imageListCalls = new ImageList(this.components);
            this.timer1 = new Timer(this.components);
            this.timer2 = new Timer(this.components);
            this.backgroundWorker1 = new BackgroundWorker();
            ((ISupportInitialize)(this.outlookGridView)).BeginInit();
            ((ISupportInitialize)(this.historyGridView)).BeginInit();
            ((ISupportInitialize)(this.directoryEntryBindingSource)).BeginInit();
            this.SuspendLayout();

            Color bandBackground = Color.White;
            Color footerBackground = Color.FromArgb(232, 243, 250);
            Color brandDarkBlue = Color.FromArgb(8, 53, 90);
            Font buttonFont = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
            Font smallFont = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // The form's size comes first, so the anchored children below keep their distances
            // to its right and bottom edges.
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(960, 560);
            this.MinimumSize = new Size(640, 400);
            this.Name = "Copy2Call";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Copy2Call";
            this.FormClosing += new FormClosingEventHandler(this.Copy2Call_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.Copy2Call_VisibleChanged);

            // Tray icon with its About / Exit menu.
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Text = "About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.aboutToolStripMenuItem, this.exitToolStripMenuItem });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.astTrayNotify.ContextMenuStrip = this.contextMenuStrip1;
            this.astTrayNotify.Icon = Properties.Resources.Copy2CallTrayInactive;
            this.astTrayNotify.Text = "Copy2Call";
            this.astTrayNotify.Visible = true;

            // Grid context menus; the handlers tell the items apart by Name.
            this.menuItemOLDial.Name = "menuItemOLDial";
            this.menuItemOLDial.Text = "Dial";
            this.menuItemOLDial.Click += new System.EventHandler(this.OpenInCRM_OL_MenuItem_Click);
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.menuItemOLNewTicket.Name = "menuItemOLNewTicket";
            this.menuItemOLNewTicket.Text = "New ticket in CRM";
            this.menuItemOLNewTicket.Click += new System.EventHandler(this.OpenInCRM_OL_MenuItem_Click);
            this.menuItemOLOpenCard.Name = "menuItemOLOpenCard";
            this.menuItemOLOpenCard.Text = "Open card in CRM";
            this.menuItemOLOpenCard.Click += new System.EventHandler(this.OpenInCRM_OL_MenuItem_Click);
            this.userListContextMenu.Items.AddRange(new ToolStripItem[] { this.menuItemOLDial, this.toolStripSeparator2, this.menuItemOLNewTicket, this.menuItemOLOpenCard });
            this.userListContextMenu.Name = "userListContextMenu";
            this.userListContextMenu.Opening += new CancelEventHandler(this.UserListContextMenu_Opening);

            this.menuItemRedial.Name = "menuItemRedial";
            this.menuItemRedial.Text = "Redial";
            this.menuItemRedial.Click += new System.EventHandler(this.HistoryMenuItem_Click);
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.menuItemNewTicket.Name = "menuItemNewTicket";
            this.menuItemNewTicket.Text = "New ticket in CRM";
            this.menuItemNewTicket.Click += new System.EventHandler(this.HistoryMenuItem_Click);
            this.menuItemOpenCard.Name = "menuItemOpenCard";
            this.menuItemOpenCard.Text = "Open card in CRM";
            this.menuItemOpenCard.Click += new System.EventHandler(this.HistoryMenuItem_Click);
            this.callHistoryContextMenu.Items.AddRange(new ToolStripItem[] { this.menuItemRedial, this.toolStripSeparator1, this.menuItemNewTicket, this.menuItemOpenCard });
            this.callHistoryContextMenu.Name = "callHistoryContextMenu";
            this.callHistoryContextMenu.Opening += new CancelEventHandler(this.CallHistoryContextMenu_Opening);

            // Top band.
            this.panel12.BackColor = bandBackground;
            this.panel12.Dock = DockStyle.Top;
            this.panel12.Name = "panel12";
            this.panel12.Size = new Size(960, 64);

            this.btnOutlookTab.FlatStyle = FlatStyle.Flat;
            this.btnOutlookTab.FlatAppearance.BorderSize = 0;
            this.btnOutlookTab.Font = buttonFont;
            this.btnOutlookTab.Location = new Point(8, 4);
            this.btnOutlookTab.Name = "btnOutlookTab";
            this.btnOutlookTab.Size = new Size(104, 44);
            this.btnOutlookTab.TabIndex = 0;
            this.btnOutlookTab.Text = "Contacts";
            this.btnOutlookTab.Click += new System.EventHandler(this.BtnOutlookTab_Click);

            this.btnHistoryTab.FlatStyle = FlatStyle.Flat;
            this.btnHistoryTab.FlatAppearance.BorderSize = 0;
            this.btnHistoryTab.Font = buttonFont;
            this.btnHistoryTab.Location = new Point(116, 4);
            this.btnHistoryTab.Name = "btnHistoryTab";
            this.btnHistoryTab.Size = new Size(104, 44);
            this.btnHistoryTab.TabIndex = 1;
            this.btnHistoryTab.Text = "History";
            this.btnHistoryTab.Click += new System.EventHandler(this.BtnHistoryTab_Click);

            // Extension choices: up to four push-like radio buttons, 48 x 32 with 6 px gaps.
            this.panelAddExts.Location = new Point(228, 4);
            this.panelAddExts.Name = "panelAddExts";
            this.panelAddExts.Size = new Size(210, 44);
            this.panelAddExts.TabIndex = 2;
            RadioButton[] extensionButtons = new RadioButton[] { this.rbExt, this.rbExt2, this.rbExt3, this.rbExt4 };
            string[] extensionNames = new string[] { "rbExt", "rbExt2", "rbExt3", "rbExt4" };
            for (int i = 0; i < extensionButtons.Length; i++)
            {
                RadioButton extensionButton = extensionButtons[i];
                extensionButton.Appearance = Appearance.Button;
                extensionButton.FlatStyle = FlatStyle.Flat;
                extensionButton.Font = smallFont;
                extensionButton.Location = new Point(i * 54, 6);
                extensionButton.Name = extensionNames[i];
                extensionButton.Size = new Size(48, 32);
                extensionButton.TabIndex = i;
                extensionButton.TextAlign = ContentAlignment.MiddleCenter;
                extensionButton.Visible = false;
                extensionButton.CheckedChanged += new System.EventHandler(this.rbExt_CheckedChanged);
                this.panelAddExts.Controls.Add(extensionButton);
            }

            this.btnSettings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnSettings.FlatStyle = FlatStyle.Flat;
            this.btnSettings.FlatAppearance.BorderColor = brandDarkBlue;
            this.btnSettings.Font = buttonFont;
            this.btnSettings.ForeColor = brandDarkBlue;
            this.btnSettings.Location = new Point(860, 4);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new Size(92, 44);
            this.btnSettings.TabIndex = 3;
            this.btnSettings.Text = "Settings";
            this.btnSettings.Click += new System.EventHandler(this.BtnSettings_Click);

            this.grpExt.Name = "grpExt";
            this.grpExt.Text = "Extension";
            this.grpExt.Visible = false;

            this.panel6.Dock = DockStyle.Fill;
            this.panel6.Name = "panel6";

            this.panel12.Controls.Add(this.btnOutlookTab);
            this.panel12.Controls.Add(this.btnHistoryTab);
            this.panel12.Controls.Add(this.panelAddExts);
            this.panel12.Controls.Add(this.btnSettings);
            this.panel12.Controls.Add(this.grpExt);
            this.panel12.Controls.Add(this.panel6);

            // Footer: icon panel and link per contact route, and the dark panel on the right.
            this.panel4.BackColor = footerBackground;
            this.panel4.Dock = DockStyle.Bottom;
            this.panel4.Name = "panel4";
            this.panel4.Size = new Size(960, 40);

            Panel[] footerPanels = new Panel[] { this.panel9, this.panel8, this.panel7, this.panel10 };
            string[] footerPanelNames = new string[] { "panel9", "panel8", "panel7", "panel10" };
            LinkLabel[] footerLinks = new LinkLabel[] { this.linkLabel2, this.linkLabel4, this.linkLabel3, this.linkLabel1 };
            string[] footerLinkNames = new string[] { "linkLabel2", "linkLabel4", "linkLabel3", "linkLabel1" };
            string[] footerLinkTexts = new string[] { "070-0000000", "office@vendor.example", "www.vendor.example", "www.provider.example" };
            for (int i = 0; i < footerPanels.Length; i++)
            {
                footerPanels[i].BackgroundImageLayout = ImageLayout.Zoom;
                footerPanels[i].Location = new Point(20 + i * 200, 8);
                footerPanels[i].Name = footerPanelNames[i];
                footerPanels[i].Size = new Size(24, 24);
                footerLinks[i].ActiveLinkColor = brandDarkBlue;
                footerLinks[i].AutoSize = true;
                footerLinks[i].Font = smallFont;
                footerLinks[i].LinkBehavior = LinkBehavior.HoverUnderline;
                footerLinks[i].LinkColor = brandDarkBlue;
                footerLinks[i].Location = new Point(56 + i * 200, 12);
                footerLinks[i].Name = footerLinkNames[i];
                footerLinks[i].TabIndex = 10 + i;
                footerLinks[i].TabStop = true;
                footerLinks[i].Text = footerLinkTexts[i];
                footerLinks[i].VisitedLinkColor = brandDarkBlue;
                this.panel4.Controls.Add(footerPanels[i]);
                this.panel4.Controls.Add(footerLinks[i]);
            }
            this.linkLabel2.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LinkLabel2_LinkClicked);
            this.linkLabel4.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LinkLabel4_LinkClicked);
            this.linkLabel3.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LinkLabel3_LinkClicked);
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);

            this.panel5.BackColor = brandDarkBlue;
            this.panel5.Dock = DockStyle.Right;
            this.panel5.Name = "panel5";
            this.panel5.Size = new Size(120, 40);
            this.panel11.BackgroundImageLayout = ImageLayout.Zoom;
            this.panel11.Location = new Point(10, 6);
            this.panel11.Name = "panel11";
            this.panel11.Size = new Size(100, 28);
            this.panel5.Controls.Add(this.panel11);
            this.panel4.Controls.Add(this.panel5);

            // Tab control below the band and above the footer; the headers are owner-drawn.
            this.tabPages.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tabPages.DrawMode = TabDrawMode.OwnerDrawFixed;
            this.tabPages.Location = new Point(0, 64);
            this.tabPages.Name = "tabPages";
            this.tabPages.SelectedIndex = 0;
            this.tabPages.Size = new Size(960, 456);
            this.tabPages.TabIndex = 1;
            this.tabPages.DrawItem += new DrawItemEventHandler(this.TabPages_DrawItem);

            // Contacts page: the search strip on top, the refresh button and progress bar placed
            // over it by InitializeSearchFilterStripVisuals, and the grid filling the rest.
            this.tabOutlook2.Name = "tabOutlook2";
            this.tabOutlook2.Padding = new Padding(0);
            this.tabOutlook2.Text = "Contacts";
            this.tabOutlook2.UseVisualStyleBackColor = false;

            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Text = "Search:";
            this.tbFilterOutlook2.Name = "tbFilterOutlook2";
            this.tbFilterOutlook2.Size = new Size(200, 25);
            this.toolStrip4.AutoSize = false;
            this.toolStrip4.Dock = DockStyle.Top;
            this.toolStrip4.GripStyle = ToolStripGripStyle.Hidden;
            // Flow keeps the fixed size of the search field that replaces these items (Mono's
            // horizontal stack would shrink it to its preferred size).
            this.toolStrip4.LayoutStyle = ToolStripLayoutStyle.Flow;
            this.toolStrip4.Items.AddRange(new ToolStripItem[] { this.toolStripLabel1, this.tbFilterOutlook2 });
            this.toolStrip4.Name = "toolStrip4";
            this.toolStrip4.RenderMode = ToolStripRenderMode.System;
            this.toolStrip4.Size = new Size(952, 36);

            this.toolStripLabel3.Name = "toolStripLabel3";
            this.toolStripLabel3.Text = "Filter:";
            this.tbFilterOutlook.Name = "tbFilterOutlook";
            this.toolStripLabel4.Name = "toolStripLabel4";
            this.toolStripLabel4.Text = "Filter:";
            this.toolStripTextBox2.Name = "toolStripTextBox2";
            this.toolStrip3.GripStyle = ToolStripGripStyle.Hidden;
            this.toolStrip3.Items.AddRange(new ToolStripItem[] { this.toolStripLabel3, this.tbFilterOutlook, this.toolStripLabel4, this.toolStripTextBox2 });
            this.toolStrip3.Name = "toolStrip3";
            this.toolStrip3.Visible = false;

            this.btnRefreshOutlook.Location = new Point(226, 3);
            this.btnRefreshOutlook.Name = "btnRefreshOutlook";
            this.btnRefreshOutlook.Size = new Size(30, 30);
            this.btnRefreshOutlook.TabIndex = 1;
            this.btnRefreshOutlook.Text = "Refresh";
            this.btnRefreshOutlook.Click += new System.EventHandler(this.BtnRefreshOutlook_Click);

            this.progressBar1.Location = new Point(276, 9);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(220, 18);
            this.progressBar1.Visible = false;

            this.outlookGridView.AllowUserToAddRows = false;
            this.outlookGridView.AllowUserToDeleteRows = false;
            this.outlookGridView.AutoGenerateColumns = true;
            this.outlookGridView.ContextMenuStrip = this.userListContextMenu;
            this.outlookGridView.Dock = DockStyle.Fill;
            this.outlookGridView.Name = "outlookGridView";
            this.outlookGridView.ReadOnly = true;
            this.outlookGridView.TabIndex = 0;
            this.outlookGridView.CellDoubleClick += new DataGridViewCellEventHandler(this.OutlookGridView_CellDoubleClick);
            this.outlookGridView.RowPrePaint += new DataGridViewRowPrePaintEventHandler(this.OutlookGridView_RowPrePaint);

            this.tabOutlook2.Controls.Add(this.outlookGridView);
            this.tabOutlook2.Controls.Add(this.btnRefreshOutlook);
            this.tabOutlook2.Controls.Add(this.progressBar1);
            this.tabOutlook2.Controls.Add(this.toolStrip4);
            this.tabOutlook2.Controls.Add(this.toolStrip3);

            // History page: the search strip on top, the fixed-width filter buttons over its
            // right part, and the grid filling the rest.
            this.tabHistory2.Name = "tabHistory2";
            this.tabHistory2.Padding = new Padding(0);
            this.tabHistory2.Text = "History";
            this.tabHistory2.UseVisualStyleBackColor = false;

            this.toolStripLabel2.Name = "toolStripLabel2";
            this.toolStripLabel2.Text = "Search:";
            this.tbHistoryFilter.Name = "tbHistoryFilter";
            this.tbHistoryFilter.Size = new Size(200, 25);
            this.toolStrip1.AutoSize = false;
            this.toolStrip1.Dock = DockStyle.Top;
            this.toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            this.toolStrip1.LayoutStyle = ToolStripLayoutStyle.Flow;
            this.toolStrip1.Items.AddRange(new ToolStripItem[] { this.toolStripLabel2, this.tbHistoryFilter });
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.RenderMode = ToolStripRenderMode.System;
            this.toolStrip1.Size = new Size(952, 36);

            this.historyFilterPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.historyFilterPanel.Location = new Point(220, 0);
            this.historyFilterPanel.Name = "historyFilterPanel";
            this.historyFilterPanel.Size = new Size(356, 36);
            Button[] filterButtons = new Button[] { this.btnH_Answered, this.btnH_Missed, this.btnH_Incoming, this.btnH_Outgoing };
            string[] filterNames = new string[] { "btnH_Answered", "btnH_Missed", "btnH_Incoming", "btnH_Outgoing" };
            string[] filterTexts = new string[] { "Answered", "Missed", "Incoming", "Outgoing" };
            for (int i = 0; i < filterButtons.Length; i++)
            {
                filterButtons[i].FlatStyle = FlatStyle.Flat;
                filterButtons[i].FlatAppearance.BorderColor = Color.FromArgb(190, 215, 232);
                filterButtons[i].Font = smallFont;
                filterButtons[i].Location = new Point(4 + i * 88, 4);
                filterButtons[i].Name = filterNames[i];
                filterButtons[i].Size = new Size(84, 28);
                filterButtons[i].TabIndex = i;
                filterButtons[i].Text = filterTexts[i];
                this.historyFilterPanel.Controls.Add(filterButtons[i]);
            }

            this.historyGridView.AllowUserToAddRows = false;
            this.historyGridView.AllowUserToDeleteRows = false;
            this.historyGridView.AutoGenerateColumns = true;
            this.historyGridView.ContextMenuStrip = this.callHistoryContextMenu;
            this.historyGridView.Dock = DockStyle.Fill;
            this.historyGridView.Name = "historyGridView";
            this.historyGridView.ReadOnly = true;
            this.historyGridView.TabIndex = 1;
            this.historyGridView.CellDoubleClick += new DataGridViewCellEventHandler(this.HistoryGridView_CellDoubleClick);
            this.historyGridView.RowPrePaint += new DataGridViewRowPrePaintEventHandler(this.HistoryGridView_RowPrePaint);

            this.tabHistory2.Controls.Add(this.historyFilterPanel);
            this.tabHistory2.Controls.Add(this.historyGridView);
            this.tabHistory2.Controls.Add(this.toolStrip1);

            this.tabPages.Controls.Add(this.tabOutlook2);
            this.tabPages.Controls.Add(this.tabHistory2);

            // Unused panels and browser of earlier layouts stay hidden.
            this.panel1.Name = "panel1";
            this.panel1.Visible = false;
            this.panel2.Name = "panel2";
            this.panel2.Visible = false;
            this.panel3.Name = "panel3";
            this.panel3.Visible = false;
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Visible = false;
            this.panel2.Controls.Add(this.webBrowser1);

            this.imageListCalls.ColorDepth = ColorDepth.Depth32Bit;
            this.imageListCalls.ImageSize = new Size(16, 16);

            // timer1 watches the exchange connection; timer2 is the contacts auto-refresh, whose
            // interval and state SetupOutlookView sets from the settings.
            this.timer1.Enabled = true;
            this.timer1.Interval = 10000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            this.timer2.Interval = 60000;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);

            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.BackgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWorker1_RunWorkerCompleted);

            this.Controls.Add(this.tabPages);
            this.Controls.Add(this.panel12);
            this.Controls.Add(this.panel4);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel3);

            ((ISupportInitialize)(this.outlookGridView)).EndInit();
            ((ISupportInitialize)(this.historyGridView)).EndInit();
            ((ISupportInitialize)(this.directoryEntryBindingSource)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
