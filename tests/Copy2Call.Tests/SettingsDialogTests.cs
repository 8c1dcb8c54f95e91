/*
 * The settings dialog, opened by the main window's settings button: each tab's edits are saved to
 * Copy2Call.settings.json (the AMI password to the protected store only), and after OK the program
 * logs in to the exchange again with what was saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Copy2Call.Properties;
using Xunit;

namespace Copy2Call.Tests
{
    /// <summary>
    /// Joining this collection makes xUnit run these tests one after another with the other program
    /// tests, since they all share the running program and Copy2Call.settings.json.
    /// </summary>
    [Collection("Copy2Call runtime folder")]
    public class SettingsDialogTests
    {
        /// <summary>
        /// Reads the saved config as one string, so the tests can check it with substring matches
        /// on the compact JSON, where keys and values sit with no spaces between them.
        /// </summary>
        private static string Json()
        {
            return File.ReadAllText(UnifiedConfigService.ConfigPath);
        }

        private static int LoginCount()
        {
            // Counts the Login actions recorded at the exchange. A count taken before the dialog
            // opens is later compared with a fresh one, so only logins that follow the save count,
            // whatever logins the start itself made.
            return RunningApp.StandInLog().Count(l => l.Contains("action Login"));
        }

        /// <summary>Makes the edits on the dialog's thread and clicks Save, which may show a box and so is posted.</summary>
        private static void EditAndSave(FrmSettings dialog, Action edit)
        {
            // Invoke runs the edits synchronously on the dialog's thread, so every control holds
            // its new value before the Save click is queued.
            dialog.Invoke(edit);
            // Posted with BeginInvoke because a synchronous call would block this thread while
            // Save's message box is open, and the test could then never answer it.
            dialog.BeginInvoke(new Action(() => RunningApp.Field<Button>(dialog, "btnSave").PerformClick()));
        }

        /// <summary>Enters the AMI password box and confirms the change the program asks about.</summary>
        private static void BeginPasswordChange(FrmSettings dialog)
        {
            // The Enter handler is private, so it is found by reflection and called with a null
            // sender. It is posted because it shows the confirmation box that the next line
            // answers.
            dialog.BeginInvoke(new Action(() => typeof(FrmSettings).GetMethod("TxtAsteriskPassword_Enter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dialog, new object[] { null, EventArgs.Empty })));
            // AnswerMessageBox returns the box's text, so this also proves the box was the
            // password-change question before OK is pressed.
            Assert.Contains("change the AMI password", RunningApp.AnswerMessageBox(DialogResult.OK));
            // Waits for the flag that the confirmed change sets, so the password typed afterwards
            // reaches a box the program treats as being edited.
            RunningApp.WaitFor(() => RunningApp.Field<bool>(dialog, "asteriskPasswordChangeEnabled"), "the password box to open for editing");
        }

        private static void WaitForReconnect(int loginsBefore, string title)
        {
            // Both checks must pass. The new Login proves the program reconnected after the save,
            // and the title's ending shows which outcome the main window reported, such as
            // connected or reconnecting.
            RunningApp.WaitFor(() => LoginCount() > loginsBefore, "a new Login at the exchange");
            RunningApp.WaitFor(() => RunningApp.Form.Text.EndsWith(title), "the title to end with " + title);
        }

        [Fact]
        public void CrmTabSavesUrlStartOnCallSearchAndHistoryToTheJsonAndLogsInAgain()
        {
            RunningApp.Start();
            // Taken before the dialog opens, so that only logins caused by the save raise the
            // count.
            int logins = LoginCount();
            FrmSettings dialog = RunningApp.OpenSettings();

            // Covers the CRM tab's URL, start-on-call, search-by-phone and history size. The text
            // 250 must come back as the number MaxItems 250, not as a quoted string.
            EditAndSave(dialog, () =>
            {
                RunningApp.Field<TextBox>(dialog, "txtCRMURL").Text = "http://127.0.0.1/crm/?phone=";
                RunningApp.Field<CheckBox>(dialog, "chkEnCRM").Checked = true;
                RunningApp.Field<CheckBox>(dialog, "cbSearchPhone").Checked = true;
                RunningApp.Field<TextBox>(dialog, "txtHistoryItems").Text = "250";
            });

            WaitForReconnect(logins, "Connected to: 127.0.0.1 Ext:101");
            string json = Json();
            Assert.Contains("\"Url\":\"http://127.0.0.1/crm/?phone=\"", json);
            Assert.Contains("\"StartOnCall\":true", json);
            Assert.Contains("\"SearchPhones\":true", json);
            Assert.Contains("\"MaxItems\":250", json);
            // Untouched in the dialog, so the saved default stays.
            Assert.Contains("\"ShowContextMenu\":true", json);
        }

        [Fact]
        public void OutlookTabSavesTheContactFieldsAndAutoRefreshToTheJson()
        {
            RunningApp.Start();
            FrmSettings dialog = RunningApp.OpenSettings();

            EditAndSave(dialog, () =>
            {
                RunningApp.Field<CheckBox>(dialog, "cbCompany").Checked = true;
                RunningApp.Field<CheckBox>(dialog, "cbEmail").Checked = false;
                RunningApp.Field<CheckBox>(dialog, "cbOutlookAuto").Checked = false;
                RunningApp.Field<TextBox>(dialog, "tbOLRefreshTime").Text = "45";
            });

            // No reconnect is awaited here, so the dialog closing is the sign that Save has
            // finished writing the file.
            RunningApp.WaitFor(() => dialog.IsDisposed, "the settings dialog to close");
            // A single substring covers the last two contact fields and the AutoRefresh object
            // after them, so it also proves the order in which they are written.
            Assert.Contains("\"CompanyName\":true,\"Email\":false},\"AutoRefresh\":{\"Enabled\":false,\"Minutes\":45}", Json());
        }

        [Fact]
        public void OutlookTabWithNoDetailFieldTickedSavesTheDefaultFields()
        {
            // The start hook saves FullName off and CompanyName on before the program starts, so
            // the expected result cannot simply be the values that were already saved.
            RunningApp.Start(() =>
            {
                Settings.Default.showFullName = false;
                Settings.Default.showCompanyName = true;
                Settings.Default.Save();
            });
            FrmSettings dialog = RunningApp.OpenSettings();

            EditAndSave(dialog, () =>
            {
                // Clears every detail box except full name, which is already off from the start
                // hook, so no field at all is ticked on Save.
                foreach (string box in new[] { "cbNickName", "cbMobilePhone", "cbHomePhone", "cbHomePhone2", "cbWorkPhone", "cbWorkPhone2", "cbOtherPhone", "cbPrimaryPhone", "cbCompanyPhone", "cbCompany", "cbEmail" })
                {
                    RunningApp.Field<CheckBox>(dialog, box).Checked = false;
                }
            });

            RunningApp.WaitFor(() => dialog.IsDisposed, "the settings dialog to close");
            // The expected set is the fallback the program writes: FullName, Nickname,
            // MobilePhone, HomePhone, WorkPhone and Email are on, and the rest are off,
            // CompanyName included even though it was saved on.
            Assert.Contains("\"Fields\":{\"FullName\":true,\"Nickname\":true,\"MobilePhone\":true,\"HomePhone\":true,\"HomePhone2\":false,\"WorkPhone\":true,\"WorkPhone2\":false,"
                + "\"OtherPhone\":false,\"PrimaryPhone\":false,\"CompanyMainPhone\":false,\"CompanyName\":false,\"Email\":true}", Json());
        }

        [Fact]
        public void AsteriskTabSavesHostAndExtensionsToTheJsonAndThePasswordToTheStoreThatTheNextLoginUses()
        {
            RunningApp.Start();
            int logins = LoginCount();
            FrmSettings dialog = RunningApp.OpenSettings();

            // The change is confirmed first, so the password typed in the edits below is taken as
            // a new AMI password.
            BeginPasswordChange(dialog);
            EditAndSave(dialog, () =>
            {
                RunningApp.Field<CheckBox>(dialog, "chkUseLocalAsteriskHost").Checked = true;
                RunningApp.Field<TextBox>(dialog, "txtAsteriskHost").Text = "localhost";
                RunningApp.Field<CheckBox>(dialog, "chkEnExt").Checked = true;
                RunningApp.Field<TextBox>(dialog, "txtExt2").Text = "102";
                RunningApp.Field<TextBox>(dialog, "txtAsteriskPassword").Text = "typed-new-secret";
            });

            // The exchange knows only the old secret, so the login with the new one is refused.
            WaitForReconnect(logins, "Disconnected, reconnecting to localhost...");
            // A refused login leaves the connection flag false and the tray on its inactive icon.
            // Assert.Same passes only if GetResourceIcon hands back the very Icon object the tray
            // shows.
            Assert.False(RunningApp.Get<bool>("isAsteriskConnected"));
            Assert.Same(RunningApp.Call("GetResourceIcon", "Copy2CallTrayInactive"), RunningApp.Get<NotifyIcon>("astTrayNotify").Icon);
            string json = Json();
            // Ticking the local host box records the host's source mode as Local, next to the host
            // itself.
            Assert.Contains("\"Host\":\"localhost\",\"HostSourceMode\":\"Local\"", json);
            // The extensions list always has four slots: 101 as saved before, 102 typed into the
            // second box, and empty strings for the two boxes left blank.
            Assert.Contains("\"UseSettingsExtensions\":true,\"SourceMode\":\"Local\",\"Values\":[\"101\",\"102\",\"\",\"\"]", json);
            // The secret may live only in the protected store: it is absent from the JSON, and
            // AsteriskSecretStore reads back exactly what was typed.
            Assert.DoesNotContain("typed-new-secret", json);
            string stored;
            Assert.True(AsteriskSecretStore.TryReadPassword(out stored));
            Assert.Equal("typed-new-secret", stored);
        }

        [Fact]
        public void ABlankNewAmiPasswordIsRefusedAndNothingIsSaved()
        {
            RunningApp.Start();
            string secret;
            // Keeps the current secret so that the store can later be proved unchanged. The return
            // value is not checked, because only the final comparison matters.
            AsteriskSecretStore.TryReadPassword(out secret);
            FrmSettings dialog = RunningApp.OpenSettings();

            BeginPasswordChange(dialog);
            // The password box is opened but left empty while extension two changes, so the
            // refusal must also keep 102 out of the file.
            EditAndSave(dialog, () => RunningApp.Field<TextBox>(dialog, "txtExt2").Text = "102");

            // Instead of closing the dialog, the refused save shows this box, which must be
            // answered before the handler can end.
            Assert.Contains("AMI password was not changed", RunningApp.AnswerMessageBox(DialogResult.OK));
            // currentSettingsSaveTrace returning to null marks the end of the save handler, and
            // only after that is the dialog's state checked.
            RunningApp.WaitFor(() => RunningApp.Field<object>(dialog, "currentSettingsSaveTrace") == null, "the save handler to end");
            // The refused save leaves the dialog open and unanswered, to be corrected or cancelled;
            // two turns of the UI thread give a dialog that is closing the time to close.
            RunningApp.Ui(() => { });
            RunningApp.Ui(() => { });
            Assert.False(dialog.IsDisposed);
            Assert.True(dialog.Visible);
            Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
            // Cancel is the only way the dialog closes here. The file is read only after it has
            // closed, so nothing could still be writing it.
            dialog.Invoke(new Action(() => RunningApp.Field<Button>(dialog, "btnCancel").PerformClick()));
            RunningApp.WaitFor(() => dialog.IsDisposed, "the settings dialog to close");
            // Extension two is still empty, so the 102 from the refused save was never written.
            Assert.Contains("\"Values\":[\"101\",\"\",\"\",\"\"]", Json());
            string stored;
            Assert.True(AsteriskSecretStore.TryReadPassword(out stored));
            Assert.Equal(secret, stored);
        }
    }
}
