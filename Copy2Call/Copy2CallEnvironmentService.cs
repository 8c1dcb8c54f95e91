/*
 * Reads environment variables for the app's settings and reports both the trimmed value and the
 * scope it came from. The process, user and machine scopes are searched in an order that depends
 * on the variable. The settings resolvers consume the read result and treat a blank value as
 * absent. The class also writes user-scope variables, masks secret-looking values for logs, and
 * turns a CRM launch description into process start information.
 */
using System;

namespace Copy2Call
{
    internal static class Copy2CallEnvironmentService
    {
        /// <summary>
        /// These are the variable names the settings resolvers read; GetReadOrder gives host and
        /// protocol a different scope order from the rest.
        /// </summary>
        public const string AsteriskIp = "A_C2C_IP";
        public const string Extension = "A_C2C_EXT";
        public const string Protocol = "A_C2C_PROTOCOL";
        public const string CrmUrl = "A_C2C_ADDR";
        public const string StartCrm = "A_C2C_START_CRM";
        public const string UseOutlook = "A_C2C_USE_OL";
        public const string UserEmail = "A_USER_EMAIL";
        public const string CrmDisabledPhone = "A_C2C_NOT_OPEN_CRM_NUMBER";
        public const string DeprecatedAdvertUrl = "A_C2C_ADVER_URL";
        public const string DeprecatedNewTicket = "A_C2C_NEW_TICKET";

        public static string ReadEnvVar(string name)
        {
            return ReadEnvVarWithSource(name).Value;
        }

        /// <summary>
        /// Returns the first non-blank value in scope order, trimmed. A whitespace-only value in
        /// one scope does not hide a value in the next. If every scope is blank, the result is
        /// Missing, with an empty Value and no Source.
        /// </summary>
        public static Copy2CallEnvironmentReadResult ReadEnvVarWithSource(string name)
        {
            foreach (EnvironmentVariableTarget target in GetReadOrder(name))
            {
                string value = Environment.GetEnvironmentVariable(name, target);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return new Copy2CallEnvironmentReadResult(name, value.Trim(), target);
                }
            }

            return Copy2CallEnvironmentReadResult.Missing(name);
        }

        public static bool HasEnvVar(string name)
        {
            return !string.IsNullOrWhiteSpace(ReadEnvVar(name));
        }

        /// <summary>
        /// Sets the variable for both the running process and the user scope. Blank input passes
        /// null, which removes the variable from both.
        /// </summary>
        public static void WriteUserEnvVar(string name, string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            Environment.SetEnvironmentVariable(name, normalized);
            Environment.SetEnvironmentVariable(name, normalized, EnvironmentVariableTarget.User);
        }

        /// <summary>
        /// Masks by name: any name containing PASS or SECRET, in any case, yields "&lt;masked&gt;".
        /// Blank values yield "&lt;empty&gt;", and all other values are returned trimmed.
        /// </summary>
        public static string MaskValueForLog(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "<empty>";
            }

            string normalizedName = name == null ? string.Empty : name.ToUpperInvariant();
            if (normalizedName.Contains("PASS") || normalizedName.Contains("PASSWORD") || normalizedName.Contains("SECRET"))
            {
                return "<masked>";
            }

            return value.Trim();
        }

        public static string BoolToYn(bool value)
        {
            return value ? "Y" : "N";
        }

        /// <summary>
        /// The process scope is always searched first, so a variable set in the running process
        /// wins. Host and protocol then read machine scope before user scope, so a machine-wide
        /// value beats a user value. Every other name reads user scope before machine scope.
        /// </summary>
        private static EnvironmentVariableTarget[] GetReadOrder(string name)
        {
            if (string.Equals(name, AsteriskIp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, Protocol, StringComparison.OrdinalIgnoreCase))
            {
                return new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User };
            }

            if (string.Equals(name, Extension, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, StartCrm, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, UseOutlook, StringComparison.OrdinalIgnoreCase))
            {
                return new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine };
            }

            return new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine };
        }
    }

    /// <summary>
    /// Present is derived from Value, so a result built with a blank value counts as absent even
    /// when it carries a Source.
    /// </summary>
    internal sealed class Copy2CallEnvironmentReadResult
    {
        public string Name { get; private set; }
        public string Value { get; private set; }
        public EnvironmentVariableTarget? Source { get; private set; }
        public bool Present { get { return !string.IsNullOrWhiteSpace(Value); } }
        /// <summary>
        /// For example, a read from User scope gives "User env", and a missing read gives
        /// "missing".
        /// </summary>
        public string SourceLabel { get { return Source.HasValue ? Source.Value.ToString() + " env" : "missing"; } }

        public Copy2CallEnvironmentReadResult(string name, string value, EnvironmentVariableTarget source)
        {
            Name = name;
            Value = value ?? string.Empty;
            Source = source;
        }

        /// <summary>
        /// Only Missing uses this constructor, because it must leave Source null.
        /// </summary>
        private Copy2CallEnvironmentReadResult()
        {
        }

        public static Copy2CallEnvironmentReadResult Missing(string name)
        {
            return new Copy2CallEnvironmentReadResult
            {
                Name = name,
                Value = string.Empty,
                Source = null
            };
        }
    }

    /// <summary>
    /// Describes how to launch the CRM. ToProcessStartInfo copies it into a ProcessStartInfo,
    /// leaving Arguments and WorkingDirectory at their defaults when blank. ExecutablePath and
    /// SanitizedSummary are not copied.
    /// </summary>
    internal sealed class CrmLaunchPlan
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public bool UseShellExecute { get; set; }
        public string ExecutablePath { get; set; }
        public string SanitizedSummary { get; set; }

        public System.Diagnostics.ProcessStartInfo ToProcessStartInfo()
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.FileName = FileName;
            startInfo.UseShellExecute = UseShellExecute;
            if (!string.IsNullOrWhiteSpace(Arguments))
            {
                startInfo.Arguments = Arguments;
            }
            if (!string.IsNullOrWhiteSpace(WorkingDirectory))
            {
                startInfo.WorkingDirectory = WorkingDirectory;
            }
            return startInfo;
        }
    }
}
