/*
 * Holds the tool settings as mutable properties with defaults, and also serves as the audit
 * options through IAuditOptions. ToolsApp receives it through IOptions and reads CommandName to
 * choose which command to run. Most string properties start as null behind a null-forgiving
 * initialiser, so an unset value is null despite the non-nullable type. The audit strings,
 * AuditSchema, WorkItem, ArtifactName and WorkingDirectory start empty instead, so reading them
 * unset gives an empty string.
 */
using EldeTia.Database.Audit;
using EldeTia.Templates;

namespace EldeTia.Tools;

public class ToolsOptions : IAuditOptions
{
    /// <summary>
    /// Default pattern; a configured value replaces it.
    /// </summary>
    public string ManifestRegExp { get; set; } = "([a-zA-Z][\\/\\a-zA-Z0-9.]*]*.xml)";
    /// <summary>
    /// Stays null when not configured; ToolsApp treats null or empty as the release command.
    /// </summary>
    public string CommandName { get; set; } = null!;
    public string Database { get; set; } = null!;
    public string EnvironmentName { get; set; } = null!;
    public string ConnectionString { get; set; } = null!;
    public string WalletLocation { get; set; } = null!;
    public bool AuditEnabled { get; set; }
    public string AuditDatabase { get; set; } = string.Empty;
    public string AuditHistoryTableName { get; set; } = string.Empty;
    public string AuditReversalTableName { get; set; } = string.Empty;
    public string AuditSummaryTableName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an unset history id is distinct from id 0, unlike AuditReversalId, which
    /// defaults to 0.
    /// </summary>
    public int? AuditHistoryId { get; set; }
    public bool AuditInitialize { get; set; }
    public string LicenseKey { get; set; } = null!;
    public string GitDirectory { get; set; } = null!;
    public string WorkBranch { get; set; } = null!;
    public string TaskIdPattern { get; set; } = null!;
    public string BuildFile { get; set; } = null!;
    public string BuildRevision { get; set; } = null!;
    public int VersionNumber { get; set; }
    public int AuditReversalId { get; set; }
    public bool ReversalEnabled { get; set; }
    public bool InverseReversal { get; set; }
    public string OutputDirectory { get; set; } = null!;
    public string TemplateDirectory { get; set; } = null!;
    public bool RollbackTransaction { get; set; }
    public string DefaultSchema { get; set; } = null!;
    public string DeployPackage { get; set; } = null!;
    public string PackageId { get; set; } = null!;
    public string PackageDescription { get; set; } = null!;
    public bool PackageInvariant { get; set; }
    public bool CleanOutput { get; set; }
    public string PackageVersion { get; set; } = null!;
    public string PackageAuthor { get; set; } = null!;
    public string PackageFile { get; set; } = null!;
    public string PackageDirectory { get; set; } = null!;
    /// <summary>
    /// Declared nullable, so the null-forgiving initialiser just leaves it null until a value is
    /// set.
    /// </summary>
    public Uri? PackageRepositoryUri { get; set; } = null!;
    public string PackageRepositoryApiKey { get; set; } = null!;
    public string PackageRepositoryApiKeyHeader { get; set; } = null!;
    /// <summary>
    /// A plain string that may carry user info; BlobText.WithoutCredentials can strip the password,
    /// and for http or https the user name, before the value is written out.
    /// </summary>
    public string RepositoryUri { get; set; } = null!;
    public string OutputLogFile { get; set; } = null!;
    public string TnsAdmin { get; set; } = null!;
    public string Operation { get; set; } = null!;
    /// <summary>
    /// Starts at -1 rather than the int default of 0.
    /// </summary>
    public int StatementTimeout { get; set; } = -1;
    public string AuditSchema { get; set; } = string.Empty;
    /// <summary>
    /// Include, Names and ExtractStatuses start as empty lists, so reading them without
    /// configuration yields no items rather than null.
    /// </summary>
    public List<string> Include { get; set; } = [];
    public string Category { get; set; } = null!;
    public bool Extract { get; set; }
    public bool IncludeChangesetTemplates { get; set; }
    public string ReportFile { get; set; } = null!;
    public bool UpdateChecksums { get; set; }
    public bool FailOnChanges { get; set; }
    public string WorkItem { get; set; } = string.Empty;
    public string ArtifactName { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public string MergeBase { get; set; } = null!;
    public string MergeOurs { get; set; } = null!;
    public string MergeTheirs { get; set; } = null!;
    public string MergePath { get; set; } = null!;
    public List<string> Names { get; set; } = [];
    public List<string> ExtractStatuses { get; set; } = [];
}
