/*
 * Holds the settings a tool run uses as a plain mutable bag of properties. They cover the target
 * database connection and wallet, audit and reversal tables, package building and repository
 * publishing, and working, output and template directories. Only ManifestRegExp and
 * StatementTimeout start with set values. Every other property starts as null, false or zero until
 * something assigns it, and nothing here validates the values.
 */
using McMaster.Extensions.CommandLineUtils;

namespace EldeTia.Tools
{
    public class Options
    {
        /// <summary>
        /// The default pattern for manifest paths is a letter, then letters, digits, slashes or
        /// dots, ending in xml. For example, db/v1/deploy.xml matches in full.
        /// </summary>
        public string ManifestRegExp { set; get; } = @"([a-zA-Z][\/\a-zA-Z0-9.]*]*.xml)";
        public int StatementTimeout { set; get; } = -1;
        public string CommandName { set; get; }
        public string Database { set; get; }
        public string EnvironmentName { set; get; }
        public string ConnectionString { set; get; }
        public string WalletLocation { set; get; }
        public bool AuditEnabled { set; get; }
        public int AuditHistoryId { set; get; }
        public string AuditDatabase { set; get; }
        public string AuditHistoryTableName { set; get; }
        public string AuditReversalTableName { set; get; }
        public string AuditSummaryTableName { set; get; }
        public string AuditSchema { set; get; }
        public bool AuditInitialize { set; get; }
        public string LicenseKey { set; get; }
        public string WorkItem { set; get; }
        public int VersionNumber { set; get; }
        public string ArtifactName { set; get; }
        public int AuditReversalId { set; get; }
        public bool ReversalEnabled { set; get; }
        public string OutputDirectory { set; get; }
        public string WorkingDirectory { set; get; }
        public string TemplateDirectory { set; get; }
        public bool RollbackTransaction { set; get; }
        public string DefaultSchema { set; get; }
        public string DeployPackage { set; get; }
        public string PackageId { set; get; }
        public string PackageDescription { set; get; }
        public bool PackageInvariant { set; get; }
        public string PackageVersion { set; get; }
        public string PackageAuthor { set; get; }
        public string PackageFile { set; get; }
        public string PackageDirectory { set; get; }
        public string PackageRepositoryUri { set; get; }
        public string PackageRepositoryApiKey { set; get; }
        public string PackageRepositoryApiKeyHeader { set; get; }
        public string OutputLogFile { set; get; }
        public string TnsAdmin { get; set; }
    }
}
