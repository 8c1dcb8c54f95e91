/*
 * The main window and the windows it opens, driven through the handlers the user reaches: the tray
 * icon and its menu, the command-line switches and the shutdown pipe message, the contacts grid
 * from the contacts.dat cache with its search, dialling and names of incoming calls, the call
 * history with its filters, search and redial, and the help and terms windows of the settings
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Copy2Call.Properties;
using Microsoft.Win32;
using Xunit;

namespace Copy2Call.Tests
{
    /// <summary>
    /// Shares the runtime folder collection, so these tests never run alongside the other tests of
    /// the running program.
    /// </summary>
    [Collection("Copy2Call runtime folder")]
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// Covers every kind of member, so the tests can reach private handlers and properties and
        /// the protected OnCellDoubleClick of DataGridView.
        /// </summary>
        private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// The Program type is looked up by its full name in the program's assembly, and its static
        /// argument rules and Main are then called by reflection.
        /// </summary>
        private static readonly Type ProgramType = typeof(Copy2Call).Assembly.GetType("Copy2Call.Program");

        /// <summary>
        /// Closes the settings, help and terms windows a test opened, newest first, each before the
        /// next, so that the program is back in its own message loop when the next test stops it.
        /// </summary>
        public void Dispose()
        {
            // ToList copies the matching windows first, because each close removes a window from
            // OpenForms while the loop runs.
            foreach (Form window in Application.OpenForms.Cast<Form>().Where(f => f is FrmSettings || f is Copy2CallHelpForm || f is Termofuse).Reverse().ToList())
            {
                // Close is posted to the window's own thread. The wait holds until the window has
                // left OpenForms, so each window is gone before the next one is closed.
                window.BeginInvoke(new Action(window.Close));
                RunningApp.WaitFor(() => !Application.OpenForms.Cast<Form>().Contains(window), "the window " + window.GetType().Name + " to close");
            }
        }

        private static string DataFolder
        {
            // The folder the program reads contacts.dat and history2.csv from, so the test files
            // are written there before the start.
            get { return (string)typeof(Copy2Call).GetProperty("AppHistoryPath", AnyMember).GetValue(null); }
        }

        /// <summary>A left click on the tray icon, through the icon's MouseClick handler.</summary>
        private static void ClickTray()
        {
            // A left button, one click, position zero and no wheel movement, passed straight to
            // the private handler.
            RunningApp.Call("astTrayNotify_MouseClick", RunningApp.Get<NotifyIcon>("astTrayNotify"), new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        }

        private static void Click(string button)
        {
            RunningApp.Ui(() => RunningApp.Get<Button>(button).PerformClick());
        }

        private static List<string> Column(string grid, string column)
        {
            var values = new List<string>();
            // Rows are read on the UI thread, and Convert.ToString turns a null cell into an empty
            // string, so blank cells compare as "".
            RunningApp.Ui(() => values.AddRange(RunningApp.Get<DataGridView>(grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value))));
            return values;
        }

        /// <summary>Outlook contacts on, with one used account.</summary>
        private static void WithOutlookAccount()
        {
            Settings.Default.useOutlook = true;
            Settings.Default.outlookUseOutlookSourceMode = "Local";
            Settings.Default.usedAccounts.Add("user@example.com");
            Settings.Default.Save();
        }

        /// <summary>Outlook contacts on, one used account, and the contacts.dat cache the program reads at start.</summary>
        private static void WithContactsCache()
        {
            WithOutlookAccount();
            // Two contacts: the first has a dashed mobile number and an email, the second has a
            // company and a spaced mobile number, so searches and dialling meet both number
            // formats.
            var contacts = new List<OutlookDirectoryEntry>
            {
                new OutlookDirectoryEntry { FullName = "Alice Archer", MobileTelephoneNumber = "555-0101", Email = "alice@example.com" },
                new OutlookDirectoryEntry { FullName = "Bob Baker", CompanyName = "Baker Ltd", MobileTelephoneNumber = "555 0202" }
            };
            Directory.CreateDirectory(DataFolder);
            using (Stream file = File.Create(Path.Combine(DataFolder, "contacts.dat")))
            {
                // BinaryFormatter writes the list in the form the program deserialises from
                // contacts.dat at start.
                new BinaryFormatter().Serialize(file, contacts);
            }
        }

        /// <summary>One call of each kind in history2.csv, newest first.</summary>
        private static void WithHistory()
        {
            Directory.CreateDirectory(DataFolder);
            // Each row holds the number, a name that spells out its kind, two empty fields, a
            // time, the direction, and True when the call was answered. There is one row for each
            // of the four kinds.
            File.WriteAllText(Path.Combine(DataFolder, "history2.csv"),
                "\"5550001\",\"Out Answered\",\"\",\"\",\"2024-01-04 10:00:00\",\"Out\",\"True\"\r\n" +
                "\"5550002\",\"Out Missed\",\"\",\"\",\"2024-01-03 10:00:00\",\"Out\",\"False\"\r\n" +
                "\"5550003\",\"In Answered\",\"\",\"\",\"2024-01-02 10:00:00\",\"In\",\"True\"\r\n" +
                "\"5550004\",\"In Missed\",\"\",\"\",\"2024-01-01 10:00:00\",\"In\",\"False\"\r\n", new UTF8Encoding(false));
        }

        private static void WaitForContacts()
        {
            // Two is the number of contacts in the cache, so reaching it means the grid has loaded
            // all of them.
            RunningApp.WaitFor(() => Column("outlookGridView", "FullName").Count == 2, "the cached contacts in the grid");
        }

        /// <summary>Double-clicks a cell as the grid raises it, through the handler the designer wires.</summary>
        private static void DoubleClickCell(string grid, string column, int row)
        {
            RunningApp.Ui(() =>
            {
                DataGridView view = RunningApp.Get<DataGridView>(grid);
                // Calling OnCellDoubleClick raises CellDoubleClick as the grid itself would, so
                // the designer-wired handler runs with that column's index and row.
                typeof(DataGridView).GetMethod("OnCellDoubleClick", AnyMember).Invoke(view, new object[] { new DataGridViewCellEventArgs(view.Columns[column].Index, row) });
            });
        }

        private static void ShowHistoryTab()
        {
            // The tray click shows the hidden window, and then the tab button switches it to the
            // history grid.
            ClickTray();
            Click("btnHistoryTab");
        }

        [Fact]
        public void LeftClickOnTheTrayIconShowsTheHiddenWindowAndHidesTheShownOne()
        {
            Copy2Call form = RunningApp.Start(() => { });
            Assert.False(form.Visible);

            ClickTray();
            Assert.True(form.Visible);

            ClickTray();
            Assert.False(form.Visible);
        }

        [Fact]
        public void ExitFromTheTrayMenuEndsTheProgram()
        {
            Copy2Call form = RunningApp.Start();

            // Exit is clicked on the UI thread. WaitForExit then shows that the program's loop
            // ended, and the form check shows that the window was disposed.
            RunningApp.Ui(() => RunningApp.Get<ToolStripMenuItem>("exitToolStripMenuItem").PerformClick());

            Assert.True(RunningApp.WaitForExit());
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void ShutdownMessageOverThePipeEndsTheRunningInstance()
        {
            Copy2Call form = RunningApp.Start();

            // Exit code 0: the running instance took the command.
            Assert.Equal(0, RunningApp.LaunchAgain("/shutdown").ExitCode);

            Assert.True(RunningApp.WaitForExit());
            Assert.True(form.IsDisposed);
        }

        [Theory]
        [InlineData("IsShutdownArgument", " /SHUTDOWN ", true)]
        [InlineData("IsShutdownArgument", "/dial|/shutdown", false)]
        [InlineData("IsHelpArgument", "-H", false)]
        [InlineData("IsConfigMigrateArgument", "/migrate-config", true)]
        [InlineData("IsConfigMigrateArgument", "/config-dry-run", false)]
        [InlineData("IsConfigDryRunArgument", " ", false)]
        public void SwitchesAreRecognisedOnlyAsTheFirstArgument(string rule, string argsLine, bool expected)
        {
            // Each case is split on | into an argument array, so /dial|/shutdown puts /shutdown
            // second, where it must not be recognised.
            string[] args = argsLine.Split('|');
            // IsHelpArgument takes a single string and the other rules take the whole array. The
            // cast to object keeps the array as one argument inside the object array passed to the
            // call.
            object argument = rule == "IsHelpArgument" ? (object)args[0] : args;

            // From the cases: " /SHUTDOWN " counts, so the rule ignores surrounding spaces and
            // letter case, while "-H" is not a help switch and a blank argument is no dry run.
            Assert.Equal(expected, (bool)RunningApp.InvokeStatic(ProgramType, rule, new[] { argument }));
        }

        [Fact]
        public void HelpSwitchShowsTheUsageBoxAndReturns()
        {
            // The running instance is stopped first, so Main runs as a fresh start.
            RunningApp.Stop();
            // Main runs on its own STA thread, which Windows Forms needs for its message box, and
            // this leaves the test thread free to answer the usage box.
            var main = new Thread(() => RunningApp.InvokeStatic(ProgramType, "Main", new object[] { new[] { "/help" } }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();

            string usage = RunningApp.AnswerMessageBox(DialogResult.OK);

            // Join within 15 seconds proves that Main returned once the box was closed, rather
            // than going on to run the program.
            Assert.True(main.Join(15000));
            Assert.Contains("/shutdown", usage);
            Assert.Contains("/config-dry-run", usage);
        }

        [Fact]
        public void DelaySwitchHoldsTheWindowDisabledForItsSecondsBeforeOutlookIsRead()
        {
            const string profiles = @"Software\Microsoft\Office\16.0\Outlook\Profiles";
            // The Outlook profiles key is created by the start hook and always deleted in finally,
            // so the registry is left as it was found.
            try
            {
                Copy2Call form = RunningApp.Start(() =>
                {
                    WithOutlookAccount();
                    Registry.CurrentUser.CreateSubKey(profiles + @"\Outlook").Dispose();
                }, args: new[] { "-d", "2" });

                ClickTray();
                // The delay starts after the tray click shows the window. The stopwatch starts
                // only once the window is seen disabled, so it measures the disabled span alone.
                RunningApp.WaitFor(() => !form.Enabled, "the window to be disabled for the delay");
                Stopwatch disabled = Stopwatch.StartNew();
                RunningApp.WaitFor(() => form.Enabled, "the window to be enabled after the delay");

                // With -d 2, a span between 1800 and 10000 ms passes. The lower bound allows for
                // polling granularity, and the upper bound catches a delay that never ends.
                Assert.InRange(disabled.ElapsedMilliseconds, 1800, 10000);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(profiles, false);
            }
        }

        [Fact]
        public void OtherFirstArgumentShowsTheUsageBoxAndTheProgramStillStarts()
        {
            string usage = null;
            // The usage box appears while Start is still running, so it has to be answered from a
            // second thread started beforehand.
            var answer = new Thread(() => usage = RunningApp.AnswerMessageBox(DialogResult.OK));
            answer.Start();

            Copy2Call form = RunningApp.Start(() => { }, args: new[] { "-x" });

            Assert.True(answer.Join(15000));
            Assert.Contains("-delay", usage);
            // The usage box did not stop the start: the window still exists after it was answered.
            Assert.False(form.IsDisposed);
        }

        [Fact]
        public void ContactsFromTheCacheFillTheGridAndNameIncomingCalls()
        {
            RunningApp.Start(WithContactsCache);

            WaitForContacts();

            Assert.Equal(new[] { "Alice Archer", "Bob Baker" }, Column("outlookGridView", "FullName"));
            Assert.Equal(new[] { "555-0101", "555 0202" }, Column("outlookGridView", "MobileTelephoneNumber"));

            // A contact with a company but no company or business number is named as a person.
            List<string> balloons = RunningApp.RecordBalloons();
            // The command reports a missed incoming call from 5550202. Its digits equal the spaced
            // number 555 0202 of the second contact, so the balloon must carry that contact's
            // name.
            RunningApp.Control("incoming 101 5550202 Bob missed");
            RunningApp.WaitFor(() => RunningApp.Shown(balloons, "Incoming call from 5550202 (Bob Baker)"), "the contact's name in the incoming call balloon");
        }

        [Fact]
        public void ContactsSearchKeepsOnlyTheMatchingContacts()
        {
            RunningApp.Start(WithContactsCache);
            WaitForContacts();

            // A lowercase term still selects only the second contact, so the name search ignores
            // case.
            RunningApp.Ui(() => RunningApp.Get<TextBox>("outlookSearchTextBox").Text = "baker");

            Assert.Equal(new[] { "Bob Baker" }, Column("outlookGridView", "FullName"));
        }

        [Fact]
        public void ContactsSearchByPhoneMatchesTheDigitsWhateverTheirFormat()
        {
            RunningApp.Start(() => { WithContactsCache(); Settings.Default.searchPhones = true; Settings.Default.Save(); });
            WaitForContacts();

            // Brackets, spaces and dashes are dropped from the term, leaving 5550202, which equals
            // the digits of 555 0202.
            RunningApp.Ui(() => RunningApp.Get<TextBox>("outlookSearchTextBox").Text = "(555) 02-02");

            Assert.Equal(new[] { "Bob Baker" }, Column("outlookGridView", "FullName"));
        }

        [Fact]
        public void DoubleClickOnAContactsPhoneDialsItAsOneOriginate()
        {
            RunningApp.Start(WithContactsCache);
            WaitForContacts();

            DoubleClickCell("outlookGridView", "MobileTelephoneNumber", 0);

            // WaitForOriginate returns the logged Originate line, whose channel must be SIP/
            // followed by the program's extension.
            string line = RunningApp.WaitForOriginate("5550101");
            Assert.Contains("Channel=SIP/" + RunningApp.Extension + ",", line);
            // Single proves that one double click sends exactly one Originate with the dashes
            // removed from the number.
            Assert.Single(RunningApp.StandInLog(), l => l.Contains("action Originate") && l.Contains("Exten=5550101,"));
        }

        [Fact]
        public void DoubleClickOnANameOrABlankPhoneDialsNothing()
        {
            RunningApp.Start(WithContactsCache);
            WaitForContacts();

            DoubleClickCell("outlookGridView", "FullName", 0);
            DoubleClickCell("outlookGridView", "HomeTelephoneNumber", 0);

            // pendingOutgoingCall stays null, so neither the name cell nor the blank home number
            // cell started a call.
            Assert.Null(RunningApp.Get<object>("pendingOutgoingCall"));
        }

        [Fact]
        public void FilterButtonsShowOnlyTheCallsOfTheirKind()
        {
            RunningApp.Start(WithHistory);
            ShowHistoryTab();

            // The filters toggle and combine: Answered gives 5550001 and 5550003, Incoming narrows
            // that to 5550003, and Missed then replaces Answered, giving 5550004. Outgoing
            // replaces Incoming, giving 5550002, and clicking Outgoing and Missed again clears
            // both filters, so all 4 rows return.
            Click("btnH_Answered");
            Assert.Equal(new[] { "5550001", "5550003" }, Column("historyGridView", "PhoneNum"));
            Click("btnH_Incoming");
            Assert.Equal(new[] { "5550003" }, Column("historyGridView", "PhoneNum"));
            Click("btnH_Missed");
            Assert.Equal(new[] { "5550004" }, Column("historyGridView", "PhoneNum"));
            Click("btnH_Outgoing");
            Assert.Equal(new[] { "5550002" }, Column("historyGridView", "PhoneNum"));
            Click("btnH_Outgoing");
            Click("btnH_Missed");
            Assert.Equal(4, Column("historyGridView", "PhoneNum").Count);
        }

        [Fact]
        public void HistorySearchMatchesNameOrTheDigitsOfTheNumber()
        {
            RunningApp.Start(WithHistory);

            // "in missed" matches the name of the fourth row regardless of case, while "0002"
            // matches only the digits of 5550002.
            RunningApp.Ui(() => RunningApp.Get<TextBox>("historySearchTextBox").Text = "in missed");
            Assert.Equal(new[] { "5550004" }, Column("historyGridView", "PhoneNum"));
            RunningApp.Ui(() => RunningApp.Get<TextBox>("historySearchTextBox").Text = "0002");
            Assert.Equal(new[] { "5550002" }, Column("historyGridView", "PhoneNum"));
        }

        [Fact]
        public void RedialFromTheHistoryMenuDialsTheSelectedRow()
        {
            RunningApp.Start(WithHistory);

            RunningApp.Ui(() =>
            {
                DataGridView grid = RunningApp.Get<DataGridView>("historyGridView");
                // Rows are newest first, so row 2 is 5550003, the number the redial must dial.
                grid.CurrentCell = grid.Rows[2].Cells["PhoneNum"];
                RunningApp.Get<ToolStripMenuItem>("menuItemRedial").PerformClick();
            });

            RunningApp.WaitForOriginate("5550003");
        }

        /// <summary>
        /// Waits for a window of the program to finish creating its handle, its Load included:
        /// before that, Mono runs the window's Invoke on the calling thread.
        /// </summary>
        private static T WaitForWindow<T>() where T : Form
        {
            T window = null;
            // InvokeRequired is true on this thread only once the window has a handle, so this
            // waits until Invoke really runs on the window's thread.
            RunningApp.WaitFor(() => (window = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.InvokeRequired)) != null, "the window " + typeof(T).Name);
            return window;
        }

        private static FrmSettings OpenSettings()
        {
            RunningApp.Start();
            return RunningApp.OpenSettings();
        }

        private static Copy2CallHelpForm OpenHelp()
        {
            FrmSettings settings = OpenSettings();
            // The click is posted, so that if the help window runs its own loop it cannot block
            // the test thread.
            settings.BeginInvoke(new Action(() => RunningApp.Field<Button>(settings, "btnHelp").PerformClick()));
            return WaitForWindow<Copy2CallHelpForm>();
        }

        [Fact]
        public void HelpWindowSearchSelectsTheTextFound()
        {
            Copy2CallHelpForm help = OpenHelp();
            string selected = null;

            help.Invoke(new Action(() =>
            {
                // The term is lowercase while the selection comes back in capitals, so the search
                // ignores case and selects the text as the help writes it.
                RunningApp.Field<TextBox>(help, "txtFind").Text = "a_c2c_ext";
                RunningApp.Field<Button>(help, "btnFind").PerformClick();
                selected = RunningApp.Field<RichTextBox>(help, "txtHelp").SelectedText;
            }));

            Assert.Equal("A_C2C_EXT", selected);
        }

        [Fact]
        public void HelpWindowSearchForMissingTextSaysSo()
        {
            Copy2CallHelpForm help = OpenHelp();

            help.BeginInvoke(new Action(() =>
            {
                RunningApp.Field<TextBox>(help, "txtFind").Text = "no such words here";
                RunningApp.Field<Button>(help, "btnFind").PerformClick();
            }));

            // The whole text of the box, compared exactly.
            Assert.Equal("Text was not found.", RunningApp.AnswerMessageBox(DialogResult.OK));
        }

        [Fact]
        public void TermsButtonOpensTheTermsWindowWithItsText()
        {
            FrmSettings settings = OpenSettings();

            settings.Invoke(new Action(() => RunningApp.Field<Button>(settings, "btnTerm").PerformClick()));
            Termofuse terms = WaitForWindow<Termofuse>();

            string text = null;
            // The terms window holds exactly one TextBox, and its text must be the TermsOfUse
            // resource unchanged.
            terms.Invoke(new Action(() => text = terms.Controls.OfType<TextBox>().Single().Text));
            Assert.False(string.IsNullOrWhiteSpace(text));
            Assert.Equal(Resources.TermsOfUse, text);
        }
    }
}
