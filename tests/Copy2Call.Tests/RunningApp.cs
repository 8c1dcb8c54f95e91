/*
 * Test helper: the main program as Program.Main starts it, in this process, against the stand-in
 * exchange (stubs/AsteriskStandIn) on a free loopback port. One instance at a time: each Start
 * stops the running one and begins anew. Tests that use it sit in the
 * "Copy2Call runtime folder" collection, and test parallelization is off, so nothing else touches
 * the runtime folder, the environment or Properties.Settings while it runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Copy2Call.Tests
{
    /// <summary>The tests that share the runtime folder; at their end the program and the stand-in stop.</summary>
    [CollectionDefinition("Copy2Call runtime folder")]
    public class RuntimeFolderCollection : ICollectionFixture<RuntimeFolderCollection.Lifetime>
    {
        public sealed class Lifetime : IDisposable
        {
            public void Dispose()
            {
                RunningApp.Stop();
                RunningApp.StopStandIn();
            }
        }
    }

    internal static class RunningApp
    {
        public const string Extension = "101";
        private static Process standIn;
        private static readonly List<string> standInLog = new List<string>();
        private static int controlPort;
        private static Thread uiThread;

        /// <summary>The running main form, or null.</summary>
        public static Copy2Call Form { get; private set; }

        /// <summary>
        /// Stops a running instance, starts the stand-in exchange and a new instance of the program,
        /// and waits until the program is logged in. Before the start, the runtime folder is emptied
        /// and the given setup runs on the fresh configuration.
        /// </summary>
        public static Copy2Call Start(Action setup = null, string[] args = null, string initialDialNumber = null)
        {
            // Now and then an instance started after others in this one process is logged in
            // without its form hearing of it; such a start is made once more.
            try
            {
                return StartNew(setup, args, initialDialNumber);
            }
            catch (TimeoutException)
            {
                return StartNew(setup, args, initialDialNumber);
            }
        }

        private static Copy2Call StartNew(Action setup, string[] args, string initialDialNumber)
        {
            Stop();
            // The first line of Program.Main.
            MonoAppSettingsShim.Install();
            // xunit loads a shadow copy of Copy2Call.exe; Mono looks for the user32 stand-in
            // (libuser32.so, mapped in its .config) beside that copy.
            string nativeStandIn = Path.Combine(Path.GetDirectoryName(typeof(Copy2Call).Assembly.Location), "libuser32.so");
            if (!File.Exists(nativeStandIn)) File.Copy(ProcessRun.BuiltFile("libuser32.so"), nativeStandIn);
            string root = UnifiedConfigService.RuntimeRoot;
            Assert.StartsWith(Path.GetTempPath(), root);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            UnifiedConfigService.ResetCacheForTests();
            Properties.Settings.Default.Reload();
            string secret = Guid.NewGuid().ToString("N");
            StartStandIn(secret);

            Environment.SetEnvironmentVariable("A_C2C_IP", "127.0.0.1");
            Environment.SetEnvironmentVariable("A_C2C_EXT", Extension);
            Environment.SetEnvironmentVariable("COPY2CALL_DISABLE_SELF_RELOCATION_FOR_TEST", "1");
            // Mono has no COM: the emulated Outlook key without profiles, as the start script seeds it.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook").Dispose();
            UnifiedConfigService.RunMigrationCommand(Properties.Settings.Default.Properties);
            AsteriskSettingsFile file = AsteriskSettingsFileStore.LoadOrCreate();
            file.Port = standInPort;
            AsteriskSettingsFileStore.Save(file, "test-setup");
            AsteriskSecretStore.SavePassword(secret);
            // No update source: the automatic check at start must not reach out of this machine.
            UpdateConfigSection update = UnifiedConfigService.LoadUpdateSettings();
            update.Url = string.Empty;
            update.Sources.Clear();
            UnifiedConfigService.SaveUpdateSettings(update, "test-setup");
            setup?.Invoke();

            // Program.Main's own start, past its single-instance check: the application context
            // builds the form, hides it to the tray and runs the pipe server.
            Type contextType = typeof(Copy2Call).Assembly.GetType("Copy2Call.Program+Copy2CallApplicationContext");
            var started = new ManualResetEvent(false);
            Exception failure = null;
            uiThread = new Thread(() =>
            {
                ApplicationContext context;
                try
                {
                    context = (ApplicationContext)Activator.CreateInstance(contextType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { args ?? new string[0], initialDialNumber ?? string.Empty }, null);
                    Form = (Copy2Call)contextType.GetField("mainForm", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
                }
                catch (Exception ex)
                {
                    failure = ex;
                    return;
                }
                finally
                {
                    started.Set();
                }

                // Under Mono, ExitThread posts its quit message to the first UI thread only; one
                // posted to a window of this thread ends this loop as well.
                IntPtr quitTarget = new Control().Handle;
                context.ThreadExit += (s, e) => PostQuit(quitTarget);
                Application.Run(context);
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            started.WaitOne(30000);
            if (failure != null) throw failure;
            WaitFor(() => Get<bool>("isAsteriskConnected"), "the login to the stand-in exchange");
            return Form;
        }

        /// <summary>Closes the program as its Exit menu does and waits for its message loop to end.</summary>
        public static void Stop()
        {
            if (Form != null && !Form.IsDisposed)
            {
                // BeginInvoke: a test that failed with a dialog still open must not hang the run.
                try { Form.BeginInvoke(new Action(() => Call("RequestApplicationShutdown"))); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
            }

            Ended(15000);
            uiThread = null;
            Form = null;
        }

        /// <summary>Waits for the program's message loop to end by itself.</summary>
        public static bool WaitForExit(int milliseconds = 15000)
        {
            bool ended = Ended(milliseconds);
            if (ended) { uiThread = null; Form = null; }
            return ended;
        }

        /// <summary>
        /// Waits until the message loop has ended or the form is disposed. Under Mono, ExitThread ends
        /// only the first UI thread's loop; a later one's outlives its closed and disposed form.
        /// </summary>
        private static bool Ended(int milliseconds)
        {
            Copy2Call form = Form;
            var watch = Stopwatch.StartNew();
            while (uiThread != null && uiThread.IsAlive && (form == null || !form.IsDisposed))
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }

            return true;
        }

        private static int standInPort;

        public static void StopStandIn()
        {
            if (standIn != null && !standIn.HasExited) standIn.Kill();
        }

        private static void StartStandIn(string secret)
        {
            StopStandIn();
            lock (standInLog) standInLog.Clear();
            standInPort = FreePort();
            controlPort = FreePort();
            var psi = new ProcessStartInfo("mono", "\"" + ProcessRun.BuiltFile("AsteriskStandIn.exe") + "\" --user copy2call --secret " + secret
                + " --port " + standInPort + " --control-port " + controlPort + " --delay 100")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            standIn = Process.Start(psi);
            standIn.StandardInput.Close();
            standIn.OutputDataReceived += (s, e) => { if (e.Data != null) lock (standInLog) standInLog.Add(e.Data); };
            standIn.BeginOutputReadLine();
            // The port tells this stand-in's line from an earlier one's.
            WaitFor(() => { lock (standInLog) return standInLog.Any(l => l.Contains("listening on 127.0.0.1:" + standInPort + ",")); }, "the stand-in exchange");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The stand-in's log lines of the actions it received.</summary>
        public static string[] StandInLog()
        {
            lock (standInLog) return standInLog.ToArray();
        }

        /// <summary>Waits for the stand-in to log an Originate for the number, and returns its line.</summary>
        public static string WaitForOriginate(string number, int skip = 0)
        {
            string line = null;
            WaitFor(() => (line = StandInLog().Where(l => l.Contains("action Originate") && l.Contains("Exten=" + number + ",")).Skip(skip).FirstOrDefault()) != null,
                "an Originate for " + number);
            return line;
        }

        /// <summary>Sends one control line to the stand-in exchange.</summary>
        public static void Control(string line)
        {
            using (var client = new TcpClient("127.0.0.1", controlPort))
            using (var writer = new StreamWriter(client.GetStream()))
            using (var reader = new StreamReader(client.GetStream()))
            {
                writer.WriteLine(line);
                writer.Flush();
                Assert.StartsWith("OK", reader.ReadLine());
            }
        }

        /// <summary>
        /// Launches the built Copy2Call.exe once more, with this test host's HOME and TMPDIR (where the
        /// pipe lives), and waits up to 15 seconds for that second process to end.
        /// </summary>
        public static ProcessRun LaunchAgain(string args)
        {
            return ProcessRun.Run(ProcessRun.BuiltFile("Copy2Call.exe"), args, Environment.GetEnvironmentVariable("HOME"), 15000, "COPY2CALL_DISABLE_SELF_RELOCATION_FOR_TEST", "1");
        }

        /// <summary>Sends a message on the program's external-dial pipe, as a second launch does.</summary>
        public static bool SendPipeMessage(string message)
        {
            return (bool)InvokeStatic(typeof(Copy2Call).Assembly.GetType("Copy2Call.Program"), "SendPipeMessage", new object[] { message });
        }

        /// <summary>
        /// Waits for a message box of the program (under Mono a form in Application.OpenForms),
        /// answers it with the given button and returns its text.
        /// </summary>
        public static string AnswerMessageBox(DialogResult answer)
        {
            Form box = null;
            WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().FullName.Contains("MessageBox"))) != null, "a message box");
            FieldInfo textField = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            string text = textField == null ? box.Text : (string)textField.GetValue(box);
            box.Invoke(new Action(() => box.DialogResult = answer));
            WaitFor(() => !Application.OpenForms.Cast<Form>().Contains(box), "the message box to close");
            return text;
        }

        /// <summary>
        /// Records from now on each balloon the tray icon shows, as "title: text"; under Mono a
        /// balloon is a window in Application.OpenForms while it is shown.
        /// </summary>
        public static List<string> RecordBalloons()
        {
            var shown = new List<string>();
            NotifyIcon tray = Get<NotifyIcon>("astTrayNotify");
            Ui(() => tray.BalloonTipShown += (s, e) =>
            {
                foreach (Form balloon in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").ToList())
                {
                    object title = balloon.GetType().GetProperty("Title", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(balloon, null);
                    lock (shown) shown.Add(title + ": " + balloon.Text);
                }
            });
            return shown;
        }

        /// <summary>True when a recorded balloon holds the text.</summary>
        public static bool Shown(List<string> balloons, string text)
        {
            lock (balloons) return balloons.Any(b => b.Contains(text));
        }

        /// <summary>The history entries of a number, newest first.</summary>
        public static HistoryDirectoryEntry[] History(string number)
        {
            HistoryDirectoryEntry[] entries = null;
            Ui(() => entries = Get<List<HistoryDirectoryEntry>>("LocalHistory").Where(h => h.PhoneNum == number).ToArray());
            return entries;
        }

        /// <summary>Runs an action on the program's UI thread.</summary>
        public static void Ui(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>Calls a member of the main form by name on the UI thread.</summary>
        public static object Call(string method, params object[] args)
        {
            object result = null;
            MethodInfo info = typeof(Copy2Call).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length);
            Action call = () => result = info.Invoke(info.IsStatic ? null : Form, args);
            if (Form.InvokeRequired) Form.Invoke(call); else call();
            return result;
        }

        /// <summary>Reads a field of the main form by name.</summary>
        public static T Get<T>(string field)
        {
            return (T)typeof(Copy2Call).GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>An instance field, of any visibility, of one of the program's windows.</summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>Clicks the main window's settings button and waits for the modal dialog.</summary>
        public static FrmSettings OpenSettings()
        {
            Form.BeginInvoke(new Action(() => Call("BtnSettings_Click", null, EventArgs.Empty)));
            FrmSettings dialog = null;
            WaitFor(() => (dialog = Application.OpenForms.OfType<FrmSettings>().FirstOrDefault(f => f.IsHandleCreated)) != null && dialog.Visible, "the settings dialog");
            return dialog;
        }

        /// <summary>Posts WM_QUIT to a window, which ends the message loop of the window's thread (Mono only).</summary>
        private static void PostQuit(IntPtr window)
        {
            Assembly forms = typeof(Control).Assembly;
            Type message = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo post = forms.GetType("System.Windows.Forms.XplatUI")?.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), message, typeof(IntPtr), typeof(IntPtr) }, null);
            post?.Invoke(null, new[] { window, Enum.ToObject(message, 0x0012), IntPtr.Zero, IntPtr.Zero });
        }

        public static object InvokeStatic(Type type, string method, object[] args)
        {
            return type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
        }

        /// <summary>Polls a condition for up to 20 seconds and fails the test with the reason past that.</summary>
        public static void WaitFor(Func<bool> condition, string what, int milliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }
    }
}
