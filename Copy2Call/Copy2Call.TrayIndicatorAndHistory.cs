/*
 * Holds the main form's colours, resource images, top band and tray indicator, the search helpers
 * and the call history. Images and icons come from Properties.Resources by name; icons are loaded
 * once and shared. The tray shows the active or inactive icon for the exchange connection, and
 * while a call of the configured extension rings it blinks between the active and the call-alert
 * icon; an answered call shows the call-alert icon steadily. The exchange events arrive on the
 * connection's reader thread, so the state fields are set at once and the controls are updated on
 * the UI thread. The history lives in DATA\history2.csv under the runtime root, one call a line,
 * newest first, every field quoted so that commas in names survive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Copy2Call.UserControls;

namespace Copy2Call
{
    public partial class Copy2Call : Form
    {
        /// <summary>
        /// Seconds of delay before the contacts are read when -d is given without a value.
        /// </summary>
        private const int DEFAULT_DELAY = 10;
        private const string HistoryDateFormat = "yyyy-MM-dd HH:mm:ss";
        private const int HistoryFieldCount = 7;

        /// <summary>
        /// Leaves WS_VISIBLE out while the form is hidden. Mono puts it into the parameters of a
        /// handle recreated by a ShowInTaskbar change, which would map the hidden tray form.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                if (!Visible)
                {
                    createParams.Style &= ~0x10000000;
                }

                return createParams;
            }
        }

        private static readonly Color BrandDarkBlue = Color.FromArgb(12, 52, 97);
        private static readonly Color BrandOrange = Color.FromArgb(255, 106, 0);
        private static readonly Color GridActionTextBlue = Color.FromArgb(0, 94, 166);
        private static readonly Color GridAlternateBlue = Color.FromArgb(243, 249, 253);
        private static readonly Color GridCurrentCellAccent = Color.FromArgb(255, 106, 0);
        private static readonly Color GridHeaderBlue = Color.FromArgb(232, 243, 250);
        private static readonly Color GridHistoryAnswered = Color.FromArgb(238, 248, 240);
        private static readonly Color GridHistoryNotAnswered = Color.FromArgb(253, 238, 236);
        private static readonly Color GridLineBlue = Color.FromArgb(205, 225, 239);
        private static readonly Color GridSelectedBlue = Color.FromArgb(0, 114, 188);
        private static readonly Color GridShellBlue = Color.FromArgb(247, 251, 254);
        private static readonly Color SearchControlBlue = Color.FromArgb(250, 253, 255);
        private static readonly Color SearchStripBlue = Color.FromArgb(236, 245, 251);

        /// <summary>
        /// Icons by resource name; the resource manager gives a new object on every read.
        /// </summary>
        private readonly Dictionary<string, Icon> resourceIcons = new Dictionary<string, Icon>();

        /// <summary>
        /// Folder of history2.csv and the contacts.dat cache, kept apart from the program files
        /// in the runtime root so that an uninstall leaves it.
        /// </summary>
        private static string AppHistoryPath
        {
            get { return Path.Combine(UnifiedConfigService.RuntimeRoot, "DATA"); }
        }

        /// <summary>
        /// Runs the action at once on the UI thread, or posts it there from any other thread;
        /// nothing runs once the form is disposed.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(action);
                return;
            }

            action();
        }

        /// <summary>
        /// The named image or icon resource drawn at the given size, or null when there is no such
        /// resource.
        /// </summary>
        private Bitmap GetImageResourceBitmap(string name, int width, int height)
        {
            object resource = Properties.Resources.ResourceManager.GetObject(name);
            Icon icon = resource as Icon;
            using (icon)
            using (Image image = icon != null ? icon.ToBitmap() : resource as Image)
            {
                if (image == null)
                {
                    StartupDiagnostic.Log("resource_image_missing", "name=" + name);
                    return null;
                }

                Bitmap bitmap = new Bitmap(width, height);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, 0, 0, width, height);
                }
                return bitmap;
            }
        }

        private Icon GetResourceIcon(string name)
        {
            Icon icon;
            if (!resourceIcons.TryGetValue(name, out icon))
            {
                icon = Properties.Resources.ResourceManager.GetObject(name) as Icon;
                resourceIcons[name] = icon;
            }
            return icon;
        }

        private void ApplyApplicationWindowIcon()
        {
            Icon windowIcon = GetResourceIcon("Copy2CallAppIcon");
            if (windowIcon != null && Icon != windowIcon)
                Icon = windowIcon;
        }

        /// <summary>
        /// Gives each footer icon panel its picture: the phone, e-mail and the two web links.
        /// </summary>
        private void UpdateFooterContactIcons()
        {
            var panels = new[] { panel9, panel8, panel7, panel10 };
            var names = new[] { "Copy2CallFooterPhone", "Copy2CallFooterEmail", "Copy2CallFooterWeb", "Copy2CallFooterWeb" };
            for (int i = 0; i < panels.Length; i++)
            {
                panels[i].BackgroundImage = GetImageResourceBitmap(names[i], Math.Max(1, panels[i].Width), Math.Max(1, panels[i].Height));
                panels[i].BackgroundImageLayout = ImageLayout.Zoom;
            }
        }

        /// <summary>
        /// Creates the brand and the call picture of the top band, shows the picture for the
        /// current call state and lays the band out again whenever it changes size.
        /// </summary>
        private void InitializeTopBandOctopusPreview()
        {
            octopusIdleImage = Properties.Resources.ResourceManager.GetObject("Copy2CallOctopusIdle") as Image;
            octopusCallingImage = Properties.Resources.ResourceManager.GetObject("Copy2CallOctopusCalling") as Image;

            if (topBandBrandControl == null)
            {
                topBandBrandControl = new TopBandBrandControl();
                panel12.Controls.Add(topBandBrandControl);
            }

            if (octopusPreviewControl == null)
            {
                octopusPreviewControl = new OctopusPreviewControl();
                panel12.Controls.Add(octopusPreviewControl);
                panel12.Resize += (sender, e) => LayoutTopBandHeaderItems();
            }

            octopusPreviewControl.Image = isOctopusCallActive ? octopusCallingImage : octopusIdleImage;
            LayoutTopBandHeaderItems();
        }

        /// <summary>
        /// Places the two tab buttons at the left, the extension buttons that are in use from
        /// TopBandExtensionLeft, the settings button at the right edge, and then the call picture
        /// and the brand between them.
        /// </summary>
        private void LayoutTopBandHeaderItems()
        {
            if (panel12 == null)
                return;

            btnOutlookTab.SetBounds(TopBandOuterPadding, TopBandButtonTop, TopBandTabButtonWidth, TopBandButtonHeight);
            btnHistoryTab.SetBounds(btnOutlookTab.Right + TopBandExtensionButtonGap, TopBandButtonTop, TopBandTabButtonWidth, TopBandButtonHeight);

            // RefreshExtensionRadioButtons shows and enables exactly the buttons in use. Both are
            // read because each also reads false while the window is hidden or disabled.
            int x = 0;
            foreach (RadioButton extensionButton in new[] { rbExt, rbExt2, rbExt3, rbExt4 })
            {
                if (!extensionButton.Visible && !extensionButton.Enabled)
                    continue;

                extensionButton.SetBounds(x, 0, TopBandExtensionButtonWidth, TopBandExtensionButtonHeight);
                x += TopBandExtensionButtonWidth + TopBandExtensionButtonGap;
            }

            panelAddExts.SetBounds(
                TopBandExtensionLeft,
                TopBandButtonTop + (TopBandButtonHeight - TopBandExtensionButtonHeight) / 2,
                Math.Max(0, x - TopBandExtensionButtonGap),
                TopBandExtensionButtonHeight);
            btnSettings.SetBounds(
                Math.Max(btnHistoryTab.Right, panel12.ClientSize.Width - TopBandOuterPadding - TopBandSettingsButtonWidth),
                TopBandButtonTop,
                TopBandSettingsButtonWidth,
                TopBandButtonHeight);

            LayoutTopBandOctopusPreview();
            LayoutTopBandBrand();
        }

        /// <summary>
        /// Shows the active or the inactive tray icon for the exchange connection. While a call
        /// indicator runs it owns the icon, and the connection icon comes back when it ends.
        /// </summary>
        private void UpdateTrayIconState(bool isConnected)
        {
            RunOnUiThread(() =>
            {
                if (astTrayNotify == null || currentTrayCallIndicatorState != TrayCallIndicatorState.Idle)
                    return;

                astTrayNotify.Icon = GetResourceIcon(isConnected ? TrayActiveIconResourceName : TrayInactiveIconResourceName);
            });
        }

        /// <summary>
        /// Sets the call indicator: Incoming and Outgoing blink, InCall shows the call-alert icon
        /// and Idle stops the blinking and shows the connection icon again.
        /// </summary>
        private void SetTrayCallIndicatorState(TrayCallIndicatorState state)
        {
            currentTrayCallIndicatorState = state;
            RunOnUiThread(() =>
            {
                // The state is read again here, so of several posted changes the latest wins.
                TrayCallIndicatorState current = currentTrayCallIndicatorState;
                if (current == TrayCallIndicatorState.Idle)
                {
                    trayCallBlinkTimer.Stop();
                    trayCallBlinkShowAlertIcon = false;
                    UpdateTrayIconState(IsAsteriskConnected());
                    return;
                }

                trayCallBlinkShowAlertIcon = true;
                astTrayNotify.Icon = GetResourceIcon(TrayCallAlertIconResourceName);
                if (current == TrayCallIndicatorState.InCall)
                    trayCallBlinkTimer.Stop();
                else if (!trayCallBlinkTimer.Enabled)
                    trayCallBlinkTimer.Start();
            });
        }

        /// <summary>
        /// A call of the configured extension has started ringing in the given direction: the
        /// indicator starts unless it already shows that state or an answered call, and the top
        /// band shows the calling picture.
        /// </summary>
        private void StartTrayCallIndicatorForExtension(TrayCallIndicatorState state)
        {
            if (currentTrayCallIndicatorState != state && currentTrayCallIndicatorState != TrayCallIndicatorState.InCall)
                SetTrayCallIndicatorState(state);

            if (!isOctopusCallActive)
                SetOctopusState(OctopusState.Calling);
        }

        private void TrayCallBlinkTimer_Tick(object sender, EventArgs e)
        {
            if (currentTrayCallIndicatorState == TrayCallIndicatorState.Idle || currentTrayCallIndicatorState == TrayCallIndicatorState.InCall)
            {
                trayCallBlinkTimer.Stop();
                return;
            }

            trayCallBlinkShowAlertIcon = !trayCallBlinkShowAlertIcon;
            astTrayNotify.Icon = GetResourceIcon(trayCallBlinkShowAlertIcon ? TrayCallAlertIconResourceName : TrayActiveIconResourceName);
        }

        /// <summary>
        /// Marks a call of the extension as running or ended and shows the matching picture in the
        /// top band.
        /// </summary>
        private void SetOctopusState(OctopusState state)
        {
            currentOctopusState = state;
            isOctopusCallActive = state == OctopusState.Calling;
            RunOnUiThread(() =>
            {
                if (octopusPreviewControl == null)
                    return;

                octopusPreviewControl.Image = currentOctopusState == OctopusState.Calling ? octopusCallingImage : octopusIdleImage;
                LayoutTopBandHeaderItems();
            });
        }

        /// <summary>
        /// The digits 0-9 of the text in order, empty for null: "+1 (555) 010-2" gives "15550102".
        /// </summary>
        private static string DigitsOnly(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : Regex.Replace(value, "[^0-9]", string.Empty);
        }

        /// <summary>
        /// True when the phone's digits contain the digit filter; a filter without digits matches
        /// no phone.
        /// </summary>
        private static bool PhoneContainsSearch(string phone, string digitsFilter)
        {
            return !string.IsNullOrEmpty(digitsFilter) && DigitsOnly(phone).Contains(digitsFilter);
        }

        /// <summary>
        /// True when the lower-cased text contains the lower-cased filter.
        /// </summary>
        private static bool TextContainsSearch(string text, string loweredFilter)
        {
            return !string.IsNullOrEmpty(text) && text.ToLower().Contains(loweredFilter ?? string.Empty);
        }

        /// <summary>
        /// Reads history2.csv into LocalHistory, at most maxHistoryLength calls, binds it to the
        /// history grid, sets the grid up and applies the saved filters. Lines that do not hold
        /// all fields are skipped; an unreadable file gives an empty history.
        /// </summary>
        private void LoadHistory()
        {
            LocalHistory = new List<HistoryDirectoryEntry>();
            try
            {
                if (File.Exists(AppHistoryFilePath))
                {
                    foreach (string line in File.ReadAllLines(AppHistoryFilePath, Encoding.UTF8))
                    {
                        if (LocalHistory.Count >= maxHistoryLength)
                            break;

                        List<string> fields = ParseHistoryCsvLine(line);
                        if (fields.Count >= HistoryFieldCount)
                            LocalHistory.Add(CreateHistoryEntry(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], fields[6]));
                    }
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostic.Log("history_load_error", "type=" + ex.GetType().Name);
            }
            StartupDiagnostic.Log("history_load_result", "entries=" + LocalHistory.Count.ToString());

            // The grid gets a copy, so sorting it by a column leaves LocalHistory newest first.
            historyBindDir = new SortableBindingList<HistoryDirectoryEntry>(new List<HistoryDirectoryEntry>(LocalHistory));
            historyBindSrc.DataSource = historyBindDir;
            historyGridView.AutoGenerateColumns = true;
            historyGridView.DataSource = historyBindSrc;
            SetupHistoryView();
            ApplyHistorySearchFilter(GetHistorySearchText());
        }

        /// <summary>
        /// Puts a call at the top of the history, drops the oldest beyond maxHistoryLength,
        /// refreshes the grid with the current search and filters and saves the file. Calls from
        /// the exchange's thread are posted to the UI thread.
        /// </summary>
        private void LogCall(string name, string number, string email, string callType, bool answered, string company)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, string, string, string, bool, string>(LogCall), name, number, email, callType, answered, company);
                return;
            }

            if (LocalHistory == null)
                LocalHistory = new List<HistoryDirectoryEntry>();

            LocalHistory.Insert(0, CreateHistoryEntry(number, name, company, email, DateTime.Now.ToString(HistoryDateFormat), callType, answered.ToString()));
            while (LocalHistory.Count > Math.Max(0, maxHistoryLength))
                LocalHistory.RemoveAt(LocalHistory.Count - 1);

            ApplyHistorySearchFilter(GetHistorySearchText());
            StartupDiagnostic.Log("history_call_logged", "type=" + callType + "; answered=" + answered.ToString() + "; entries=" + LocalHistory.Count.ToString());

            try
            {
                SaveHistory();
            }
            catch (Exception ex)
            {
                StartupDiagnostic.Log("history_save_error", "type=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Writes LocalHistory to history2.csv, newest first, creating the folder if needed.
        /// </summary>
        private void SaveHistory()
        {
            if (LocalHistory == null)
                return;

            StringBuilder text = new StringBuilder();
            foreach (HistoryDirectoryEntry entry in LocalHistory)
            {
                string[] fields = { entry.PhoneNum, entry.Name, entry.Company, entry.Email, entry.CallDate, entry.CallType, entry.IsAnswered };
                text.Append(string.Join(",", fields.Select(QuoteHistoryCsvField))).Append("\r\n");
            }

            Directory.CreateDirectory(AppHistoryPath);
            File.WriteAllText(AppHistoryFilePath, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The TypeIcon follows the direction and the answer: outgoing, incoming, or missed for an
        /// unanswered incoming call; the row colour shows the answer as well.
        /// </summary>
        private HistoryDirectoryEntry CreateHistoryEntry(string phoneNum, string name, string company, string email, string callDate, string callType, string isAnswered)
        {
            string iconName = callType == "Out" ? "Copy2CallCallOutgoing" : isAnswered == "True" ? "Copy2CallCallIncoming" : "Copy2CallCallMissed";
            return new HistoryDirectoryEntry
            {
                TypeIcon = GetResourceIcon(iconName),
                PhoneNum = phoneNum ?? string.Empty,
                Name = name ?? string.Empty,
                Company = company ?? string.Empty,
                Email = email ?? string.Empty,
                CallDate = callDate ?? string.Empty,
                CallType = callType ?? string.Empty,
                IsAnswered = isAnswered ?? string.Empty
            };
        }

        /// <summary>
        /// Quotes a field and doubles its quotes; line breaks become spaces so a call stays on one
        /// line.
        /// </summary>
        private static string QuoteHistoryCsvField(string value)
        {
            string singleLine = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return "\"" + singleLine.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Splits one CSV line at the commas outside quotes; a doubled quote inside quotes is one
        /// quote character.
        /// </summary>
        private static List<string> ParseHistoryCsvLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}
