/*
 * Handles the main form's user events: grid double-clicks, context menus, link labels, tab drawing
 * and the background reconnect loop. Double-clicks on contact or history cells go through
 * ProcessDataGridEvent, which opens an Outlook message for e-mail cells and dials for phone cells.
 * Context menu items collect the current row's e-mail and mobile number and hand them to
 * OpenCardCRM or NewTicketCRM, which resolve the CRM command and launch it through
 * CrmLaunchHelper. A timer and a BackgroundWorker both watch the exchange connection and log in
 * again when it drops, provided extensions are configured. Menu visibility depends on the
 * enableContextMenu setting and on whether a CRM command can be resolved.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Web;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using AsterNET;
using AsterNET.Manager;
using AsterNET.Manager.Action;
using Copy2Call.Properties;
using Gma.System.MouseKeyHook;
using Microsoft.Win32;
using AsterNET.Manager.Event;
using System.Configuration;

namespace Copy2Call
{
	public partial class Copy2Call : System.Windows.Forms.Form
    {
		private void OutlookGridView_CellDoubleClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
		{
			// An index of -1 means a header cell was double-clicked, which has no row or value to
			// act on.
			if (e.ColumnIndex == -1 || e.RowIndex == -1) return;
			var gridViewSender = (DataGridView)sender;
			var cell = gridViewSender.Rows[e.RowIndex].Cells[e.ColumnIndex];
			// Cells["Name"].ColumnIndex gives the index of the named column, so this tests whether
			// the clicked column is the e-mail column or one of the phone columns; any other
			// column ignores the double-click.
			if (gridViewSender.Rows[e.RowIndex].Cells["Email"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["MobileTelephoneNumber"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["BusinessTelephoneNumber"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["HomeTelephoneNumber"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["HomeTelephoneNumber2"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["PrimaryTelephoneNumber"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["OtherTelephoneNumber"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["CompanyTelephoneNumber"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["BusinessTelephoneNumber2"].ColumnIndex == e.ColumnIndex
				)
			{
				ProcessDataGridEvent(e, gridViewSender, cell);
			}
		}


		private void HistoryGridView_CellDoubleClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
		{
			if (e.ColumnIndex == -1 || e.RowIndex == -1) return;
			var gridViewSender = (DataGridView)sender;
			var cell = gridViewSender.Rows[e.RowIndex].Cells[e.ColumnIndex];
			// The history grid has only one phone column, PhoneNum, beside the e-mail column.
			if (gridViewSender.Rows[e.RowIndex].Cells["Email"].ColumnIndex == e.ColumnIndex ||
				gridViewSender.Rows[e.RowIndex].Cells["PhoneNum"].ColumnIndex == e.ColumnIndex

				)
			{
				ProcessDataGridEvent(e, gridViewSender, cell);
			}
		}

		private void HistoryGridView_RowPrePaint(object sender, System.Windows.Forms.DataGridViewRowPrePaintEventArgs e)
		{            
            var gridViewSender = (DataGridView)sender;
            // The row's DefaultCellStyle is changed before painting, so each row's color follows
            // its current IsAnswered value every time it is painted.
            DataGridViewCellStyle rowStyle = gridViewSender.Rows[e.RowIndex].DefaultCellStyle;            
            // The value is compared as lowercase text, so a boolean True (text "True") and a
            // string "true" both count as answered.
            if (gridViewSender.Rows[e.RowIndex].Cells["IsAnswered"].Value.ToString().ToLower() == "true")
            {
                rowStyle.BackColor = GridHistoryAnswered;
            }
            else
            {
                rowStyle.BackColor = GridHistoryNotAnswered;
            }
            rowStyle.SelectionBackColor = GridSelectedBlue;
            rowStyle.SelectionForeColor = Color.White;
		}

		private void ProcessDataGridEvent(DataGridViewCellEventArgs e, DataGridView senderGrid, DataGridViewCell cell)
		{
			// Null or empty cells are ignored, so double-clicking a blank phone or e-mail does
			// nothing.
			if (cell.Value != null && cell.Value.ToString() != "")
			{
				if (senderGrid.Rows[e.RowIndex].Cells["Email"].ColumnIndex == e.ColumnIndex)
				{
					SendEmail(cell.Value.ToString());
				}
				else
				{
					{
						DialNumber(cell.Value.ToString(), DialSourceGrid);
					}
				}
			}
		}

		private void LinkLabel2_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// The footer link dials a fixed number and tags the dial with the footer source.
			DialNumber("0700000000", DialSourceFooter);
		}
		private void LinkLabel3_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("http://www.vendor.example");            
		}
		private void LinkLabel4_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
            Process.Start("mailto:office@vendor.example?subject=Message%20from%20click2call");
		}

		/// <summary>
		/// Finds Outlook through its App Paths registry entry under HKLM and starts it with a
		/// new-message command addressed to the given e-mail; without that entry it only shows a
		/// warning.
		/// </summary>
		private static void SendEmail(string email)
		{
			var outlookKey = Registry.LocalMachine.OpenSubKey(
						@"Software\microsoft\windows\currentversion\app paths\OUTLOOK.EXE");
			var outlookPath = outlookKey == null ? null : (string)outlookKey.GetValue(
						"Path");

			if (outlookPath != null)
			{
                var proc = new Process();
                // The Path value is joined to the executable name directly, so it must already end
                // with a directory separator.
                proc.StartInfo.FileName = outlookPath + "OUTLOOK.EXE";
                // /c ipm.note opens a new mail item and /m fills the recipient; double quotes are
                // removed so the address cannot close the quoted argument, and a null address
                // becomes empty.
                proc.StartInfo.Arguments = " /c ipm.note /m \"" + (email ?? "").Replace("\"", "") + "\"";
                proc.Start();
			}
			else
			{
				MessageBox.Show("There is no Outlook in this computer!", "SystemError", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		private void callHistoryListView_DoubleClick(object sender, EventArgs e)
		{
		}
        
        private void Copy2Call_VisibleChanged(object sender, EventArgs e)
        {
            // Runs on every show and hide of the form; the log line records size and window state
            // for startup tracing.
            StartupDiagnostic.Log("form_visible_changed", "visible=" + Visible.ToString() + "; windowState=" + WindowState.ToString() + "; clientSize=" + ClientSize.Width.ToString() + "x" + ClientSize.Height.ToString());
            BindPendingCachedOutlookContacts("visible_changed");
            QueueActiveGridOpenState();
            QueueFocusActiveSearchField();
            TryStartDeferredOutlookRefresh("visible_changed");
        }

       

        /// <summary>
        /// Acts as the watchdog for the exchange connection on the UI thread.
        /// </summary>
        private void timer1_Tick(System.Object sender, System.EventArgs e)
		{
			// With no extension configured, an existing connection or a set connected flag is torn
			// down; otherwise only the recheck timer is armed and the title refreshed, so no login
			// is tried.
			if (!HasConfiguredExtensions())
			{
				if (AstCon != null || isAsteriskConnected)
				{
					DisableAsteriskMonitoringNoExtension("timer_tick");
				}
				else
				{
					SetExtensionConfigurationRecheckTimer(true);
					UpdateAsteriskTitle();
				}
				return;
			}

			if (!isAsteriskConnected)
			{
				ConnectToAsterisk(AstCon);
			}
		}
        
        private void BtnRefreshOutlook_Click(object sender, EventArgs e)
		{
			StartupDiagnostic.Log("outlook_manual_refresh_click", "");
			// The manual button passes true, while the auto-refresh timer below uses the default
			// argument.
			OutlookRefreshContactsGrid(true);
		}

		private void timer2_Tick(object sender, EventArgs e)
		{
			StartupDiagnostic.Log("outlook_auto_refresh_tick", "");
			OutlookRefreshContactsGrid();
		}

		private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("http://www.provider.example");            
		}        

		private void MonitorGridView_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
		{

		}
        
		private void HistoryMenuItem_Click(object sender, EventArgs e)
		{
			if (historyGridView.CurrentRow == null)
				return;
			
			// The history row's PhoneNum is compared as is against normalized contact mobile
			// numbers, so the two only match when PhoneNum is already in VerifyPhoneNum's form.
			string selectedPhoneNum = historyGridView.CurrentRow.Cells["PhoneNum"].Value.ToString();
			
			string rowEmail = "";
			string rowPhone = "";
			// Every contact row is scanned without stopping, so when several contacts share the
			// number the last one with an e-mail wins.
			foreach (DataGridViewRow row in outlookGridView.Rows)
			{
				if ((row.Cells["MobileTelephoneNumber"].Value != null) && (row.Cells["Email"].Value != null))
				{					
					if ((VerifyPhoneNum(row.Cells["MobileTelephoneNumber"].Value.ToString()) == selectedPhoneNum) && (row.Cells["Email"].Value.ToString() != ""))
					{
						rowPhone = selectedPhoneNum;
						rowEmail = row.Cells["Email"].Value.ToString();
					}
				}
			}
			string name = ((ToolStripMenuItem)sender).Name;
				
			string phoneToCRM = "";
			// The same handler serves all three history menu items, told apart by the clicked
			// item's Name.
			switch (name)
			{
				case "menuItemOpenCard":
					if (rowPhone != "")
						phoneToCRM = VerifyPhoneNum(rowPhone);
					// The matched e-mail is passed both as the display name in the summary and as
					// the e-mail argument; with no match both are empty and phoneToCRM stays
					// empty, so the CRM call is skipped and traced.
					OpenCardCRM(phoneToCRM, BuildCrmContactSummary("History row", rowEmail, selectedPhoneNum), rowEmail);
					break;
				case "menuItemNewTicket":
					if (rowPhone != "")
						phoneToCRM = VerifyPhoneNum(rowPhone);
					NewTicketCRM(phoneToCRM, BuildCrmContactSummary("History row", rowEmail, selectedPhoneNum), rowEmail);
					break;
				case "menuItemRedial":
					{
						if (selectedPhoneNum != "")
							DialNumber(VerifyPhoneNum(selectedPhoneNum), DialSourceRedial);
						break;
					}
			}
		}

		private void ApplyCrmContextMenuVisibility()
		{
			// Both menus share one rule: CRM items appear only when the setting is on and a CRM
			// command exists, and New Ticket also needs its own resolved command.
			bool contextMenuEnabled = Properties.Settings.Default.enableContextMenu && HasEffectiveCrmCommand();
			bool newTicketCommandResolved = contextMenuEnabled && HasResolvedNewTicketCommand();

			toolStripSeparator2.Visible = contextMenuEnabled;
			menuItemOLNewTicket.Visible = newTicketCommandResolved;
			menuItemOLOpenCard.Visible = contextMenuEnabled;

			toolStripSeparator1.Visible = contextMenuEnabled;
			menuItemNewTicket.Visible = newTicketCommandResolved;
			menuItemOpenCard.Visible = contextMenuEnabled;
		}

		private static bool HasEffectiveCrmCommand()
		{
			return !string.IsNullOrWhiteSpace(GetEffectiveCrmCommand());
		}

		private static bool HasResolvedNewTicketCommand()
		{
			return !string.IsNullOrWhiteSpace(GetResolvedNewTicketCommand());
		}

		/// <summary>
		/// Resolves the CRM command in order of precedence: a non-blank ScreenPopPath app setting,
		/// then the URL from AsteriskSettingsService, else an empty string. For example,
		/// ScreenPopPath " x " with any service URL yields "x".
		/// </summary>
		private static string GetEffectiveCrmCommand()
		{
			var appSettingUrl = ConfigurationSettings.AppSettings["ScreenPopPath"];
			if (!string.IsNullOrWhiteSpace(appSettingUrl))
			{
				return appSettingUrl.Trim();
			}

			var settingsCrmUrl = AsteriskSettingsService.ResolveCrmUrl();
			if (settingsCrmUrl != null && !string.IsNullOrWhiteSpace(settingsCrmUrl.Value))
			{
				return settingsCrmUrl.Value.Trim();
			}

			return string.Empty;
		}

		/// <summary>
		/// Builds a short label for trace output that describes where AsteriskSettingsService took
		/// the CRM URL from, either an environment variable with its scope or the JSON settings
		/// file; it looks only at the service result, not at ScreenPopPath.
		/// </summary>
		private static string GetEffectiveCrmSourceSummary()
		{
			var settingsCrmUrl = AsteriskSettingsService.ResolveCrmUrl();
			if (settingsCrmUrl == null)
			{
				return "unknown";
			}

			if (settingsCrmUrl.UsesEnvironment)
			{
				var scope = settingsCrmUrl.EnvironmentSource.HasValue ? settingsCrmUrl.EnvironmentSource.Value.ToString() : "unknown";
				return "ENV " + scope + " A_C2C_ADDR";
			}

			return "JSON Copy2Call.settings.json CRM.Url";
		}

		private static string GetResolvedNewTicketCommand()
		{
			// The openTicket_CRMURL setting and the effective CRM command are both handed to
			// CrmLaunchHelper, which decides the final New Ticket command.
			return CrmLaunchHelper.ResolveNewTicketCommand(
				Properties.Settings.Default.openTicket_CRMURL,
				GetEffectiveCrmCommand());
		}

		/// <summary>
		/// Returns an empty string for a null or detached row, a blank or missing column name, or a
		/// null value, so callers can probe optional columns such as FullName then Name without
		/// checks.
		/// </summary>
		private static string GetGridRowCellText(DataGridViewRow row, string columnName)
		{
			if (row == null || row.DataGridView == null || string.IsNullOrWhiteSpace(columnName))
			{
				return string.Empty;
			}

			if (!row.DataGridView.Columns.Contains(columnName))
			{
				return string.Empty;
			}

			var value = row.Cells[columnName].Value;
			return value == null ? string.Empty : Convert.ToString(value);
		}

		/// <summary>
		/// Fills blanks with placeholders for trace text; for example ("Outlook row", "", " 0712 ")
		/// gives "Outlook row: &lt;no name&gt; / 0712".
		/// </summary>
		private static string BuildCrmContactSummary(string source, string displayName, string phone)
		{
			var safeDisplayName = string.IsNullOrWhiteSpace(displayName) ? "<no name>" : displayName.Trim();
			var safePhone = string.IsNullOrWhiteSpace(phone) ? "<no phone>" : phone.Trim();
			return (source ?? "CRM") + ": " + safeDisplayName + " / " + safePhone;
		}

		private void CallHistoryContextMenu_Opening(object sender, CancelEventArgs e)
		{
			ApplyCrmContextMenuVisibility();

			// Enabled state is only worked out when the menu is in use and a history row is
			// selected; otherwise visibility alone decides.
			if (!(Properties.Settings.Default.enableContextMenu && HasEffectiveCrmCommand()) || historyGridView.CurrentRow == null)
			{
				return;
			}

			callHistoryContextMenu.Items["menuItemNewTicket"].Enabled = HasResolvedNewTicketCommand();
			callHistoryContextMenu.Items["menuItemOpenCard"].Enabled = true;

			string selectedPhoneNum = historyGridView.CurrentRow.Cells["PhoneNum"].Value.ToString();

			string rowEmail = "";
			foreach (DataGridViewRow row in outlookGridView.Rows)
			{
				if ((row.Cells["MobileTelephoneNumber"].Value != null) && (row.Cells["Email"].Value != null))
				{
					if ((VerifyPhoneNum(row.Cells["MobileTelephoneNumber"].Value.ToString()) == selectedPhoneNum && row.Cells["Email"].Value.ToString() != ""))
					{
						rowEmail = selectedPhoneNum;
					}
				}
			}
			// Both CRM items are disabled unless the history number matched a contact mobile whose
			// e-mail is not empty.
			if (rowEmail == "")
			{

				callHistoryContextMenu.Items["menuItemNewTicket"].Enabled = false;
				callHistoryContextMenu.Items["menuItemOpenCard"].Enabled = false;
			}

		}

		private void UserListContextMenu_Opening(object sender, CancelEventArgs e)
		{
			ApplyCrmContextMenuVisibility();

			// The Outlook menu follows the same gate as the history menu before enabling items.
			if (!(Properties.Settings.Default.enableContextMenu && HasEffectiveCrmCommand()) || outlookGridView.CurrentRow == null)
			{
				return;
			}
			
			userListContextMenu.Items["menuItemOLNewTicket"].Enabled = HasResolvedNewTicketCommand();
			userListContextMenu.Items["menuItemOLOpenCard"].Enabled = true;

			string rowEmail = "";
			string rowPhone = "";

			if (outlookGridView.CurrentRow.Cells["Email"].Value != null)
			{
				rowEmail = outlookGridView.CurrentRow.Cells["Email"].Value.ToString();
			}
			if (outlookGridView.CurrentRow.Cells["MobileTelephoneNumber"].Value != null)
			{
				rowPhone = outlookGridView.CurrentRow.Cells["MobileTelephoneNumber"].Value.ToString();
			}
			// CRM actions need both an e-mail and a mobile number on the selected contact; missing
			// either disables both items, while the dial item is left untouched.
			if (rowEmail == "" || rowPhone == "")
			{
				userListContextMenu.Items["menuItemOLNewTicket"].Enabled = false;
				userListContextMenu.Items["menuItemOLOpenCard"].Enabled = false;
			}
		}

		private void OpenInCRM_OL_MenuItem_Click(object sender, EventArgs e)
		{
			if (outlookGridView.CurrentRow == null)
				return;

			string name = ((ToolStripMenuItem)sender).Name;
			string rowEmail = "";
			string rowPhone = "";
			string rowExtraPhone = "";
			string selectedPhoneForDial = "";
			// Dialing uses the value of the cell under the cursor, whereas the CRM actions always
			// use the row's mobile number.
			if (outlookGridView.CurrentCell.Value != null)
			{
				selectedPhoneForDial = outlookGridView.CurrentCell.Value.ToString();
			}
			if (outlookGridView.CurrentRow.Cells["Email"].Value != null)
			{
				rowEmail = outlookGridView.CurrentRow.Cells["Email"].Value.ToString();
			}
			if (outlookGridView.CurrentRow.Cells["MobileTelephoneNumber"].Value != null)
			{
				rowPhone = outlookGridView.CurrentRow.Cells["MobileTelephoneNumber"].Value.ToString();
			}
			if (outlookGridView.CurrentRow.Cells["BusinessTelephoneNumber"].Value != null)
			{
				rowExtraPhone = outlookGridView.CurrentRow.Cells["BusinessTelephoneNumber"].Value.ToString();
			}
			if (outlookGridView.CurrentRow.Cells["HomeTelephoneNumber"].Value != null)
			{
				rowExtraPhone = outlookGridView.CurrentRow.Cells["HomeTelephoneNumber"].Value.ToString();
			}

			// FullName is preferred for the summary, with Name as a fallback when FullName is
			// blank or absent.
			string contactDisplayName = GetGridRowCellText(outlookGridView.CurrentRow, "FullName");
			if (string.IsNullOrWhiteSpace(contactDisplayName))
			{
				contactDisplayName = GetGridRowCellText(outlookGridView.CurrentRow, "Name");
			}
			string contactSummary = BuildCrmContactSummary("Outlook row", contactDisplayName, rowPhone);
			string phoneToCRM = "";
			switch (name)
			{
				case "menuItemOLOpenCard":
					if (rowPhone != "")
					{
						phoneToCRM = VerifyPhoneNum(rowPhone);
					}
					OpenCardCRM(phoneToCRM, contactSummary, rowEmail);
					break;
				case "menuItemOLNewTicket":
					if (rowPhone != "")
					{
						phoneToCRM = VerifyPhoneNum(rowPhone);
					}
					NewTicketCRM(phoneToCRM, contactSummary, rowEmail);
					break;
				case "menuItemOLDial":
					{
						if (selectedPhoneForDial != "")
							DialNumber(VerifyPhoneNum(selectedPhoneForDial), DialSourceContextMenu);
						break;
					}
			}
		}

		#region Mojo

		/// <summary>
		/// Short form that sends no contact summary or e-mail.
		/// </summary>
		private static void NewTicketCRM(string num)
		{
			NewTicketCRM(num, string.Empty, string.Empty);
		}

		private static void NewTicketCRM(string num, string contactSummary, string email)
		{
			var resolvedNewTicketCommand = GetResolvedNewTicketCommand();
			var effectiveCrmSource = GetEffectiveCrmSourceSummary();
			// Numbers that are blank or of eight characters or fewer are not sent to the CRM but
			// traced as skipped; for example "12345678" is skipped while "123456789" is launched.
			if (string.IsNullOrWhiteSpace(num) || num.Length <= 8)
			{
				CrmLaunchHelper.TraceSkippedAction(
					"NewTicket",
					resolvedNewTicketCommand,
					num,
					contactSummary,
					email,
					effectiveCrmSource,
					"Invalid or empty phone number");
				return;
			}

			string statusReason;
			// The two empty strings are extra launch arguments this action does not use, and the
			// status reason is not read afterwards.
			CrmLaunchHelper.TryLaunch(
				"NewTicket",
				resolvedNewTicketCommand,
				num,
				string.Empty,
				string.Empty,
				contactSummary,
				email,
				effectiveCrmSource,
				out statusReason);
		}

		/// <summary>
		/// Short form that sends no contact summary or e-mail.
		/// </summary>
		private static void OpenCardCRM(string num)
		{
			OpenCardCRM(num, string.Empty, string.Empty);
		}

		/// <summary>
		/// Works like NewTicketCRM but launches the plain effective CRM command instead of the
		/// resolved New Ticket command.
		/// </summary>
		private static void OpenCardCRM(string num, string contactSummary, string email)
		{
			var effectiveCrmCommand = GetEffectiveCrmCommand();
			var effectiveCrmSource = GetEffectiveCrmSourceSummary();
			if (string.IsNullOrWhiteSpace(num) || num.Length <= 8)
			{
				CrmLaunchHelper.TraceSkippedAction(
					"OpenCard",
					effectiveCrmCommand,
					num,
					contactSummary,
					email,
					effectiveCrmSource,
					"Invalid or empty phone number");
				return;
			}

			string statusReason;
			CrmLaunchHelper.TryLaunch(
				"OpenCard",
				effectiveCrmCommand,
				num,
				string.Empty,
				string.Empty,
				contactSummary,
				email,
				effectiveCrmSource,
				out statusReason);
		}        

		#endregion        

		/// <summary>
		/// Runs on a worker thread; the argument must be a boxed int giving the sleep period in
		/// milliseconds between reconnect checks, or the cast fails.
		/// </summary>
		private void BackgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
		{
			StartupDiagnostic.Log("asterisk_background_worker_do_work_start", "");
			var bw = sender as BackgroundWorker;
			int arg = (int)e.Argument;
			e.Result = TimeConsumingOperation(bw, arg);
			// Indicate that the task was canceled if the operation ran to completion.
			if (bw.CancellationPending)
				e.Cancel = true;
		}

		/// <summary>
		/// Runs on the UI thread after the loop ends and reports the outcome in a message box.
		/// </summary>
		private void BackgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			StartupDiagnostic.Log("asterisk_background_worker_completed", "cancelled=" + e.Cancelled.ToString() + "; hasError=" + (e.Error != null).ToString());
			if (e.Cancelled == true)
				MessageBox.Show("Operation was canceled");
			else if (e.Error != null)
				MessageBox.Show("An error occurred: " + e.Error.Message);
			else
				MessageBox.Show("Result = " + e.Result);
		}

		/// <summary>
		/// Loops until cancellation is requested, and on each pass where the exchange is not
		/// connected it refreshes the event configuration cache and then either drops monitoring
		/// when no extension is configured or tries one login. The result stays 0.
		/// </summary>
		int TimeConsumingOperation(BackgroundWorker bw, int sleepPeriod)
		{
			int result = 0;
			int loginAttempt = 0;

			// Check for a cancel request before Asterisk login attempt.
			while (!bw.CancellationPending)
			{
				if (!IsAsteriskConnected())
				{
					RefreshAsteriskEventConfigCache("background-reconnect-loop");
					if (!HasConfiguredExtensions())
					{
						if (AstCon != null || isAsteriskConnected)
						{
							DisableAsteriskMonitoringNoExtension("background_worker");
						}
						Thread.Sleep(sleepPeriod);
						continue;
					}

					// The attempt counter only numbers the log lines; it never limits how many
					// attempts are made.
					loginAttempt++;
					using (StartupDiagnostic.Stage("asterisk_background_login_attempt"))
					{
						try
						{
							if (AstCon != null)
							{
								AstCon.Login();
							}
							StartupDiagnostic.Log("asterisk_background_login_result", "attempt=" + loginAttempt.ToString() + "; connected=" + (AstCon != null && AstCon.IsConnected()).ToString());
						}
						catch (Exception errorLogin)
						{
							StartupDiagnostic.Log("asterisk_background_login_error", "attempt=" + loginAttempt.ToString() + "; type=" + errorLogin.GetType().Name);
						}
					}
				}

				// The sleep happens on every pass, connected or not, so a cancel request takes up
				// to one period to be noticed.
				Thread.Sleep(sleepPeriod);




			}
			return result;
		}

		private void rbExt_CheckedChanged(object sender, EventArgs e)
		{
			RadioButton rb = (RadioButton)sender;
			// CheckedChanged also fires on the button being unchecked; only the newly checked
			// button's text is written to both keys.
			if (rb.Checked)
			{
				ConfigurationManager.AppSettings["astExten"] = rb.Text;
				ConfigurationManager.AppSettings["astPeerID"] = rb.Text;
				UpdateAsteriskTitle();
			}
		}

		/// <summary>
		/// Owner-draws each tab header: the selected tab gets a light blue fill and bold text, the
		/// others use their color from TabMainColors, which must hold an entry for every tab page.
		/// </summary>
		private void TabPages_DrawItem(object sender, DrawItemEventArgs e)
		{

			if (tabPages.SelectedIndex == e.Index)
			{
				using (Brush br = new SolidBrush(Color.LightBlue))
				{
					e.Graphics.FillRectangle(br, e.Bounds);

					Font f = new Font(e.Font, FontStyle.Bold);
					SizeF sz = e.Graphics.MeasureString(tabPages.TabPages[e.Index].Text, f);

					// The text is centered by offsetting half the spare space; for a
					// 100-pixel-wide header and 60-pixel text it starts at Left + 20, with one
					// extra pixel down.
					e.Graphics.DrawString(tabPages.TabPages[e.Index].Text, f, Brushes.Black, e.Bounds.Left + (e.Bounds.Width - sz.Width) / 2, e.Bounds.Top + (e.Bounds.Height - sz.Height) / 2 + 1);
					f.Dispose();

				}
			}
			else
				using (Brush brB = new SolidBrush(TabMainColors[tabPages.TabPages[e.Index]]))
				{
					e.Graphics.FillRectangle(brB, e.Bounds);

					SizeF szb = e.Graphics.MeasureString(tabPages.TabPages[e.Index].Text, e.Font);
					e.Graphics.DrawString(tabPages.TabPages[e.Index].Text, e.Font, Brushes.Black, e.Bounds.Left + (e.Bounds.Width - szb.Width) / 2, e.Bounds.Top + (e.Bounds.Height - szb.Height) / 2 + 1);


				}
		}

		private void BtnOutlookTab_Click(object sender, EventArgs e)
		{
			// The tab is only selected if it is still in the control, but the buttons are restyled
			// either way.
			if (tabPages.TabPages.Contains(tabOutlook2))
			{
				tabPages.SelectedTab = tabOutlook2;
			}

			UpdateTopTabButtons();
			QueueFocusActiveSearchField();
		}

		private void BtnHistoryTab_Click(object sender, EventArgs e)
		{
			if (tabPages.TabPages.Contains(tabHistory2))
			{
				tabPages.SelectedTab = tabHistory2;
			}

			UpdateTopTabButtons();
			QueueFocusActiveSearchField();
		}
	
		private void TabPages_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateTopTabButtons();
			QueueActiveGridOpenState();
			QueueFocusActiveSearchField();
		}

		private void UpdateTopTabButtons()
		{
			// Exactly one of the two buttons is styled as selected; History counts as selected
			// whenever the Outlook tab is not.
			bool isOutlookTab = tabPages.SelectedTab == tabOutlook2;
			StyleTopTabButton(btnOutlookTab, isOutlookTab);
			StyleTopTabButton(btnHistoryTab, !isOutlookTab);
		}

		private void StyleTopTabButton(Button button, bool selected)
		{
			// Selected buttons get the accent fill with white text; others get the light fill with
			// the brand dark blue text.
			button.BackColor = selected ? Color.FromArgb(255, 106, 0) : Color.FromArgb(232, 243, 250);
			button.ForeColor = selected ? Color.White : BrandDarkBlue;
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
	

	
}
