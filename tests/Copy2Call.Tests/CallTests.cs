/*
 * Calls over the exchange: the stand-in plays outgoing and incoming calls as the exchange's
 * events, and the program keeps one history entry a call of the user's extension, tells an
 * incoming call in the tray balloon and the CRM, ignores other extensions and follows the link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Copy2Call.Tests
{
    [Collection("Copy2Call runtime folder")]
    public class CallTests
    {
        [Fact]
        public void OutgoingCallsLeaveOneEntryWithTheirAnswer()
        {
            RunningApp.Start();

            foreach (string[] call in new[] { new[] { "busy", "5550201" }, new[] { "noanswer", "5550202" }, new[] { "answered", "5550203" } })
            {
                RunningApp.Control("outcome " + call[0]);
                RunningApp.SendPipeMessage(call[1]);
                RunningApp.WaitFor(() => RunningApp.History(call[1]).Any(), "the history entry of " + call[1]);
            }

            // Entries lists newest first, so the last number dialled, 5550203, leads, and only the
            // answered call shows True.
            Assert.Equal(new[] { "5550203 Out True", "5550202 Out False", "5550201 Out False" }, Entries("555020"));
        }

        [Fact]
        public void IncomingCallsLeaveOneEntryWithTheirAnswer()
        {
            RunningApp.Start();

            // Extension 101 is the user's extension, the one the title later reports as "Ext:101".
            RunningApp.Control("incoming 101 5559876 Alice answered");
            RunningApp.WaitFor(() => RunningApp.History("5559876").Any(), "the answered call's entry");
            RunningApp.Control("incoming 101 5559877 Bob missed");
            RunningApp.WaitFor(() => RunningApp.History("5559877").Any(), "the missed call's entry");

            // Incoming entries also carry the caller name, which outgoing entries here leave
            // empty.
            Assert.Equal(new[] { "5559877 In False Bob", "5559876 In True Alice" }, Entries("555987"));
        }

        [Fact]
        public void IncomingCallShowsTheBalloonAndOpensTheCrmWithTheCallerNumberUnlessExcepted()
        {
            string crm = Path.Combine(Path.GetTempPath(), "c2c-crm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(crm);
            string script = Path.Combine(crm, "crm.sh");
            // The script appends its arguments as one line to launched.txt beside itself, so that
            // file records every CRM launch.
            File.WriteAllText(script, "echo \"$@\" >> \"$(dirname \"$0\")/launched.txt\"\n");
            try
            {
                RunningApp.Start(() =>
                {
                    Properties.Settings.Default.Reload();
                    // The {callerid-number} placeholder should become the caller's number, so the
                    // launch for 5559876 writes "5559876\n".
                    Properties.Settings.Default.CRMURL = "/bin/sh, " + script + " {callerid-number}";
                    Properties.Settings.Default.startCRM = true;
                    // 5559870 is excepted, so its call must launch nothing and the file must hold
                    // exactly one line.
                    Properties.Settings.Default.disableCRMphone = "5559870";
                    Properties.Settings.Default.Save();
                });
                List<string> balloons = RunningApp.RecordBalloons();

                // The excepted call rings first, so any launch for it would already be in the file
                // when the second call's line is checked.
                RunningApp.Control("incoming 101 5559870 Office missed");
                RunningApp.Control("incoming 101 5559876 Alice answered");

                RunningApp.WaitFor(() => RunningApp.Shown(balloons, "Incoming Call: Incoming call from 5559876"), "the incoming call balloon");
                string launched = Path.Combine(crm, "launched.txt");
                RunningApp.WaitFor(() => File.Exists(launched) && File.ReadAllText(launched) == "5559876\n", "the CRM launch");
            }
            finally
            {
                // The temporary folder is removed even when a WaitFor times out.
                Directory.Delete(crm, true);
            }
        }

        [Fact]
        public void CallsOfAnotherExtensionAreIgnored()
        {
            RunningApp.Start();
            List<string> balloons = RunningApp.RecordBalloons();

            // Extension 102 is not the user's, so this call must leave no entry and no balloon.
            RunningApp.Control("incoming 102 5550301 Carol missed");
            RunningApp.Control("incoming 101 5550302 Dave missed");

            RunningApp.WaitFor(() => RunningApp.History("5550302").Any(), "the entry of the call to this extension");
            Assert.Empty(RunningApp.History("5550301"));
            Assert.True(RunningApp.Shown(balloons, "5550302"));
            Assert.False(RunningApp.Shown(balloons, "5550301"));
        }

        [Fact]
        public void DroppedExchangeShowsInTitleAndTrayUntilTheProgramLogsInAgain()
        {
            RunningApp.Start();
            var states = new List<string>();
            // The handler records the tray icon with each title change, telling the icons apart by
            // reference against those GetResourceIcon returns.
            RunningApp.Ui(() => RunningApp.Form.TextChanged += (s, e) =>
            {
                Icon tray = RunningApp.Get<NotifyIcon>("astTrayNotify").Icon;
                string icon = ReferenceEquals(tray, RunningApp.Call("GetResourceIcon", "Copy2CallTrayInactive")) ? "inactive" : ReferenceEquals(tray, RunningApp.Call("GetResourceIcon", "Copy2CallTrayDarkBlueBold")) ? "active" : "other";
                // The lock is needed because the handler adds from the UI thread while Recorded
                // reads from the test thread.
                lock (states) states.Add(icon + " " + RunningApp.Form.Text);
            });

            RunningApp.Control("drop");

            // Once the login again is seen, the earlier "Disconnected" state is checked for the
            // inactive icon.
            RunningApp.WaitFor(() => Recorded(states, "Connected to: 127.0.0.1 Ext:101") != null, "the login again");
            Assert.Matches("^inactive .*Disconnected, reconnecting to 127.0.0.1\\.\\.\\.$", Recorded(states, "Disconnected"));
            Assert.StartsWith("active ", Recorded(states, "Connected to:"));
        }

        private static string Recorded(List<string> states, string text)
        {
            lock (states) return states.FirstOrDefault(s => s.Contains(text));
        }


        /// <summary>"number type answered name" of the entries whose number starts so, newest first.</summary>
        private static string[] Entries(string numberStart)
        {
            string[] entries = null;
            // Trim drops the trailing space of an entry without a name, turning "5550203 Out True
            // " into "5550203 Out True".
            RunningApp.Ui(() => entries = RunningApp.Get<List<HistoryDirectoryEntry>>("LocalHistory").Where(h => h.PhoneNum.StartsWith(numberStart))
                .Select(h => (h.PhoneNum + " " + h.CallType + " " + h.IsAnswered + " " + h.Name).Trim()).ToArray());
            return entries;
        }
    }
}
