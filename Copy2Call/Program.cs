/*
 * Starts the tray dialer as a single instance per session and routes command-line requests. Config
 * dry-run and migration run and exit before any UI; help shows usage; dial and shutdown requests
 * go to an instance that is already running, over a session-scoped named pipe, or else start the
 * application context. That context owns the main form and a background pipe-server thread, which
 * reads one message per connection and passes numbers or the shutdown command to the form.
 * Settings saves are traced by calling Begin, then any number of Step calls, then End; each
 * appends blocks to a shared log that describe the JSON config file and the in-memory settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Microsoft.Win32;

namespace Copy2Call
{
  /// <summary>
  /// Orders ListView items by the text of one subitem column, using the culture-sensitive,
  /// case-sensitive String.Compare. Both arguments must be ListViewItem instances that have at
  /// least col + 1 subitems; otherwise the cast or the SubItems index throws.
  /// </summary>
  class ListViewItemComparer : IComparer
  {
    /// <summary>
    /// Zero-based subitem index to compare on; the parameterless constructor selects column 0, the
    /// item's own text.
    /// </summary>
    private int col;
    public ListViewItemComparer()
    {
      col = 0;
    }
    public ListViewItemComparer(int column)
    {
      col = column;
    }
    /// <summary>
    /// Returns a negative value, zero or a positive value, as String.Compare does. For example,
    /// "Anna" against "Bert" in the chosen column gives a negative result, so Anna sorts first.
    /// </summary>
    public int Compare(object x, object y)
    {
      return String.Compare(((ListViewItem)x).SubItems[col].Text, ((ListViewItem)y).SubItems[col].Text);
    }
  }

    /// <summary>
    /// Entry point and command-line router. It also holds the pipe client helpers that a second
    /// instance uses to reach the running one.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The Local\ namespace scopes the mutex to the current Windows session, so each logged-on
        /// session can run its own instance.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\Copy2Call.SingleInstance";
        /// <summary>
        /// The session id is appended to this prefix by GetExternalDialPipeName, so that clients
        /// and the server in the same session meet on the same pipe.
        /// </summary>
        private const string ExternalDialPipeNamePrefix = "Copy2Call.ExternalDial";
        private const string Copy2CallProtocolRegistryPath = @"Software\Classes\copy2call";
        /// <summary>
        /// A pipe message that equals this exact text, compared ordinally and with nothing trimmed,
        /// is treated as an exit request instead of a number to dial.
        /// </summary>
        private const string ShutdownPipeCommand = "__COPY2CALL_SHUTDOWN__";

        [STAThread]
        static void Main(string[] args)
        {
            MonoAppSettingsShim.Install();
            // Dry-run and migration are checked first and return before relocation, diagnostics,
            // protocol registration or the mutex, so they never show UI and never touch a running
            // instance.
            if (IsConfigDryRunArgument(args))
            {
                var result = UnifiedConfigDryRunCollector.Run();
                Environment.ExitCode = result.Success ? 0 : 1;
                return;
            }

            if (IsConfigMigrateArgument(args))
            {
                var result = UnifiedConfigService.RunMigrationCommand(global::Copy2Call.Properties.Settings.Default.Properties);
                Environment.ExitCode = result.Success ? 0 : 1;
                return;
            }

            // Only the first argument is tested, and IsHelpArgument matches exactly, so "-H" or "
            // /?" is not recognised as help.
            bool showHelp = args != null && args.Length != 0 && IsHelpArgument(args[0]);
            bool shutdownRequested = IsShutdownArgument(args);
            // Relocation is skipped for help and shutdown. When TryRelocateToAppData returns true,
            // this process exits at once and relies on whatever the relocation started.
            if (!showHelp && !shutdownRequested && Copy2CallSelfRelocation.TryRelocateToAppData(args))
            {
                return;
            }

            // Diagnostics begin only after the early-exit commands, so dry-run, migrate and a
            // relocated launch write no startup log from here.
            StartupDiagnostic.Initialize("Program.Main");
            StartupDiagnostic.Log("program_main_start", "argsCount=" + (args == null ? 0 : args.Length));

            using (StartupDiagnostic.Stage("application_visual_styles"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }

            using (StartupDiagnostic.Stage("protocol_registry_check"))
            {
                // Runs on every normal start, including help runs, so the copy2call: link keeps
                // pointing at the current executable path even after it moves.
                EnsureCopy2CallProtocolRegistered();
            }

            if (showHelp)
            {
                StartupDiagnostic.Log("program_help_requested", "");
                ShowUsage();
                return;
            }

            // A shutdown request never carries a dial number, even when further arguments follow
            // it.
            string externalDialNumber = shutdownRequested ? string.Empty : GetExternalDialNumber(args);

            StartupDiagnostic.Log("single_instance_check_start", "");
            bool createdNew;
            // With initiallyOwned true, the first process owns the mutex. The using block keeps it
            // held for the whole of Application.Run, so later launches see createdNew false until
            // this instance exits.
            using (var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew))
            {
                // Mono's named mutex is per process, so there the running instance is the one whose
                // pipe takes this launch's request (a plain launch sends an empty one, which the
                // server drops). Under Mono a message sent right after another on the pipe can be
                // lost, so the request is not sent again below.
                bool sentToRunningInstance = createdNew && Type.GetType("Mono.Runtime") != null
                    && SendPipeMessage(shutdownRequested ? ShutdownPipeCommand : externalDialNumber);
                if (sentToRunningInstance)
                {
                    createdNew = false;
                }

                StartupDiagnostic.Log("single_instance_check_end", "createdNew=" + createdNew + "; externalDial=" + !string.IsNullOrEmpty(externalDialNumber) + "; shutdown=" + shutdownRequested);

                // A second instance only forwards its request and then returns. Without a dial or
                // shutdown argument, it exits silently and the running instance is left as it was.
                if (!createdNew)
                {
                    if (shutdownRequested)
                    {
                        bool delivered;
                        using (StartupDiagnostic.Stage("single_instance_shutdown_send"))
                        {
                            delivered = sentToRunningInstance || SendShutdownRequest();
                        }
                        StartupDiagnostic.Log("single_instance_shutdown_send_result", "delivered=" + delivered);
                        if (!delivered)
                        {
                            // Exit code 1 tells a calling script that no running instance took the
                            // shutdown command. The other return paths leave the code at 0.
                            Environment.Exit(1);
                        }
                    }
                    else if (!string.IsNullOrEmpty(externalDialNumber))
                    {
                        using (StartupDiagnostic.Stage("single_instance_pipe_send"))
                        {
                            if (!sentToRunningInstance && !SendExternalDial(externalDialNumber))
                            {
                                MessageBox.Show("Copy2Call is already running, but the external dial request could not be delivered.", "Copy2Call", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                    }

                    // Leaving the using block releases this process's mutex handle; ownership
                    // stays with the running instance.
                    return;
                }

                // This process now holds the mutex, so there is no other instance to stop; it
                // exits without starting the UI.
                if (shutdownRequested)
                {
                    StartupDiagnostic.Log("shutdown_requested_no_running_instance", "");
                    return;
                }

                // When a dial number was parsed, the form gets an empty argument array, so it
                // never interprets /dial or copy2call: text as its own options. The number arrives
                // later through QueueExternalDial instead.
                string[] startupArgs = string.IsNullOrEmpty(externalDialNumber) ? args : new string[0];
                using (StartupDiagnostic.Stage("application_run"))
                {
                    RunCopy2Call(startupArgs, externalDialNumber);
                }
            }
        }

        private static void ShowUsage()
        {
            MessageBox.Show(
                  "Usage:"
                + "\r\n Copy2Call [-d | /d | -delay | /delay] <seconds> for delayed connect to Ouotlook."
                + "\r\n Copy2Call [-h | /h | -help | /help | /?] for this help."
                + "\r\n Copy2Call /config-dry-run to generate a read-only unified config migration diagnostic report."
                + "\r\n Copy2Call /config-migrate to silently ensure the unified JSON config exists without starting the UI."
                + "\r\n Copy2Call /dial <phone-number> to dial from an external application."
                + "\r\n Copy2Call /shutdown to ask the running Copy2Call instance to exit cleanly."
                + "\r\n copy2call:<phone-number> can be used as a Windows URL protocol link."
                + "\r\n Used environment variables:"
                + "\r\n     A_C2C_EXT\tlocal user phone number (extention)"
                + "\r\n     A_C2C_IP\tAsterisk server IP"
                + "\r\n     A_C2C_ADDR\tCRM URL"
                + "\r\n     A_C2C_USE_OL\tUse Outlook contacts (Y or N)"
                + "\r\n     A_C2C_START_CRM\tStart CRM on call (Y or N)"
                + "\r\n", "Copy2Call usage", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Exact, case-sensitive matching, unlike the trimmed, case-insensitive checks below.
        /// </summary>
        private static bool IsHelpArgument(string arg)
        {
            return arg == "-h"
                || arg == "/h"
                || arg == "-help"
                || arg == "/help"
                || arg == "/?";
        }

        /// <summary>
        /// Looks only at args[0], trimmed and compared case-insensitively. Null, empty or
        /// whitespace input yields false.
        /// </summary>
        private static bool IsConfigDryRunArgument(string[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                return false;
            }

            string arg = args[0].Trim();
            return arg.Equals("/config-dry-run", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("-config-dry-run", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("/dry-run-config", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("-dry-run-config", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rules as the dry-run check: first argument only, trimmed and case-insensitive, with
        /// both slash and dash forms and both word orders accepted.
        /// </summary>
        private static bool IsConfigMigrateArgument(string[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                return false;
            }

            string arg = args[0].Trim();
            return arg.Equals("/config-migrate", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("-config-migrate", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("/migrate-config", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("-migrate-config", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "/exit" and "-exit" are accepted as aliases of shutdown, and the check covers the first
        /// argument only.
        /// </summary>
        private static bool IsShutdownArgument(string[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                return false;
            }

            string arg = args[0].Trim();
            return arg.Equals("/shutdown", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("-shutdown", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("/exit", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("-exit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the copy2call URL protocol under HKCU, so no elevation is needed. Any failure is
        /// swallowed so that startup continues without the link handler.
        /// </summary>
        private static void EnsureCopy2CallProtocolRegistered()
        {
            try
            {
                // Windows replaces %1 with the whole link text, for example copy2call:555123. That
                // text then reaches GetExternalDialNumber as args[1] after /dial, and the quotes
                // keep it as a single argument even when it contains spaces.
                string command = "\"" + Application.ExecutablePath + "\" /dial \"%1\"";
                using (RegistryKey protocolKey = Registry.CurrentUser.CreateSubKey(Copy2CallProtocolRegistryPath))
                {
                    if (protocolKey == null)
                    {
                        return;
                    }

                    // An empty-named (default) value with a description, plus an empty "URL
                    // Protocol" value, is the convention that marks this key as a URL scheme
                    // handler.
                    protocolKey.SetValue(string.Empty, "URL:Copy2Call Protocol", RegistryValueKind.String);
                    protocolKey.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
                }

                using (RegistryKey commandKey = Registry.CurrentUser.CreateSubKey(Copy2CallProtocolRegistryPath + @"\shell\open\command"))
                {
                    if (commandKey != null)
                    {
                        commandKey.SetValue(string.Empty, command, RegistryValueKind.String);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts three forms: "copy2call:555" gives "555", "/dial 555" gives "555", and
        /// "/dial:555" gives "555". Anything else, including a bare "/dial" with no second
        /// argument, gives an empty string, which means no dial request.
        /// </summary>
        private static string GetExternalDialNumber(string[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                return string.Empty;
            }

            string arg = args[0].Trim();
            string rawNumber = string.Empty;

            if (arg.StartsWith("copy2call:", StringComparison.OrdinalIgnoreCase))
            {
                rawNumber = arg.Substring("copy2call:".Length);
            }
            else if (args.Length > 1 && (arg.Equals("/dial", StringComparison.OrdinalIgnoreCase) || arg.Equals("-dial", StringComparison.OrdinalIgnoreCase)))
            {
                // Protocol launches arrive here, because the registered command is /dial "%1", so
                // rawNumber may still carry the copy2call: prefix that the normalizer removes.
                rawNumber = args[1];
            }
            else if (arg.StartsWith("/dial:", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-dial:", StringComparison.OrdinalIgnoreCase))
            {
                rawNumber = arg.Substring(arg.IndexOf(':') + 1);
            }

            return NormalizeExternalDialNumber(rawNumber);
        }

        private static string NormalizeExternalDialNumber(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
            {
                return string.Empty;
            }

            // Outer quotes are stripped before unescaping so that a quoted, percent-encoded link
            // decodes cleanly. Unescaping happens before the query cut, so an encoded %3F also
            // ends the number.
            number = Uri.UnescapeDataString(number.Trim().Trim('"'));

            if (number.StartsWith("copy2call:", StringComparison.OrdinalIgnoreCase))
            {
                number = number.Substring("copy2call:".Length);
            }

            // Link handlers may append a query or fragment. Everything from the first '?' or '#'
            // onward is dropped.
            int queryIndex = number.IndexOfAny(new[] { '?', '#' });
            if (queryIndex >= 0)
            {
                number = number.Substring(0, queryIndex);
            }

            // Trims slashes from both ends, so "//dial/555/" first becomes "dial/555" and the
            // following check can strip the "dial/" segment.
            number = number.Trim().TrimStart('/', '\\').TrimEnd('/', '\\');
            if (number.StartsWith("dial/", StringComparison.OrdinalIgnoreCase))
            {
                number = number.Substring("dial/".Length);
            }
            else if (number.StartsWith(@"dial\", StringComparison.OrdinalIgnoreCase))
            {
                number = number.Substring(@"dial\".Length);
            }

            return number.Trim();
        }

        /// <summary>
        /// The number is normalized again here and once more by the receiving server. Both passes
        /// are harmless for text that is already bare.
        /// </summary>
        private static bool SendExternalDial(string number)
        {
            return SendPipeMessage(NormalizeExternalDialNumber(number));
        }

        private static bool SendShutdownRequest()
        {
            return SendPipeMessage(ShutdownPipeCommand);
        }

        /// <summary>
        /// Sends one message per connection: the client writes the text and closes the pipe, and
        /// the server's ReadToEnd completes on that close. Any failure, including the connect
        /// timeout, returns false instead of throwing.
        /// </summary>
        private static bool SendPipeMessage(string message)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", GetExternalDialPipeName(), PipeDirection.Out))
                {
                    // Waits at most 1500 ms for a listening server. If none appears, Connect
                    // throws a TimeoutException, which the catch turns into false.
                    pipe.Connect(1500);
                    // Disposing the writer flushes and closes the pipe, and that close is what
                    // ends the server's ReadToEnd.
                    using (var writer = new StreamWriter(pipe))
                    {
                        writer.Write(message ?? string.Empty);
                        writer.Flush();
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends ".S" and the invariant-formatted session id to the prefix, for example
        /// Copy2Call.ExternalDial.S1. This keeps instances in different sessions from receiving
        /// each other's requests.
        /// </summary>
        private static string GetExternalDialPipeName()
        {
            return ExternalDialPipeNamePrefix + ".S" + System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void RunCopy2Call(string[] args, string initialDialNumber)
        {
            Application.Run(new Copy2CallApplicationContext(args, initialDialNumber));
        }

        /// <summary>
        /// Keeps the message loop alive for the tray form and runs the pipe server for the form's
        /// lifetime. Closing the form ends both.
        /// </summary>
        private sealed class Copy2CallApplicationContext : ApplicationContext
        {
            private readonly Copy2Call mainForm;
            private Thread pipeServerThread;
            /// <summary>
            /// Set on the UI thread and read by the pipe thread, so it is marked volatile to make
            /// the change visible to the loop.
            /// </summary>
            private volatile bool stopPipeServer;
            /// <summary>
            /// Starts at MinValue, so the first pipe error is always logged; it is read and written
            /// only on the pipe thread.
            /// </summary>
            private DateTime lastPipeServerErrorLogUtc = DateTime.MinValue;

            public Copy2CallApplicationContext(string[] args, string initialDialNumber)
            {
                using (StartupDiagnostic.Stage("application_context_constructor"))
                {
                    using (StartupDiagnostic.Stage("main_form_constructor_total"))
                    {
                        mainForm = new Copy2Call(args);
                    }

                    // The FormClosed handler is attached before tray startup, so a close during
                    // startup still stops the pipe server and exits the loop.
                    mainForm.FormClosed += MainForm_FormClosed;
                    mainForm.StartHiddenTrayStartup();

                    // The server starts before the initial dial is queued, so later requests from
                    // other launches are accepted while the first number is handled.
                    StartExternalDialPipeServer();

                    if (!string.IsNullOrEmpty(initialDialNumber))
                    {
                        StartupDiagnostic.Log("initial_external_dial_queued", "");
                        mainForm.QueueExternalDial(initialDialNumber);
                    }
                }
            }

            /// <summary>
            /// Sets the stop flag and then connects to its own pipe. The server thread is blocked
            /// in WaitForConnection, and this connection wakes it so it can re-check the flag and
            /// leave the loop.
            /// </summary>
            private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
            {
                stopPipeServer = true;
                // The send result is ignored. If no server is listening, the background thread
                // still ends with the process.
                SendPipeMessage(ShutdownPipeCommand);
                ExitThread();
            }

            private void StartExternalDialPipeServer()
            {
                StartupDiagnostic.Log("external_dial_pipe_server_start", "pipeName=" + GetExternalDialPipeName());
                pipeServerThread = new Thread(ExternalDialPipeServerLoop);
                // A background thread cannot keep the process alive after ExitThread ends the
                // message loop.
                pipeServerThread.IsBackground = true;
                pipeServerThread.Start();
            }

            private void ExternalDialPipeServerLoop()
            {
                int consecutiveFailures = 0;

                // The loop also stops once the form is disposed, even if the stop flag was never
                // set.
                while (!stopPipeServer && !mainForm.IsDisposed)
                {
                    try
                    {
                        // Only one server instance exists at a time, and a new one is created for
                        // each connection. A client arriving between two instances waits within
                        // its 1500 ms connect timeout.
                        using (var pipe = new NamedPipeServerStream(GetExternalDialPipeName(), PipeDirection.In, maxNumberOfServerInstances: 1))
                        {
                            // Blocks until a client connects. A successful connection resets the
                            // failure counter, so the backoff starts again at 1 second after the
                            // next error.
                            pipe.WaitForConnection();
                            consecutiveFailures = 0;
                            using (var reader = new StreamReader(pipe))
                            {
                                // Reads until the client closes the pipe, so the whole message is
                                // the text the client wrote.
                                string receivedValue = reader.ReadToEnd();
                                if (string.Equals(receivedValue, Program.ShutdownPipeCommand, StringComparison.Ordinal))
                                {
                                    StartupDiagnostic.Log("external_pipe_shutdown_requested", "");
                                    mainForm.RequestApplicationShutdown();
                                    // Skips dial handling for this message. The loop condition
                                    // then decides whether to keep listening, which depends on the
                                    // stop flag or on the form being disposed.
                                    continue;
                                }

                                // QueueExternalDial is called on this pipe thread, not the UI
                                // thread. Empty results after normalization are dropped silently.
                                var number = Program.NormalizeExternalDialNumber(receivedValue);
                                if (!string.IsNullOrEmpty(number))
                                {
                                    mainForm.QueueExternalDial(number);
                                }
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Disposal during shutdown is expected and ends quietly, because the while
                        // condition then exits; any other disposal is handled like a failure.
                        if (!stopPipeServer)
                        {
                            SleepAfterPipeServerFailure("ObjectDisposedException", ref consecutiveFailures);
                        }
                    }
                    catch (IOException ex)
                    {
                        SleepAfterPipeServerFailure(ex.GetType().Name, ref consecutiveFailures);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        SleepAfterPipeServerFailure(ex.GetType().Name, ref consecutiveFailures);
                    }
                    catch (Exception ex)
                    {
                        SleepAfterPipeServerFailure(ex.GetType().Name, ref consecutiveFailures);
                    }
                }

                StartupDiagnostic.Log("external_dial_pipe_server_stop", "pipeName=" + GetExternalDialPipeName());
            }

            /// <summary>
            /// Increments the counter before computing the delay, so the first failure waits 1
            /// second. Logging is throttled, but the sleep happens every time.
            /// </summary>
            private void SleepAfterPipeServerFailure(string errorType, ref int consecutiveFailures)
            {
                consecutiveFailures++;
                int delayMilliseconds = GetPipeServerBackoffDelayMilliseconds(consecutiveFailures);
                LogPipeServerError(errorType, consecutiveFailures, delayMilliseconds);
                Thread.Sleep(delayMilliseconds);
            }

            /// <summary>
            /// Step backoff: failure 1 waits 1 s, failure 2 waits 2 s, failures 3–4 wait 5 s,
            /// failures 5–9 wait 15 s, and failure 10 onward waits 30 s. A constantly failing pipe
            /// therefore retries about twice a minute.
            /// </summary>
            private static int GetPipeServerBackoffDelayMilliseconds(int consecutiveFailures)
            {
                if (consecutiveFailures <= 1)
                {
                    return 1000;
                }
                if (consecutiveFailures == 2)
                {
                    return 2000;
                }
                if (consecutiveFailures <= 4)
                {
                    return 5000;
                }
                if (consecutiveFailures <= 9)
                {
                    return 15000;
                }

                return 30000;
            }

            /// <summary>
            /// Writes at most one entry per 30 seconds, so a failing pipe that retries every few
            /// seconds does not flood the startup log. Each entry still reports the current counter
            /// and delay.
            /// </summary>
            private void LogPipeServerError(string errorType, int consecutiveFailures, int delayMilliseconds)
            {
                DateTime now = DateTime.UtcNow;
                if ((now - lastPipeServerErrorLogUtc).TotalSeconds < 30)
                {
                    return;
                }

                lastPipeServerErrorLogUtc = now;
                StartupDiagnostic.Log(
                    "external_dial_pipe_server_error",
                    "pipeName=" + GetExternalDialPipeName()
                    + "; type=" + errorType
                    + "; consecutiveFailures=" + consecutiveFailures.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "; retryDelayMs=" + delayMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// State for a single settings save, carried from Begin through Step to End. Before holds the
    /// snapshot that End compares against.
    /// </summary>
    internal sealed class SettingsSaveTraceContext
    {
        public string Id { get; set; }
        public string ActiveTabName { get; set; }
        public string ActiveTabText { get; set; }
        public int ActiveTabIndex { get; set; }
        public string DirtyFlags { get; set; }
        public SettingsSaveTraceSnapshot Before { get; set; }
        /// <summary>
        /// Keeps its own copy of every step line, timestamped but without the id prefix, besides
        /// the copy appended to the log file.
        /// </summary>
        public List<string> Steps { get; set; }

        public SettingsSaveTraceContext()
        {
            Steps = new List<string>();
        }
    }

    /// <summary>
    /// A set of preformatted summary strings. End detects changes by comparing these strings
    /// ordinally, so every difference in the text counts as a change.
    /// </summary>
    internal sealed class SettingsSaveTraceSnapshot
    {
        public string SharedFile { get; set; }
        public string AsteriskFile { get; set; }
        public string SharedOutlookFields { get; set; }
        public string SharedOutlookAccounts { get; set; }
        public string SharedBaseSummary { get; set; }
        public string AsteriskSummary { get; set; }
        public string InMemoryOutlookFields { get; set; }
        public string InMemoryBaseSummary { get; set; }
    }

    /// <summary>
    /// Appends traced settings saves to Logs\SettingsSaveTrace.log under the unified config logs
    /// root. Begin returns a context, and Step and End accept null and then do nothing.
    /// </summary>
    internal static class SettingsSaveTrace
    {
        /// <summary>
        /// Serializes appends from every thread in this process, so that blocks and step lines do
        /// not interleave.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public static SettingsSaveTraceContext Begin(string activeTabName, string activeTabText, int activeTabIndex, string dirtyFlags)
        {
            SettingsSaveTraceContext context = new SettingsSaveTraceContext();
            // The local time to the millisecond is the only id, so two saves begun in the same
            // millisecond share an id.
            context.Id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            context.ActiveTabName = activeTabName ?? string.Empty;
            context.ActiveTabText = activeTabText ?? string.Empty;
            context.ActiveTabIndex = activeTabIndex;
            context.DirtyFlags = dirtyFlags ?? string.Empty;
            // The BEGIN snapshot is kept on the context so that End can report which parts changed
            // during the save.
            context.Before = CaptureSnapshot();
            WriteBlock("BEGIN", context, context.Before, null);
            return context;
        }

        public static void Step(SettingsSaveTraceContext context, string method, string detail)
        {
            if (context == null)
            {
                return;
            }

            // The log line carries the context id prefix, so steps from overlapping saves can be
            // told apart in the file.
            string line = Timestamp() + " STEP " + (method ?? string.Empty) + " " + (detail ?? string.Empty);
            context.Steps.Add(line);
            AppendLines(new[] { context.Id + " " + line });
        }

        public static void End(SettingsSaveTraceContext context, string result)
        {
            if (context == null)
            {
                return;
            }

            // A fresh snapshot taken after the save; the END block adds changed flags against
            // context.Before.
            SettingsSaveTraceSnapshot after = CaptureSnapshot();
            WriteBlock("END " + (result ?? string.Empty), context, after, context.Before);
        }

        /// <summary>
        /// Uses the same labels as SummarizeOutlookFields, so the JSON and memory lines of a block
        /// can be compared by eye and by ordinal string equality.
        /// </summary>
        public static string SummarizeOutlookFieldsFromMemory()
        {
            global::Copy2Call.Properties.Settings s = global::Copy2Call.Properties.Settings.Default;
            return string.Join("; ", new[]
            {
                "FullName=" + s.showFullName,
                "Nickname=" + s.showNickname,
                "Mobile=" + s.showMobileTelephone,
                "CompanyMain=" + s.showCompanyTelephone,
                "Home=" + s.showHomeTelephone,
                "Home2=" + s.showHomeTelephone2,
                "Work=" + s.showBusinessTelephone,
                "Work2=" + s.showBusinessTelephone2,
                "Other=" + s.showOtherTelephone,
                "Primary=" + s.showPrimaryTelephone,
                "CompanyName=" + s.showCompanyName,
                "Email=" + s.showEmail
            });
        }

        /// <summary>
        /// Reads the config file once and derives both the shared and the Asterisk summaries from
        /// that one parse. The in-memory parts come from Settings.Default as it is at call time.
        /// </summary>
        private static SettingsSaveTraceSnapshot CaptureSnapshot()
        {
            UnifiedCopy2CallConfig sharedConfig = ReadSharedConfigFromDisk();
            AsteriskSettingsFile asteriskConfig = ReadAsteriskConfigFromShared(sharedConfig);

            return new SettingsSaveTraceSnapshot
            {
                SharedFile = DescribeFile(UnifiedConfigService.ConfigPath),
                AsteriskFile = DescribeLegacyIgnoredFile(AsteriskSettingsFileStore.ConfigPath),
                SharedOutlookFields = SummarizeOutlookFields(sharedConfig == null || sharedConfig.Outlook == null ? null : sharedConfig.Outlook.Fields),
                SharedOutlookAccounts = SummarizeOutlookAccounts(sharedConfig == null || sharedConfig.Outlook == null ? null : sharedConfig.Outlook.UsedAccounts),
                SharedBaseSummary = SummarizeSharedBase(sharedConfig),
                AsteriskSummary = SummarizeAsterisk(asteriskConfig),
                InMemoryOutlookFields = SummarizeOutlookFieldsFromMemory(),
                InMemoryBaseSummary = SummarizeInMemoryBase()
            };
        }

        /// <summary>
        /// Returns null when the file does not exist, and a placeholder config when reading or
        /// parsing throws, so building the snapshot never fails on a bad file.
        /// </summary>
        private static UnifiedCopy2CallConfig ReadSharedConfigFromDisk()
        {
            try
            {
                if (!File.Exists(UnifiedConfigService.ConfigPath))
                {
                    return null;
                }

                string json = File.ReadAllText(UnifiedConfigService.ConfigPath);
                // Setting MaxJsonLength to int.MaxValue lifts the serializer's default length
                // limit, so a large config still parses.
                return new System.Web.Script.Serialization.JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue
                }.Deserialize<UnifiedCopy2CallConfig>(json);
            }
            catch (Exception ex)
            {
                // The placeholder sets each section to a new instance, and Metadata.MigratedFrom
                // records the exception type name as "trace-read-error:" followed by the type
                // name.
                return new UnifiedCopy2CallConfig
                {
                    Outlook = new OutlookConfigSection(),
                    CRM = new CrmConfigSection(),
                    Search = new SearchConfigSection(),
                    History = new HistoryConfigSection(),
                    Metadata = new ConfigMetadataSection { MigratedFrom = new List<string> { "trace-read-error:" + ex.GetType().Name } }
                };
            }
        }

        /// <summary>
        /// Rebuilds the Asterisk settings view from the unified JSON. It needs both the Asterisk
        /// and Extensions sections and returns null if either one is missing.
        /// </summary>
        private static AsteriskSettingsFile ReadAsteriskConfigFromShared(UnifiedCopy2CallConfig config)
        {
            if (config == null || config.Asterisk == null || config.Extensions == null)
            {
                return null;
            }

            AsteriskSettingsFile file = new AsteriskSettingsFile
            {
                SchemaVersion = config.SchemaVersion,
                ConfigVersion = config.ConfigVersion,
                Host = config.Asterisk.Host,
                HostSourceMode = config.Asterisk.HostSourceMode,
                Port = config.Asterisk.Port,
                Protocol = config.Asterisk.Protocol,
                ProtocolSourceMode = config.Asterisk.ProtocolSourceMode,
                AmiUsername = config.Asterisk.AmiUsername,
                AmiPasswordSaved = config.Asterisk.AmiPasswordSaved,
                Context = config.Asterisk.Context,
                UseSettingsExtensions = config.Extensions.UseSettingsExtensions,
                ExtensionsSourceMode = config.Extensions.SourceMode,
                EnvironmentExtensionLastSeen = config.Extensions.EnvironmentExtensionLastSeen
            };
            // Extension values are copied through SetExtensionValues rather than a property, so
            // that the summary can read them back with GetExtensionValues.
            file.SetExtensionValues(config.Extensions.Values);
            return file;
        }

        /// <summary>
        /// Returns a one-line description of the file. An empty path or a missing file reports
        /// exists=False; a present file adds its byte size and its UTC last-write time in
        /// round-trip "o" format.
        /// </summary>
        private static string DescribeFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "path=<empty>; exists=False";
            }

            if (!File.Exists(path))
            {
                return "path=" + path + "; exists=False";
            }

            FileInfo info = new FileInfo(path);
            // Size and write time are part of the string, so a rewrite that changes either one
            // marks the file as changed in the END block.
            return "path=" + path + "; exists=True; bytes=" + info.Length + "; lastWriteUtc=" + info.LastWriteTimeUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Describes the file as DescribeFile does and then adds markers stating that it is not
        /// used, so its presence on disk does not read as active configuration.
        /// </summary>
        private static string DescribeLegacyIgnoredFile(string path)
        {
            return DescribeFile(path) + "; active=False; mode=ignored-json-only";
        }

        private static string SummarizeOutlookFields(OutlookFieldsConfigSection fields)
        {
            if (fields == null)
            {
                return "<missing>";
            }

            return string.Join("; ", new[]
            {
                "FullName=" + fields.FullName,
                "Nickname=" + fields.Nickname,
                "Mobile=" + fields.MobilePhone,
                "CompanyMain=" + fields.CompanyMainPhone,
                "Home=" + fields.HomePhone,
                "Home2=" + fields.HomePhone2,
                "Work=" + fields.WorkPhone,
                "Work2=" + fields.WorkPhone2,
                "Other=" + fields.OtherPhone,
                "Primary=" + fields.PrimaryPhone,
                "CompanyName=" + fields.CompanyName,
                "Email=" + fields.Email
            });
        }

        private static string SummarizeOutlookAccounts(List<string> accounts)
        {
            if (accounts == null)
            {
                return "<missing>";
            }

            // For example, two accounts give "count=2; values=j***@x.com,***", with each entry
            // passed through MaskAccount.
            return "count=" + accounts.Count + "; values=" + string.Join(",", accounts.Select(MaskAccount).ToArray());
        }

        private static string SummarizeSharedBase(UnifiedCopy2CallConfig config)
        {
            if (config == null)
            {
                return "<missing>";
            }

            // Only whether a CRM URL is present is logged, never the URL itself. Each section that
            // is null is reported as "<missing>" instead of throwing.
            string crm = config.CRM == null
                ? "CRM=<missing>"
                : "CRM.UseCustomUrl=" + config.CRM.UseCustomUrl
                  + "; CRM.UrlSourceMode=" + Safe(config.CRM.UrlSourceMode)
                  + "; CRM.UrlPresent=" + (!string.IsNullOrWhiteSpace(config.CRM.Url))
                  + "; CRM.StartOnCall=" + config.CRM.StartOnCall
                  + "; CRM.StartOnCallSourceMode=" + Safe(config.CRM.StartOnCallSourceMode)
                  + "; CRM.ShowContextMenu=" + config.CRM.ShowContextMenu;
            string search = config.Search == null ? "Search=<missing>" : "SearchPhones=" + config.Search.SearchPhones;
            string history = config.History == null ? "History=<missing>" : "History.MaxItems=" + config.History.MaxItems;
            return crm + "; " + search + "; " + history;
        }

        private static string SummarizeAsterisk(AsteriskSettingsFile config)
        {
            if (config == null)
            {
                return "<missing>";
            }

            // Host and AMI username appear only as presence flags. Extensions are joined with '/',
            // and an empty entry appears as "<empty>".
            return "HostPresent=" + (!string.IsNullOrWhiteSpace(config.Host))
                + "; HostSourceMode=" + Safe(config.HostSourceMode)
                + "; Port=" + config.Port
                + "; Protocol=" + Safe(config.Protocol)
                + "; ProtocolSourceMode=" + Safe(config.ProtocolSourceMode)
                + "; AmiUsernamePresent=" + (!string.IsNullOrWhiteSpace(config.AmiUsername))
                + "; AmiPasswordSaved=" + config.AmiPasswordSaved
                + "; Context=" + Safe(config.Context)
                + "; UseSettingsExtensions=" + config.UseSettingsExtensions
                + "; ExtensionsSourceMode=" + Safe(config.ExtensionsSourceMode)
                + "; Extensions=" + string.Join("/", config.GetExtensionValues().Select(Safe).ToArray())
                + "; EnvironmentExtensionLastSeen=" + Safe(config.EnvironmentExtensionLastSeen);
        }

        /// <summary>
        /// Reads the in-memory settings that correspond to the JSON CRM, Search and History fields,
        /// so that memory and disk can be compared in one block.
        /// </summary>
        private static string SummarizeInMemoryBase()
        {
            global::Copy2Call.Properties.Settings s = global::Copy2Call.Properties.Settings.Default;
            return "enableURL=" + s.enableURL
                + "; crmUrlSourceMode=" + Safe(s.crmUrlSourceMode)
                + "; CRMURLPresent=" + (!string.IsNullOrWhiteSpace(s.CRMURL))
                + "; startCRM=" + s.startCRM
                + "; crmStartOnCallSourceMode=" + Safe(s.crmStartOnCallSourceMode)
                + "; enableContextMenu=" + s.enableContextMenu
                + "; searchPhones=" + s.searchPhones
                + "; txtHistoryItems=" + Safe(s.txtHistoryItems);
        }

        /// <summary>
        /// Writes a separator, the label with the id, the tab and dirty-flag context, and the eight
        /// snapshot lines. The change flags are added only when a before snapshot is passed, which
        /// happens at End.
        /// </summary>
        private static void WriteBlock(string label, SettingsSaveTraceContext context, SettingsSaveTraceSnapshot snapshot, SettingsSaveTraceSnapshot before)
        {
            List<string> lines = new List<string>
            {
                "============================================================",
                Timestamp() + " " + label + " id=" + context.Id,
                "activeTabIndex=" + context.ActiveTabIndex + "; activeTabName=" + context.ActiveTabName + "; activeTabText=" + context.ActiveTabText,
                "dirtyFlags=" + context.DirtyFlags,
                "Copy2Call.settings.json: " + snapshot.SharedFile,
                "Legacy Asterisk.settings.json: " + snapshot.AsteriskFile,
                "JSON Outlook.Fields: " + snapshot.SharedOutlookFields,
                "JSON Outlook.UsedAccounts: " + snapshot.SharedOutlookAccounts,
                "JSON Base/CRM/Search/History: " + snapshot.SharedBaseSummary,
                "JSON Asterisk summary: " + snapshot.AsteriskSummary,
                "Memory Outlook.Fields: " + snapshot.InMemoryOutlookFields,
                "Memory Base/CRM/Search/History: " + snapshot.InMemoryBaseSummary
            };

            // Only five summaries are compared. The account, shared-base and in-memory base lines
            // are written in full but carry no changed flag.
            if (before != null)
            {
                lines.Add("Changed Copy2Call.settings.json file: " + (!string.Equals(before.SharedFile, snapshot.SharedFile, StringComparison.Ordinal)));
                lines.Add("Changed legacy Asterisk.settings.json file: " + (!string.Equals(before.AsteriskFile, snapshot.AsteriskFile, StringComparison.Ordinal)));
                lines.Add("Changed JSON Outlook.Fields: " + (!string.Equals(before.SharedOutlookFields, snapshot.SharedOutlookFields, StringComparison.Ordinal)));
                lines.Add("Changed JSON Asterisk summary: " + (!string.Equals(before.AsteriskSummary, snapshot.AsteriskSummary, StringComparison.Ordinal)));
                lines.Add("Changed Memory Outlook.Fields: " + (!string.Equals(before.InMemoryOutlookFields, snapshot.InMemoryOutlookFields, StringComparison.Ordinal)));
            }

            AppendLines(lines);
        }

        /// <summary>
        /// Creates the logs directory if needed and appends all lines in a single UTF-8 write.
        /// FileShare.ReadWrite lets other processes keep the log open while this write happens.
        /// </summary>
        private static void AppendLines(IEnumerable<string> lines)
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(UnifiedConfigService.LogsRoot);
                string path = Path.Combine(UnifiedConfigService.LogsRoot, "SettingsSaveTrace.log");
                string text = string.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine;
                // Makes up to five attempts with 50 ms pauses, for about 200 ms of retrying. On
                // the fifth IOException the exception is rethrown to the caller. Other exception
                // types are not caught and propagate immediately.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (StreamWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8))
                        {
                            writer.Write(text);
                        }
                        return;
                    }
                    catch (IOException)
                    {
                        if (attempt == 4)
                        {
                            throw;
                        }

                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
        }

        private static string Timestamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps null or whitespace to "&lt;empty&gt;" and trims other text, so that blank values
        /// stay visible in the log.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "<empty>" : value.Trim();
        }

        private static string MaskAccount(string account)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                return "<empty>";
            }

            string trimmed = account.Trim();
            int at = trimmed.IndexOf('@');
            if (at <= 1)
            {
                return "***";
            }

            // The part from '@' onward, including the '@', is kept unchanged.
            return trimmed.Substring(0, 1) + "***" + trimmed.Substring(at);
        }
    }

    /// <summary>
    /// Decides whether a setting comes from the environment or from a local value. Any text other
    /// than "Local" counts as Environment.
    /// </summary>
    internal static class SettingSourceMode
    {
        public const string Environment = "Environment";
        public const string Local = "Local";

        /// <summary>
        /// Maps " local " to "Local"; null, empty text or any other text such as "env" becomes
        /// "Environment".
        /// </summary>
        public static string Normalize(string value)
        {
            return IsLocal(value) ? Local : Environment;
        }

        public static bool IsLocal(string value)
        {
            // Null is treated as empty; the value is trimmed and compared case-insensitively with
            // "Local".
            return string.Equals((value ?? string.Empty).Trim(), Local, StringComparison.OrdinalIgnoreCase);
        }
    }
}
