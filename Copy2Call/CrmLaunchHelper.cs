/*
 * Turns a configured CRM command template into a process launch for a caller and writes masked
 * traces of each attempt. A command is either "executable, arguments", split at the first comma
 * outside double quotes when the left side looks like a local .exe or rooted path, or a single
 * target handed to the shell. TryLaunch fills tokens with ApplyTokens, builds a CrmLaunchPlan with
 * TryCreateLaunchPlan and starts it, logging to StartupDiagnostic and to CrmLaunchTrace.log under
 * the roaming application-data folder. ResolveNewTicketCommand derives a new-ticket command from
 * the open-card command by rewriting its find-user path. Caller numbers, emails and command
 * targets are masked before they are logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Copy2Call
{
    internal static class CrmLaunchHelper
    {
        private const string FindUserPathPattern = "/invoices/docs/finduser";
        private const string NewTicketPath = "/mytest/mt/createnewticketbyphone/";
        private const string TraceLogName = "CrmLaunchTrace.log";

        /// <summary>
        /// Trims the template and puts each percent-encoded value in place of its token, so +1 555
        /// becomes %2B1%20555 and can't break a URL. Tokens match case-sensitively; null values
        /// become empty, and a blank template gives an empty string.
        /// </summary>
        public static string ApplyTokens(string command, string callerNumber, string callerName, string uniqueId)
        {
            if (string.IsNullOrWhiteSpace(command)) return string.Empty;
            return command.Trim()
                .Replace("{callerid-number}", EncodeTokenValue(callerNumber))
                .Replace("{callerid-name}", EncodeTokenValue(callerName))
                .Replace("{uniqueid}", EncodeTokenValue(uniqueId));
        }

        private static string EncodeTokenValue(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// An explicit command wins; otherwise the open-card command is reused with its find-user
        /// path rewritten. In the executable form only the argument part is rewritten and rejoined
        /// as "exe, args". The result is empty when no find-user segment is found. Example:
        /// .../invoices/docs/finduser/?p=1 becomes .../mytest/mt/createnewticketbyphone/?p=1.
        /// </summary>
        public static string ResolveNewTicketCommand(string explicitNewTicketCommand, string effectiveOpenCardCommand)
        {
            if (!string.IsNullOrWhiteSpace(explicitNewTicketCommand)) return explicitNewTicketCommand.Trim();
            if (string.IsNullOrWhiteSpace(effectiveOpenCardCommand)) return string.Empty;

            string executablePart;
            string argumentPart;
            if (TrySplitExecutableCommand(effectiveOpenCardCommand, out executablePart, out argumentPart))
            {
                string derivedArguments = DeriveNewTicketUrl(argumentPart);
                if (string.IsNullOrWhiteSpace(derivedArguments)) return string.Empty;
                return executablePart.Trim() + ", " + derivedArguments;
            }

            return DeriveNewTicketUrl(effectiveOpenCardCommand);
        }

        /// <summary>
        /// Overload without contact, email or source; these show as &lt;empty&gt; in the trace.
        /// </summary>
        public static bool TryLaunch(string action, string command, string callerNumber, string callerName, string uniqueId, out string reason)
        {
            return TryLaunch(action, command, callerNumber, callerName, uniqueId, string.Empty, string.Empty, string.Empty, out reason);
        }

        /// <summary>
        /// On failure, reason holds either the plan error or the exception type and message. Each
        /// outcome writes both a StartupDiagnostic entry and a trace line, and the trace gets a
        /// start line before the launch.
        /// </summary>
        public static bool TryLaunch(string action, string command, string callerNumber, string callerName, string uniqueId, string selectedContactSummary, string selectedEmail, string effectiveSource, out string reason)
        {
            string expanded = ApplyTokens(command, callerNumber, callerName, uniqueId);
            CrmLaunchPlan plan;
            if (!TryCreateLaunchPlan(expanded, out plan, out reason))
            {
                StartupDiagnostic.Log("crm_launch_skipped", BuildLogDetail(action, callerNumber, reason, string.Empty));
                WriteTrace("skipped", action, command, expanded, callerNumber, selectedContactSummary, selectedEmail, effectiveSource, null, reason);
                return false;
            }

            try
            {
                StartupDiagnostic.Log("crm_launch_start", BuildLogDetail(action, callerNumber, "ok", plan.SanitizedSummary));
                WriteTrace("start", action, command, expanded, callerNumber, selectedContactSummary, selectedEmail, effectiveSource, plan, "ok");
                // The returned Process is disposed at once because nothing waits on it; with shell
                // execution Process.Start may return null, which the ?. covers.
                Process.Start(plan.ToProcessStartInfo())?.Dispose();
                WriteTrace("success", action, command, expanded, callerNumber, selectedContactSummary, selectedEmail, effectiveSource, plan, "launched");
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                StartupDiagnostic.Log("crm_launch_error", BuildLogDetail(action, callerNumber, reason, plan.SanitizedSummary));
                WriteTrace("error", action, command, expanded, callerNumber, selectedContactSummary, selectedEmail, effectiveSource, plan, reason);
                return false;
            }
        }

        /// <summary>
        /// Writes a skipped trace line without attempting a launch; only the caller-number token
        /// gets a value.
        /// </summary>
        public static void TraceSkippedAction(string action, string command, string callerNumber, string selectedContactSummary, string selectedEmail, string effectiveSource, string reason)
        {
            string expanded = ApplyTokens(command, callerNumber, string.Empty, string.Empty);
            WriteTrace("skipped", action, command, expanded, callerNumber, selectedContactSummary, selectedEmail, effectiveSource, null, reason);
        }

        /// <summary>
        /// Fails only for a blank command or an executable that is empty after expanding
        /// environment variables and stripping quotes. The executable form keeps the full path in
        /// ExecutablePath but only the file name in FileName, with the executable's folder as
        /// working directory when that folder exists. Any other command becomes a single shell
        /// target with no arguments.
        /// </summary>
        public static bool TryCreateLaunchPlan(string command, out CrmLaunchPlan plan, out string reason)
        {
            plan = null;
            reason = string.Empty;

            if (string.IsNullOrWhiteSpace(command))
            {
                reason = "CRM command is empty";
                return false;
            }

            string executablePart;
            string argumentPart;
            if (TrySplitExecutableCommand(command, out executablePart, out argumentPart))
            {
                string expandedExecutable = Environment.ExpandEnvironmentVariables(executablePart.Trim());
                string executable = TrimOuterQuotes(expandedExecutable);
                if (string.IsNullOrWhiteSpace(executable))
                {
                    reason = "CRM executable path is empty";
                    return false;
                }

                plan = new CrmLaunchPlan
                {
                    FileName = Path.GetFileName(executable),
                    Arguments = argumentPart.Trim(),
                    WorkingDirectory = GetSafeWorkingDirectory(executable),
                    UseShellExecute = true,
                    ExecutablePath = executable,
                    SanitizedSummary = BuildSanitizedSummary(command)
                };

                if (string.IsNullOrWhiteSpace(plan.FileName))
                {
                    plan.FileName = executable;
                }

                return true;
            }

            plan = new CrmLaunchPlan
            {
                FileName = Environment.ExpandEnvironmentVariables(command.Trim()),
                Arguments = string.Empty,
                WorkingDirectory = string.Empty,
                UseShellExecute = true,
                ExecutablePath = Environment.ExpandEnvironmentVariables(command.Trim()),
                SanitizedSummary = BuildSanitizedSummary(command)
            };
            return true;
        }

        /// <summary>
        /// Example: C:\Tools\crm.exe, followed by a URL, gives mode=executable; exe=crm.exe;
        /// target= the masked URL.
        /// </summary>
        public static string BuildSanitizedSummary(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return "empty-command";
            string executablePart;
            string argumentPart;
            if (TrySplitExecutableCommand(command, out executablePart, out argumentPart))
            {
                return "mode=executable; exe=" + Path.GetFileName(TrimOuterQuotes(executablePart.Trim())) + "; target=" + SanitizeTarget(argumentPart);
            }

            return "mode=shell; target=" + SanitizeTarget(command);
        }

        private static string DeriveNewTicketUrl(string openCardUrl)
        {
            if (string.IsNullOrWhiteSpace(openCardUrl)) return string.Empty;
            string urlText = openCardUrl.Trim();
            // The optional slash lets finduser and finduser/ both map to NewTicketPath, which
            // already ends in a slash; only the first match is replaced, ignoring case.
            Regex findUserRegex = new Regex(Regex.Escape(FindUserPathPattern) + "(/)?", RegexOptions.IgnoreCase);
            if (!findUserRegex.IsMatch(urlText)) return string.Empty;
            return findUserRegex.Replace(urlText, NewTicketPath, 1);
        }

        /// <summary>
        /// Splits only when both sides are non-blank and the left side, once env variables are
        /// expanded and outer quotes removed, passes LooksLikeExecutablePath. The returned parts
        /// are trimmed but unexpanded. A comma at index 0 or at the very end rejects the split. A
        /// web URL with a comma in its query stays whole, because the part before the comma parses
        /// as a non-file URI.
        /// </summary>
        private static bool TrySplitExecutableCommand(string command, out string executablePart, out string argumentPart)
        {
            executablePart = string.Empty;
            argumentPart = string.Empty;

            int commaIndex = FindFirstCommaOutsideQuotes(command);
            if (commaIndex <= 0 || commaIndex >= command.Length - 1) return false;

            string left = command.Substring(0, commaIndex).Trim();
            string right = command.Substring(commaIndex + 1).Trim();
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;

            string expandedLeft = TrimOuterQuotes(Environment.ExpandEnvironmentVariables(left));
            if (!LooksLikeExecutablePath(expandedLeft)) return false;

            executablePart = left;
            argumentPart = right;
            return true;
        }

        /// <summary>
        /// Each double quote toggles the state, with no escapes; returns -1 when there is no comma
        /// or every comma is quoted. Example: "C:\a,b\x.exe",q gives the index of the comma after
        /// the closing quote.
        /// </summary>
        private static int FindFirstCommaOutsideQuotes(string value)
        {
            bool inQuotes = false;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                if (ch == ',' && !inQuotes) return i;
            }
            return -1;
        }

        /// <summary>
        /// Any absolute non-file URI is rejected first, so web targets never count even if they end
        /// in .exe. A drive path parses as a file URI and passes; after that, a .exe ending or a
        /// rooted path such as C:\data\ is enough.
        /// </summary>
        private static bool LooksLikeExecutablePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            Uri uri;
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && !string.Equals(uri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Path.IsPathRooted(trimmed);
        }

        /// <summary>
        /// Strips one pair of quotes only when both ends have one.
        /// </summary>
        private static string TrimOuterQuotes(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string trimmed = value.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
            {
                return trimmed.Substring(1, trimmed.Length - 2);
            }
            return trimmed;
        }

        /// <summary>
        /// Empty when the path has no folder part, the folder doesn't exist, or the path is
        /// malformed.
        /// </summary>
        private static string GetSafeWorkingDirectory(string executable)
        {
            try
            {
                string directory = Path.GetDirectoryName(executable);
                return Directory.Exists(directory) ? directory : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An absolute URI keeps only scheme, host and path, dropping port, query and fragment; any
        /// other text is cut at the first ?. Both are then masked and cut to 120 characters plus
        /// "...".
        /// </summary>
        private static string SanitizeTarget(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return "empty";

            string value = target.Trim();
            Uri uri;
            if (Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                string safeUrl = uri.Scheme + "://" + uri.Host + uri.AbsolutePath;
                safeUrl = MaskPhonesAndEmail(safeUrl);
                return safeUrl.Length <= 120 ? safeUrl : safeUrl.Substring(0, 120) + "...";
            }

            int queryIndex = value.IndexOf('?');
            if (queryIndex >= 0) value = value.Substring(0, queryIndex);
            value = MaskPhonesAndEmail(value);
            return value.Length <= 120 ? value : value.Substring(0, 120) + "...";
        }

        private static string BuildLogDetail(string action, string callerNumber, string reason, string summary)
        {
            // Keeps only digits and shows the last four: +1 (555) 010-9999 becomes ***9999; four
            // digits or fewer are logged in full.
            string safeNumber = string.IsNullOrWhiteSpace(callerNumber) ? "<empty>" : Regex.Replace(callerNumber, "[^0-9]", string.Empty);
            if (safeNumber.Length > 4) safeNumber = "***" + safeNumber.Substring(safeNumber.Length - 4);
            return "action=" + (action ?? string.Empty) + "; phone=" + safeNumber + "; reason=" + (reason ?? string.Empty) + "; command=" + (summary ?? string.Empty);
        }

        /// <summary>
        /// Appends one pipe-separated line per event; free-text fields are masked and stripped of
        /// pipes and line breaks, so each event stays on one line. Failures are swallowed so
        /// tracing can't stop a launch.
        /// </summary>
        private static void WriteTrace(
            string status,
            string action,
            string commandPattern,
            string expandedCommand,
            string callerNumber,
            string selectedContactSummary,
            string selectedEmail,
            string effectiveSource,
            CrmLaunchPlan plan,
            string result)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "COPY2CALL",
                    "LOGS");
                string path = Path.Combine(folder, TraceLogName);
                Directory.CreateDirectory(folder);

                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                    " | status=" + SanitizeField(status) +
                    " | action=" + SanitizeField(action) +
                    " | source=" + SanitizeField(effectiveSource) +
                    " | phone=" + MaskPhone(callerNumber) +
                    " | email=" + MaskEmail(selectedEmail) +
                    " | contact=" + SanitizeField(selectedContactSummary) +
                    " | commandPattern=" + SanitizeCommand(commandPattern) +
                    " | finalCommand=" + SanitizeCommand(expandedCommand) +
                    " | fileName=" + SanitizeCommand(plan == null ? string.Empty : plan.FileName) +
                    " | executablePath=" + SanitizeCommand(plan == null ? string.Empty : plan.ExecutablePath) +
                    " | workingDirectory=" + SanitizeCommand(plan == null ? string.Empty : plan.WorkingDirectory) +
                    " | arguments=" + SanitizeCommand(plan == null ? string.Empty : plan.Arguments) +
                    " | useShellExecute=" + (plan == null ? string.Empty : plan.UseShellExecute.ToString()) +
                    " | result=" + SanitizeField(result);

                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Masks before SanitizeField masks again; a masked value like ***1234 has too few digits
        /// to match the phone pattern a second time.
        /// </summary>
        private static string SanitizeCommand(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "<empty>";
            return SanitizeField(MaskPhonesAndEmail(value.Trim()));
        }

        private static string SanitizeField(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "<empty>";
            // Pipes become slashes because | separates trace fields; the result is cut to 300
            // characters plus "...".
            string safe = MaskPhonesAndEmail(value.Trim()).Replace("\r", " ").Replace("\n", " ").Replace("|", "/");
            return safe.Length <= 300 ? safe : safe.Substring(0, 300) + "...";
        }

        private static string MaskPhonesAndEmail(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Emails are masked first so their digits aren't taken for phones. A phone match needs
            // a digit, at least four digits or separators, and a final digit, with no digit on
            // either side: +1 (555) 010-9999 becomes ***9999, while 12345 stays unchanged.
            string masked = Regex.Replace(value, @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", delegate(Match match) { return MaskEmail(match.Value); }, RegexOptions.IgnoreCase);
            return Regex.Replace(masked, @"(?<!\d)(?:\+?\d[\d\s().\-]{4,}\d)(?!\d)", delegate(Match match) { return MaskPhone(match.Value); });
        }

        private static string MaskPhone(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "<empty>";
            string digits = Regex.Replace(value, "[^0-9]", string.Empty);
            // Short numbers still get the *** prefix so they read as masked; no digits gives
            // <empty>.
            if (digits.Length <= 4) return digits.Length == 0 ? "<empty>" : "***" + digits;
            return "***" + digits.Substring(digits.Length - 4);
        }

        private static string MaskEmail(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "<empty>";
            int atIndex = value.IndexOf('@');
            // Keeps only the domain: user@domain becomes ***@domain; with no @ or a leading @ the
            // result is <masked-email>.
            if (atIndex <= 0) return "<masked-email>";
            string domain = value.Substring(atIndex + 1);
            return "***@" + domain;
        }
    }
}
