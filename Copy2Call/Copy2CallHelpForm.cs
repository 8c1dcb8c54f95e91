/*
 * Builds a read-only help window whose rich text is assembled line by line when the form loads,
 * with every line coloured and styled through a few role helpers that all funnel into AddColored.
 * The search box's Enter key and the FIND button both call FindNext, which keeps the last match
 * position in lastFindIndex between calls so repeated searches step forward and wrap to the start
 * once before reporting no match. ProcessCmdKey handles Escape and Ctrl+F at form level, so these
 * work whichever control has focus. Layout uses fixed pixel positions with anchors, and a Resize
 * handler keeps the close button pinned to the bottom-right corner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Copy2Call
{
    /// <summary>
    /// Every control except the label is a readonly field created at construction. The constructor
    /// only configures and wires these controls, and the help text itself is filled in later by the
    /// Load handler.
    /// </summary>
    public sealed class Copy2CallHelpForm : Form
    {
        /// <summary>
        /// Form background colour. HelpDarkBlue is used for headings, separators and normal lines,
        /// and is also restored as the insertion colour after every coloured append. HelpRed marks
        /// code and important lines.
        /// </summary>
        private static readonly Color HelpBackground = Color.FromArgb(232, 243, 250);
        private static readonly Color HelpDarkBlue = Color.FromArgb(8, 53, 90);
        private static readonly Color HelpRed = Color.FromArgb(220, 45, 0);

        private readonly TextBox txtFind = new TextBox();
        private readonly Button btnFind = new Button();
        private readonly Button btnClose = new Button();
        private readonly RichTextBox txtHelp = new RichTextBox();
        /// <summary>
        /// Position of the current match in txtHelp, or -1 when there is none. FindNext searches
        /// from lastFindIndex + 1, so -1 makes the next search start at 0. The value is not reset
        /// when the search text changes, so a new term is searched from just after the previous
        /// term's match.
        /// </summary>
        private int lastFindIndex = -1;

        public Copy2CallHelpForm()
        {
            Text = "Copy2Call Help";
            ClientSize = new Size(790, 570);
            MinimumSize = new Size(720, 500);
            BackColor = HelpBackground;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            // With KeyPreview set, the form's own key events fire before those of the focused
            // control. Escape and Ctrl+F are handled separately in ProcessCmdKey.
            KeyPreview = true;

            // A local rather than a field, because nothing refers to the label after it is added
            // to Controls.
            Label lbl = new Label
            {
                AutoSize = true,
                Location = new Point(8, 18),
                Text = "Find code:"
            };

            txtFind.Location = new Point(74, 14);
            txtFind.Size = new Size(140, 24);
            txtFind.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Enter in the search box runs the same search as the FIND button. See
            // TxtFind_KeyDown.
            txtFind.KeyDown += TxtFind_KeyDown;

            btnFind.Location = new Point(226, 10);
            btnFind.Size = new Size(72, 30);
            btnFind.Text = "FIND";
            btnFind.Click += BtnFind_Click;

            // The help box fills the area below the search row. Its four-way anchor makes it grow
            // and shrink with the window.
            txtHelp.Location = new Point(6, 48);
            txtHelp.Size = new Size(776, 486);
            txtHelp.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtHelp.BackColor = Color.White;
            txtHelp.BorderStyle = BorderStyle.FixedSingle;
            // A monospaced font keeps command lines and separators aligned. AddColored derives its
            // bold and regular variants from this font, so changing it changes every styled line.
            txtHelp.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
            // ReadOnly stops editing but still allows selection, which FindNext relies on to
            // highlight a match.
            txtHelp.ReadOnly = true;
            // With wrapping off and both scrollbars on, long command lines stay on one line and
            // are reached by scrolling sideways.
            txtHelp.WordWrap = false;
            txtHelp.ScrollBars = RichTextBoxScrollBars.Both;
            // Keeps the highlighted match visible even after focus moves away, for example when
            // Ctrl+F sends focus back to the search box.
            txtHelp.HideSelection = false;

            btnClose.Size = new Size(88, 30);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // The button is placed from the client size. With the initial 790×570 client area this
            // gives x = 790 − 88 − 14 = 688 and y = 570 − 30 − 10 = 530.
            btnClose.Location = new Point(ClientSize.Width - btnClose.Width - 14, ClientSize.Height - btnClose.Height - 10);
            btnClose.Text = "CLOSE";
            btnClose.Click += (sender, e) => Close();

            Controls.Add(lbl);
            Controls.Add(txtFind);
            Controls.Add(btnFind);
            Controls.Add(txtHelp);
            Controls.Add(btnClose);

            // Applies the same formula as the constructor on every resize, so the button keeps its
            // 14 px right margin and 10 px bottom margin.
            Resize += (sender, e) =>
            {
                btnClose.Location = new Point(ClientSize.Width - btnClose.Width - 14, ClientSize.Height - btnClose.Height - 10);
            };

            // The text is built at Load, once the controls exist. AddColored always leaves the
            // caret at the end of the text, so Select(0, 0) moves the caret back to the top and
            // clears the selection. The window therefore opens scrolled to the beginning.
            Load += (sender, e) =>
            {
                BuildHelpText();
                txtHelp.Select(0, 0);
            };
        }

        /// <summary>
        /// Runs before the focused control receives the key, so both shortcuts work from the search
        /// box, the help box or a button. Returning true consumes the key so no control sees it.
        /// keyData is compared exactly, so a combination with an extra modifier, such as
        /// Ctrl+Shift+F, falls through to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }

            if (keyData == (Keys.Control | Keys.F))
            {
                txtFind.Focus();
                // Selecting the existing search text lets the user type a new term straight over
                // it.
                txtFind.SelectAll();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Only Enter is handled here; every other key reaches the text box unchanged. Handled and
        /// SuppressKeyPress stop the Enter key press from being passed on to the text box after the
        /// search has run.
        /// </summary>
        private void TxtFind_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                FindNext();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void BtnFind_Click(object sender, EventArgs e)
        {
            FindNext();
        }

        /// <summary>
        /// Finds the next occurrence of the search text after the previous match, wrapping to the
        /// start once, and selects it. With an empty or whitespace-only term it only refocuses the
        /// search box and leaves lastFindIndex untouched. RichTextBoxFinds.None means no options
        /// are set, so the match is case-insensitive and need not be a whole word.
        /// </summary>
        private void FindNext()
        {
            string text = txtFind.Text;

            if (string.IsNullOrWhiteSpace(text))
            {
                txtFind.Focus();
                return;
            }

            // Starts one character past the last match. For example, if the previous match began
            // at 120, this search starts at 121; with no previous match (−1) it starts at 0.
            int start = Math.Max(0, lastFindIndex + 1);
            int idx = txtHelp.Find(text, start, RichTextBoxFinds.None);

            // Wraps around by searching again from the top. The retry only happens when start > 0,
            // because a search from 0 has already covered the whole text. If the term occurs only
            // once, say at 50, the search from 51 fails and the retry from 0 finds 50 again, so
            // the same match is reselected rather than reported as missing.
            if (idx < 0 && start > 0)
            {
                idx = txtHelp.Find(text, 0, RichTextBoxFinds.None);
            }

            // Not found anywhere in the text. The position is reset to −1 so the next attempt
            // starts from the top, and focus returns to the search box with its text selected for
            // retyping.
            if (idx < 0)
            {
                MessageBox.Show(this, "Text was not found.", "Copy2Call Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
                lastFindIndex = -1;
                txtFind.Focus();
                txtFind.SelectAll();
                return;
            }

            // Records the match so the next call continues after it. Focus moves to the help box,
            // the match is selected for the length of the search text, and ScrollToCaret brings it
            // into view.
            lastFindIndex = idx;
            txtHelp.Focus();
            txtHelp.Select(idx, text.Length);
            txtHelp.ScrollToCaret();
        }

        /// <summary>
        /// Fills txtHelp with the whole reference text in order. Each Add call appends exactly one
        /// line, except AddBlank, which appends an empty line. The order of calls is the order the
        /// user sees. Clear runs first, so calling this method again replaces the content instead
        /// of duplicating it.
        /// </summary>
        private void BuildHelpText()
        {
            txtHelp.Clear();

            // A separator, heading, separator group marks a major section. The same pattern is
            // repeated for the command-line and setup sections below.
            AddSeparator();
            AddHeading("COPY2CALL EXTERNAL DIAL / CRM INTEGRATION");
            AddSeparator();
            // A line of keywords near the top, so common search terms find a match at the start of
            // the text.
            AddNormal("Keywords: CRM, PHONE ICON, COPY2CALL, URI, REGISTRY, /DIAL, STARTUP, SETTINGS");
            AddBlank();

            AddHeading("Purpose:");
            AddNormal("Copy2Call can receive a phone number from another local program and dial it through the running Copy2Call instance.");
            AddNormal("The recommended integration for CRM phone icons is a Windows URI link such as:");
            AddCode("copy2call:0721234567");
            AddBlank();

            AddImportant("Important:");
            AddNormal("Do not call the Asterisk server directly from CRM. Let CRM open Copy2Call, and let Copy2Call decide how to dial.");
            AddNormal("Do not write machine-wide registry keys unless there is an explicit deployment reason. Copy2Call uses per-user HKCU registration.");
            AddBlank();

            // This and the following lines are static text only; no behaviour of the form depends
            // on them.
            AddHeading("CRM task for another Codex:");
            AddNormal("Add a clickable phone icon/link in the CRM next to every phone number. When clicked, it must open this exact URI format:");
            AddCode("copy2call:<phone-number>");
            AddNormal("Examples:");
            AddCode("copy2call:0721234567");
            AddCode("copy2call:+972721234567");
            AddCode("copy2call:03-1234567");
            AddNormal("The CRM should URL-encode the phone value if it contains spaces or special characters. The CRM must not depend on Copy2Call source files; it only opens the URI.");
            AddBlank();

            AddHeading("Command-line alternatives:");
            AddNormal("The Copy2Call executable also accepts command-line dialing:");
            // Backslashes are doubled and inner quotes escaped as C# literal syntax. The help box
            // shows single backslashes and plain quotes.
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /dial \"0721234567\"");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /dial \"copy2call:0721234567\"");
            AddNormal("The URI protocol is preferred for browser/CRM links.");
            AddBlank();

            // The switch list describes the executable's argument handling; nothing in this form
            // parses or runs these commands.
            AddSeparator();
            AddHeading("COPY2CALL COMMAND-LINE SWITCHES");
            AddSeparator();
            AddNormal("These are the command-line switches currently supported by copy2call.exe.");
            AddNormal("A plain copy2call.exe launch starts hidden in the tray. Click the tray icon to toggle the main window: visible windows hide to tray, hidden windows restore.");
            AddImportant("Do not use maintenance switches from CRM phone icons. CRM should use copy2call:<phone-number> or /dial only.");
            AddBlank();

            AddHeading("Help:");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /?");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /help");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -help");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /h");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -h");
            AddNormal("Shows the built-in usage dialog and exits.");
            AddBlank();

            AddHeading("Dial from external software:");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /dial \"0721234567\"");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -dial \"0721234567\"");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /dial:0721234567");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -dial:0721234567");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" \"copy2call:0721234567\"");
            AddNormal("If Copy2Call is already running, the new process sends the number to the existing instance and exits.");
            AddNormal("If Copy2Call is not running, it starts hidden in the tray and queues the dial request until Asterisk is connected.");
            AddNormal("The number is URL-decoded and normalized. copy2call:, /dial/, \\dial\\, query strings, and fragments are stripped when present.");
            AddImportant("Use only trusted/test numbers during verification. These switches can place a real call.");
            AddBlank();

            AddHeading("Windows URI protocol:");
            AddCode("copy2call:0721234567");
            AddCode("copy2call:+972721234567");
            AddNormal("This is the preferred CRM/browser integration format. Windows opens the HKCU registered command:");
            // %1 and %APPDATA% are shown as literal text; nothing in this form expands them.
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /dial \"%1\"");
            AddNormal("The app self-registers the current-user protocol key at startup, and installers also repair it.");
            AddBlank();

            AddHeading("Delayed Outlook startup:");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /delay 10");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -delay 10");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /d 10");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -d 10");
            AddNormal("Starts Copy2Call hidden in the tray and delays Outlook connection by the specified number of seconds.");
            AddNormal("This is useful when Copy2Call starts during Windows logon and Outlook/profile services need a short warm-up.");
            AddNormal("If the delay value is missing, the application uses its internal default delay. If the value is invalid, it shows an error.");
            AddBlank();

            AddHeading("Clean shutdown:");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /shutdown");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -shutdown");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /exit");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -exit");
            AddNormal("Sends a shutdown request to the already running Copy2Call instance through the local named pipe.");
            AddNormal("The running instance saves history and performs normal cleanup before closing.");
            AddNormal("If no instance is running, the command exits without opening the UI.");
            AddBlank();

            AddHeading("Configuration migration / installer bootstrap:");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /config-migrate");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -config-migrate");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /migrate-config");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -migrate-config");
            AddNormal("Runs silently and exits. It does not open the UI, dial, connect to Asterisk, or open Outlook.");
            AddNormal("Ensures %APPDATA%\\COPY2CALL\\Copy2Call.settings.json exists and is valid in JSON-only mode.");
            AddNormal("If no per-user DPAPI AMI password exists, it seeds the approved standard AMI password for the current Windows user.");
            AddNormal("If a DPAPI AMI password already exists, it is preserved and not overwritten.");
            AddNormal("Installers call this mode after file copy/update. setup-auto may also call it on same-version skip if JSON or DPAPI is missing.");
            AddImportant("This mode must not write the plain AMI password to JSON, logs, environment variables, or Registry.");
            AddBlank();

            AddHeading("Read-only configuration diagnostic:");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /config-dry-run");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -config-dry-run");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" /dry-run-config");
            AddCode("\"%APPDATA%\\COPY2CALL\\copy2call.exe\" -dry-run-config");
            AddNormal("Creates a read-only unified configuration migration diagnostic report and exits.");
            AddNormal("It is for troubleshooting and audit work. It should not change runtime behavior or user settings.");
            AddBlank();

            AddHeading("Common deployment examples:");
            AddCode("copy2call.exe /config-migrate");
            AddNormal("Prepare JSON and per-user DPAPI password during setup/update.");
            AddCode("copy2call.exe /shutdown");
            AddNormal("Ask the running app to close before replacing copy2call.exe.");
            AddCode("copy2call.exe /dial \"0721234567\"");
            AddNormal("Place a call from trusted local automation.");
            AddBlank();

            // The installer section, covering both setup executables, their switches and log
            // locations.
            AddSeparator();
            AddHeading("COPY2CALL SETUP COMMAND-LINE SWITCHES");
            AddSeparator();
            AddNormal("There are two installer files:");
            AddCode("Copy2CallSetup-v<version>.exe");
            AddNormal("Normal interactive setup based on Inno Setup.");
            AddCode("Copy2Call-setup-auto-v<version>.exe");
            AddNormal("Standalone single-file silent updater for logon scripts.");
            AddBlank();

            AddHeading("Normal setup - interactive:");
            AddCode("Copy2CallSetup-v3.6.11.exe");
            AddNormal("Shows the normal setup wizard, installs into %APPDATA%\\COPY2CALL, runs copy2call.exe /config-migrate, then launches Copy2Call hidden in the tray.");
            AddNormal("The per-user Startup shortcut is created only when A_C2C_IP and A_C2C_EXT exist for the current user/machine.");
            AddNormal("It creates/updates the current-user Windows Apps / Add/Remove Programs entry.");
            AddNormal("Uninstall files are stored under %APPDATA%\\COPY2CALL\\UNINSTALL.");
            AddBlank();

            AddHeading("Normal setup - silent install/update:");
            // Inner quotes around the log path are escaped so the displayed command keeps them.
            AddCode("Copy2CallSetup-v3.6.11.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"C:\\Temp\\Copy2CallSetup.log\"");
            AddNormal("/SILENT: runs setup with minimal UI.");
            AddNormal("/VERYSILENT: runs setup without wizard UI.");
            AddNormal("/SUPPRESSMSGBOXES: suppresses most installer message boxes during silent/very silent runs.");
            AddNormal("/NORESTART: prevents automatic Windows restart if the installer thinks one is needed.");
            AddNormal("/LOG=\"path\": writes an Inno Setup installation log to the specified path.");
            AddNormal("In silent mode, setup still runs copy2call.exe /config-migrate but does not launch the regular Copy2Call UI afterward.");
            AddImportant("Do not use normal setup as a logon-script updater when setup-auto is available. Use setup-auto for silent recurring deployment.");
            AddBlank();

            AddHeading("Normal setup - startup task:");
            AddCode("Copy2CallSetup-v3.6.11.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /TASKS=\"startup\"");
            AddCode("Copy2CallSetup-v3.6.11.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /MERGETASKS=\"!startup\"");
            AddNormal("/TASKS=\"startup\": asks setup to select the Startup shortcut task.");
            AddNormal("/MERGETASKS=\"!startup\": asks setup to deselect the Startup shortcut task.");
            AddNormal("The project startup gate still applies: the shortcut is created only if A_C2C_IP and A_C2C_EXT are present.");
            AddNormal("Startup shortcut target: %APPDATA%\\COPY2CALL\\copy2call.exe. Startup opens only the tray icon until the user restores it; the tray icon then toggles restore/hide.");
            AddBlank();

            AddHeading("Normal setup - useful log locations:");
            AddCode("D:\\CODEX\\COPY2CALL\\SETUP\\LOGS\\Copy2CallSetup-v3.6.11-install.log");
            AddCode("%APPDATA%\\COPY2CALL\\LOGS\\Copy2CallConfigMigration_YYYYMMDD_HHMMSS.txt");
            AddNormal("The /LOG file is the installer log. The ConfigMigration log is written by copy2call.exe /config-migrate.");
            AddBlank();

            AddHeading("setup-auto - direct run:");
            AddCode("Copy2Call-setup-auto-v3.6.11.exe");
            AddNormal("Runs silently and is suitable for logon scripts. No /SILENT or /VERYSILENT switch is required.");
            AddNormal("It is standalone: it contains the verified payload and does not need the normal setup EXE next to it.");
            AddNormal("It installs/updates %APPDATA%\\COPY2CALL for the current Windows user.");
            AddNormal("It repairs the HKCU copy2call: protocol and the per-user Startup shortcut.");
            AddNormal("It creates/repairs the same current-user Windows Apps / Add/Remove Programs entry without duplicates.");
            AddNormal("After install/update it runs copy2call.exe /config-migrate and launches Copy2Call hidden in the tray when the runtime was updated.");
            AddNormal("If the same/newer version is skipped, it still runs /config-migrate when JSON or the per-user DPAPI AMI password is missing.");
            AddNormal("It preserves Copy2Call.settings.json, secrets, DATA, LOGS, BACKUP, and history. Legacy config files are not active settings sources.");
            AddImportant("setup-auto does not create, edit, or restore A_C2C_* environment variables.");
            AddBlank();

            AddHeading("setup-auto - help:");
            AddCode("Copy2Call-setup-auto-v3.6.11.exe /?");
            AddCode("Copy2Call-setup-auto-v3.6.11.exe /HELP");
            AddCode("Copy2Call-setup-auto-v3.6.11.exe /COPY2CALLHELP");
            AddNormal("Shows the setup-auto help window and exits.");
            AddBlank();

            AddHeading("setup-auto - log:");
            AddCode("%APPDATA%\\COPY2CALL\\LOGS\\Copy2CallAutoUpdate.log");
            AddNormal("The setup-auto log path is fixed. There is no custom /LOG switch for setup-auto.");
            AddNormal("The log records version decisions, payload hash checks, protocol/startup repair, /config-migrate result, and errors.");
            AddImportant("Installer logs must not contain the plain AMI password.");
            AddBlank();

            AddHeading("Recommended deployment commands:");
            AddCode("Copy2Call-setup-auto-v3.6.11.exe");
            AddNormal("Recommended for recurring logon-script deployment.");
            AddCode("Copy2CallSetup-v3.6.11.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"C:\\Temp\\Copy2CallSetup.log\"");
            AddNormal("Recommended when you need to run normal setup silently one time and keep an Inno setup log.");
            AddBlank();

            // Registry layout shown as reference only. This form neither reads nor writes the
            // registry.
            AddHeading("Registry keys for copy2call: protocol:");
            AddNormal("Copy2Call self-registers these keys at startup for the current user:");
            AddCode("HKCU\\Software\\Classes\\copy2call");
            AddCode("  (Default)     REG_SZ  URL:Copy2Call Protocol");
            // The text after REG_SZ ends in spaces so the displayed value column reads as empty.
            AddCode("  URL Protocol  REG_SZ  ");
            AddCode("HKCU\\Software\\Classes\\copy2call\\shell\\open\\command");
            AddCode("  (Default)     REG_SZ  \"C:\\Users\\<user>\\AppData\\Roaming\\COPY2CALL\\copy2call.exe\" /dial \"%1\"");
            AddNormal("The command should contain the expanded full path for the current Windows user.");
            AddBlank();

            AddHeading("PowerShell registration example:");
            // PowerShell lines are displayed, not run. Their single quotes and doubled backslashes
            // are ordinary characters inside the C# strings.
            AddCode("$exe = Join-Path $env:APPDATA 'COPY2CALL\\copy2call.exe'");
            AddCode("$protocol = New-Item -Path 'HKCU:\\Software\\Classes\\copy2call' -Force");
            AddCode("$protocol.SetValue('', 'URL:Copy2Call Protocol', 'String')");
            AddCode("$protocol.SetValue('URL Protocol', '', 'String')");
            AddCode("$command = New-Item -Path 'HKCU:\\Software\\Classes\\copy2call\\shell\\open\\command' -Force");
            AddCode("$command.SetValue('', ('\"' + $exe + '\" /dial \"%1\"'), 'String')");
            AddBlank();

            AddHeading("Verification commands:");
            AddNormal("These checks do not change configuration:");
            AddCode("reg query HKCU\\Software\\Classes\\copy2call");
            AddCode("reg query HKCU\\Software\\Classes\\copy2call\\shell\\open\\command /ve");
            AddNormal("Manual dial test. Use a safe internal/test number to avoid accidental calls:");
            AddCode("Start-Process 'copy2call:0721234567'");
            AddBlank();

            // The settings section describes the application's settings window. This form reads no
            // settings.
            AddHeading("Settings notes:");
            AddNormal("Settings -> Base contains CRM options:");
            AddNormal("CRM URL Change unchecked: the effective CRM URL comes from A_C2C_ADDR when it exists; otherwise local JSON is used.");
            AddNormal("CRM URL Change checked: the effective CRM URL comes from local JSON.");
            AddNormal("There is no separate Use this CRM URL switch. A non-empty effective CRM URL means CRM actions are usable; an empty effective CRM URL disables/safely skips CRM actions.");
            AddNormal("Start CRM on call: opens the configured CRM URL when Copy2Call handles a call.");
            AddNormal("Show CRM in context menu: shows or hides CRM actions in Copy2Call right-click menus.");
            AddNormal("CRM URL should remain the URL or browser command currently used by the customer environment.");
            AddNormal("Open card in CRM uses the effective CRM URL and replaces {callerid-number} with the selected phone number.");
            AddNormal("New ticket in CRM uses CRM.NewTicketUrl/openTicket_CRMURL when present. If it is empty, Copy2Call derives the ticket URL from the effective Open card URL by replacing the known finduser action with createnewticketbyphone.");
            AddNormal("CRM URL command formats supported: plain URL, exe path plus comma plus URL, and quoted exe path plus comma plus URL.");
            AddBlank();

            AddHeading("Environment vs Local JSON:");
            AddNormal("Some Settings fields can use Windows environment variables or the local JSON config.");
            AddNormal("Change unchecked: Copy2Call uses the environment variable when it exists, and the field is read-only.");
            AddNormal("Change checked: Copy2Call uses the value saved in %APPDATA%\\COPY2CALL\\Copy2Call.settings.json.");
            AddNormal("Hover over environment-backed fields or Change to see the variable source, current value, and active mode.");
            AddNormal("Machine-level variables: A_C2C_IP, A_C2C_PROTOCOL.");
            AddNormal("User-level variables: A_C2C_EXT, A_C2C_USE_OL, A_C2C_START_CRM.");
            AddImportant("Settings Save writes JSON only. It does not create, edit, or delete A_C2C_* environment variables.");
            AddImportant("AMI password is protected in DPAPI. Click the AMI Password field and confirm only when replacing it.");
            AddBlank();

            AddHeading("Troubleshooting:");
            AddNormal("If clicking a CRM phone icon does nothing, open Copy2Call once manually so it can register the protocol.");
            AddNormal("If Windows asks which app should open copy2call links, check the HKCU registry command shown above.");
            AddNormal("If Copy2Call is already running, the second launch passes the number to the existing instance and exits.");
            // The final line. AddColored leaves the caret at the very end, and the Load handler
            // then moves it back to the top.
            AddImportant("Use a test number first. A real click can place a real phone call.");
        }

        /// <summary>
        /// Separators reuse the heading colour and bold style so each section banner matches its
        /// title.
        /// </summary>
        private void AddSeparator()
        {
            AddColored("================================================================", HelpDarkBlue, FontStyle.Bold);
        }

        /// <summary>
        /// The role helpers map a kind of line to a colour and style: heading is dark blue bold,
        /// important is red bold, code is red regular and normal is dark blue regular. Changing a
        /// role's look is a change in one place.
        /// </summary>
        private void AddHeading(string text)
        {
            AddColored(text, HelpDarkBlue, FontStyle.Bold);
        }

        private void AddImportant(string text)
        {
            AddColored(text, HelpRed, FontStyle.Bold);
        }

        private void AddCode(string text)
        {
            AddColored(text, HelpRed, FontStyle.Regular);
        }

        private void AddNormal(string text)
        {
            AddColored(text, HelpDarkBlue, FontStyle.Regular);
        }

        /// <summary>
        /// Appends a bare line break with no formatting call. It takes whatever insertion
        /// formatting is current, which AddColored always resets to dark blue regular.
        /// </summary>
        private void AddBlank()
        {
            txtHelp.AppendText(Environment.NewLine);
        }

        /// <summary>
        /// Appends one line, then colours and styles only its text, not the line break. start is
        /// the text length before the append, so the selection from start for text.Length covers
        /// exactly the new text. For example, if the box holds 10 characters and text is "Help:",
        /// the append adds "Help:" plus a newline and characters 10 to 14 are styled.
        /// </summary>
        private void AddColored(string text, Color color, FontStyle style)
        {
            int start = txtHelp.TextLength;
            txtHelp.AppendText(text + Environment.NewLine);
            txtHelp.Select(start, text.Length);
            txtHelp.SelectionColor = color;
            // Builds a new font from the box's base font with the requested style, so bold lines
            // keep Consolas at 9 points.
            txtHelp.SelectionFont = new Font(txtHelp.Font, style);
            // Collapses the selection to the end and resets colour and font to the defaults.
            // Without this, the next append, including AddBlank, would inherit the previous line's
            // red or bold formatting.
            txtHelp.Select(txtHelp.TextLength, 0);
            txtHelp.SelectionColor = HelpDarkBlue;
            txtHelp.SelectionFont = txtHelp.Font;
        }
    }
}
