/*
 * Plain data records with public settable properties and no logic: one result per trial run, one
 * decision per setting with its candidate sources, one status per environment variable, and one
 * registry snapshot.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Copy2Call
{
    internal sealed class UnifiedConfigDryRunResult
    {
        /// <summary>
        /// Defaults to false, so a result whose fields were never set reads as a failed run.
        /// </summary>
        public bool Success { get; set; }
        public string ReportPath { get; set; }
        public string PreviewJsonPath { get; set; }
        public string ErrorMessage { get; set; }
    }

    internal sealed class DryRunSettingDecision
    {
        public string SettingName { get; set; }
        public string TargetField { get; set; }
        public string ChosenSource { get; set; }
        public string SafePreview { get; set; }
        public string MigrationAction { get; set; }
        public string ConflictNote { get; set; }
        public List<DryRunSourceValue> Sources { get; set; }

        /// <summary>
        /// Starts Sources as an empty list so sources can be added right away; the public setter
        /// can still replace it with null.
        /// </summary>
        public DryRunSettingDecision()
        {
            Sources = new List<DryRunSourceValue>();
        }
    }

    internal sealed class DryRunSourceValue
    {
        public string SourceName { get; set; }
        public bool Present { get; set; }
        public string SafePreview { get; set; }
        public string RawValue { get; set; }
    }

    internal sealed class DryRunEnvironmentVariableStatus
    {
        public string Name { get; set; }
        /// <summary>
        /// The three scope flags are set independently and none is derived from another here, so
        /// any combination, including all true, is possible.
        /// </summary>
        public bool ProcessPresent { get; set; }
        public bool UserPresent { get; set; }
        public bool MachinePresent { get; set; }
        public string ChosenSource { get; set; }
        public bool Deprecated { get; set; }
        public string Note { get; set; }
    }

    internal sealed class DryRunRegistryStatus
    {
        public bool ProtocolKeyPresent { get; set; }
        public bool ProtocolCommandPresent { get; set; }
        public bool ProtocolDefaultIconPresent { get; set; }
        public string ProtocolCommandPreview { get; set; }
        public bool OutlookInstallKeyPresent { get; set; }
        public bool OutlookProfileKeyPresent { get; set; }
        public bool StartupRunKeyUsed { get; set; }
    }
}
