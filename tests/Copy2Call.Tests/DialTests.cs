/*
 * Dialling: every way a number reaches DialNumber ends as one Originate at the exchange for the
 * user's extension and the number; a number that can't be dialled, or a dial without the exchange,
 * is told in the tray balloon and sends nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Copy2Call.Tests
{
    [Collection("Copy2Call runtime folder")]
    public class DialTests
    {
        [Fact]
        public void DialRequestOverThePipeReachesTheExchangeAsOneOriginate()
        {
            RunningApp.Start();

            // The second launch hands the number over and ends (LaunchAgain waits for that).
            RunningApp.LaunchAgain("\"copy2call:555 0101\"");

            string line = RunningApp.WaitForOriginate("5550101");
            Assert.Contains("Channel=SIP/" + RunningApp.Extension + ",", line);
            Assert.Single(RunningApp.StandInLog(), l => l.Contains("action Originate"));
        }

        [Theory]
        [InlineData("555", "/dial", "555")]
        [InlineData("555", "/dial:555")]
        [InlineData("555", "copy2call:555")]
        [InlineData("555", "/dial", "\"copy2call:555?x\"")]
        [InlineData("555 0101", "-DIAL", "copy2call://dial/555%200101/#top")]
        [InlineData("", "/dial")]
        [InlineData("", "555")]
        public void DialArgumentsGiveTheNumber(string expected, params string[] args)
        {
            System.Type program = typeof(Copy2Call).Assembly.GetType("Copy2Call.Program");

            Assert.Equal(expected, RunningApp.InvokeStatic(program, "GetExternalDialNumber", new object[] { args }));
        }

        [Fact]
        public void NumberGivenAtStartIsDialledOnceAfterTheLogin()
        {
            RunningApp.Start(initialDialNumber: "5550111");

            Assert.Contains("Channel=SIP/" + RunningApp.Extension + ",", RunningApp.WaitForOriginate("5550111"));
            RunningApp.WaitFor(() => RunningApp.History("5550111").Length == 1, "the history entry of the call");
            Assert.Single(RunningApp.StandInLog(), l => l.Contains("action Originate") && l.Contains("Exten=5550111,"));
        }

        [Fact]
        public void CtrlCTwiceDialsTheCopiedNumber()
        {
            RunningApp.Start();

            CopyTwice("Call me on 03-555-0122 please");

            Assert.Contains("Channel=SIP/" + RunningApp.Extension + ",", RunningApp.WaitForOriginate("035550122"));
        }

        [Fact]
        public void ExtensionButtonChoosesTheChannelOfTheDial()
        {
            RunningApp.Start(() =>
            {
                AsteriskSettingsFile file = AsteriskSettingsFileStore.LoadOrCreate();
                file.UseSettingsExtensions = true;
                file.SetExtensionValues(new List<string> { "101", "102" });
                AsteriskSettingsFileStore.Save(file, "test-setup");
            });
            RadioButton second = RunningApp.Get<RadioButton>("rbExt2");
            Assert.Equal("102", second.Text);

            RunningApp.Ui(() => second.Checked = true);
            RunningApp.SendPipeMessage("5550133");

            Assert.Contains("Channel=SIP/102,", RunningApp.WaitForOriginate("5550133"));
            Assert.Contains("Ext:102", RunningApp.Form.Text);

            RunningApp.Ui(() => RunningApp.Get<RadioButton>("rbExt").Checked = true);
            RunningApp.SendPipeMessage("5550134");

            Assert.Contains("Channel=SIP/101,", RunningApp.WaitForOriginate("5550134"));
        }

        [Fact]
        public void InvalidNumberShowsABalloonAndIsNotSent()
        {
            RunningApp.Start();
            List<string> balloons = RunningApp.RecordBalloons();

            RunningApp.SendPipeMessage("12");

            RunningApp.WaitFor(() => RunningApp.Shown(balloons, "Not a valid phone number"), "the invalid number balloon");
            RunningApp.SendPipeMessage("5550155");
            RunningApp.WaitForOriginate("5550155");
            Assert.DoesNotContain(RunningApp.StandInLog(), l => l.Contains("action Originate") && l.Contains("Exten=12,"));
        }

        [Fact]
        public void DialWithoutTheExchangeShowsABalloonAndLogsNoCall()
        {
            RunningApp.Start();
            List<string> balloons = RunningApp.RecordBalloons();
            RunningApp.StopStandIn();
            RunningApp.WaitFor(() => !RunningApp.Get<bool>("isAsteriskConnected"), "the lost link");

            CopyTwice("5550166");

            RunningApp.WaitFor(() => RunningApp.Shown(balloons, "Asterisk is not connected"), "the not connected balloon");
            Assert.Empty(RunningApp.History("5550166"));
        }


        /// <summary>
        /// Ctrl+C twice as the key hook reports it, the application copying the text on the first
        /// press; the program checks the clipboard a moment later.
        /// </summary>
        private static void CopyTwice(string copiedText)
        {
            RunningApp.Ui(() =>
            {
                Clipboard.SetText("text before the copy");
                HookKey("KeyDown", Keys.ControlKey | Keys.Control);
                HookKey("KeyDown", Keys.C | Keys.Control);
                Clipboard.SetText(copiedText);
                HookKey("KeyUp", Keys.C | Keys.Control);
                HookKey("KeyDown", Keys.C | Keys.Control);
                HookKey("KeyUp", Keys.C | Keys.Control);
                HookKey("KeyUp", Keys.ControlKey);
            });
        }

        /// <summary>Raises an event of the program's key hook to its subscribers.</summary>
        private static void HookKey(string hookEvent, Keys keys)
        {
            object hook = RunningApp.Get<object>("m_GlobalHook");
            var handlers = (KeyEventHandler)hook.GetType().GetField(hookEvent, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hook);
            handlers(hook, new KeyEventArgs(keys));
        }
    }
}
