/*
 * What UnifiedConfigService.RunMigrationCommand reports for /config-migrate.
 */
using System.Collections.Generic;

namespace Copy2Call
{
    internal sealed class UnifiedConfigMigrationResult
    {
        /// <summary>
        /// True when Copy2Call.settings.json exists after the run; the exit code follows it.
        /// </summary>
        public bool Success { get; set; }
        public bool JsonExistedBefore { get; set; }
        public bool JsonExistsAfter { get; set; }
        public string JsonPath { get; set; }
        /// <summary>
        /// "json-created" or "json-existing-validated".
        /// </summary>
        public string Action { get; set; }
        public bool PasswordSaved { get; set; }
        public List<string> MigratedFrom { get; set; }
    }
}
