/*
 * Parses the release tool's command line into a flat dictionary of configuration keys, then builds
 * and runs a generic host whose hosted service does the work. Options are copied into the
 * dictionary once parsing completes. Defaults are filled in for the command name, the audit table
 * names, the working directory and the artifact name. The dictionary is added as the last
 * configuration source, so its keys override appsettings.json and environment variables. When
 * ToolsOptions is resolved inside the host, each key is read back into it. The process then ends
 * through Environment.Exit, with Environment.ExitCode after a normal run or 1 after a fatal error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EldeTia.Database;
using EldeTia.Database.Builder;
using EldeTia.Database.Cache;
using EldeTia.Database.Provider;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Oracle;
using EldeTia.Oracle.Database;
using EldeTia.SqlServer;
using EldeTia.SqlServer.Database;
using EldeTia.Templates.Services;
using EldeTia.Tools.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EldeTia.Tools.Providers;
using McMaster.Extensions.CommandLineUtils;

namespace EldeTia.Tools;

[Command(Name = "EldeTia.Release", Description = "Deploys EldeTia Build Packages")]

internal sealed class Program {

    /// <summary>
    /// Configuration keys shared by two places: the parsing callback in Main writes them and the
    /// ToolsOptions mapping in CreateHostBuilder reads them back. Renaming one changes both ends.
    /// It also changes the name that appsettings.json or an environment variable must use to supply
    /// the same setting.
    /// </summary>
    private const string Database = "Database";
    private const string CommandName = "CommandName";
    private const string Operation = "Operation";
    private const string Category = "Category";
    private const string MergeBase = "MergeBase";
    private const string MergeOurs = "MergeOurs";
    private const string MergeTheirs = "MergeTheirs";
    private const string MergePath = "MergePath";
    private const string EnvironmentName = "EnvironmentName";
    private const string ConnectionString = "ConnectionString";
    private const string WalletLocation = "WalletLocation";
    private const string AuditEnabled = "AuditEnabled";
    private const string AuditDatabase = "AuditDatabase";
    private const string AuditHistoryId = "AuditHistoryId";
    private const string AuditHistoryTable = "AuditHistoryTable";
    private const string AuditReversalTable = "AuditReversalTable";
    private const string AuditSummaryTable = "AuditSummaryTable";
    private const string AuditInitialize = "AuditInitialize";
    private const string AuditSchema = "AuditSchema";
    private const string LicenseKey = "LicenseKey";
    private const string WorkItem = "WorkItem";
    private const string ArtifactName = "ArtifactName";
    /// <summary>
    /// The constant's name differs from its key: the setting is stored and read under "Version", so
    /// other configuration sources must use that name.
    /// </summary>
    private const string VersionNumber = "Version";
    private const string AuditReversalId = "AuditReversalId";
    private const string ReversalEnabled = "ReversalEnabled";
    private const string ManifestRegExp = "ManifestRegExp";
    private const string WorkingDirectory = "WorkingDirectory";
    private const string OutputDirectory = "OutputDirectory";
    private const string TemplateDirectory = "TemplateDirectory";
    private const string StatementTimeout = "StatementTimeout";
    private const string RollbackTransaction = "RollbackTransaction";
    private const string DefaultSchema = "DefaultSchema";
    private const string DeployPackage = "DeployPackage";
    private const string PackageAuthor = "PackageAuthor";
    private const string PackageDescription = "PackageDescription";
    private const string PackageId = "PackageId";
    private const string PackageFile = "PackageFile";
    private const string PackageVersion = "PackageVersion";
    private const string PackageDirectory = "PackageDirectory";
    private const string PackageInvariant = "PackageInvariant";
    private const string CleanOutput = "CleanOutput";
    private const string Include = "Include";
    private const string PackageRepositoryUri = "PackageRepositoryUri";
    private const string PackageRepositoryApiKey = "PackageRepositoryApiKey";
    private const string PackageRepositoryApiKeyHeader = "PackageRepositoryApiKeyHeader";
    private const string TnsAdmin = "TnsAdmin";
    private const string OutputLogFile = "OutputLogFile";
    private const string InverseReversal = "InverseReversal";
    private const string GitDirectory = "GitDirectory";
    private const string BuildFile = "BuildFile";
    private const string BuildRevision = "BuildRevision";
    private const string WorkBranch = "WorkBranch";
    private const string TaskIdPattern = "TaskIdPattern";
    /// <summary>
    /// Keys containing a colon are configuration paths under a Changes section. The per-value keys
    /// added during parsing, such as Changes:Name:0 and Changes:Name:1, are indexed children that
    /// GetSection(...).Get&lt;List&lt;string&gt;&gt;() binds back into a list. In an environment
    /// variable a double underscore stands for the colon, for example Changes__FailOnChanges.
    /// </summary>
    private const string Names = "Changes:Name";
    private const string Extract = "Changes:Extract";
    private const string ExtractStatuses = "Changes:ExtractStatus";
    private const string IncludeChangesetTemplates = "Changes:IncludeChangesetTemplates";
    private const string ReportFile = "Changes:ReportFile";
    private const string FailOnChanges = "Changes:FailOnChanges";
    private const string UpdateChecksums = "Changes:UpdateChecksums";

    /// <summary>
    /// Static, so it can be used before the host exists, inside the process-wide exception handler
    /// and from the host's configuration callbacks.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Sets up process-wide failure reporting, defines every option, turns the parsed options into
    /// configuration keys and runs the host. It ends the process itself through Environment.Exit
    /// rather than by returning.
    /// </summary>
    private static async Task Main(string[] args) {


        // Last-chance reporter for exceptions that escape any thread. It writes the innermost
        // message to standard error, plus the exception type. When the thrown object is not an
        // Exception, it writes that object's text instead. Raising this event does not stop the
        // runtime from terminating the process afterwards.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => {
            var exception = e.ExceptionObject as Exception;
            // GetBaseException walks to the innermost exception, so a wrapper around an
            // IOException prints the IOException's message rather than the wrapper's.
            Console.Error.WriteLine($"EldeTia.Release fatal unhandled exception: {exception?.GetBaseException().Message ?? e.ExceptionObject?.ToString()}");
            if (exception != null) {
                Console.Error.WriteLine($"Exception type: {exception.GetType().FullName}");
                // The logger call has its own try so that a failing logger cannot throw a second
                // exception from inside the handler.
                try { Logger.LogError(exception, "Fatal unhandled exception"); } catch { /* swallow */ }
            }

            return;
        };

        try {
            // Read first so the start-up log line can show it. With no entry assembly, the
            // InvalidOperationException lands in the catch below and the process exits with 1. A
            // missing AssemblyInformationalVersionAttribute only yields null.
            var informationalVersion = (Assembly.GetEntryAssembly() ?? throw new InvalidOperationException()).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            // Options are added straight to this application, with no subcommands. The command to
            // run is itself an option value, passed on as the CommandName setting.
            using var app = new CommandLineApplication();

            // -h or --help prints the option list generated from the descriptions given below.
            app.HelpOption("-h|--help");

            // Every option is kept in a local so OnParsingComplete can read it once parsing ends.
            // SingleValue options take one value. NoValue options are flags whose presence is all
            // that counts. MultipleValue options may be repeated, each occurrence adding one
            // value.
            var commandNameOption = app.Option(
                                                    "-cn|--command-name",
                                                    "The command to execute (release | reversal | inflate | merge | definitions | build | changes) [defaults to release]",
                                                    CommandOptionType.SingleValue);

            var operationOption = app.Option(
                                                    "-op|--operation",
                                                    "The definitions command's operation (list | prune | share | inline) [defaults to list]",
                                                    CommandOptionType.SingleValue);

            var categoryOption = app.Option(
                                                    "-cy|--category",
                                                    "Limits the definitions and changes commands to one component category [optional]",
                                                    CommandOptionType.SingleValue);

            // Besides naming the target, this value feeds InverseReversal below: Oracle, in any
            // letter case, turns it on.
            var databaseOption = app.Option(
                                                    "-db|--database",
                                                    "The target database (Oracle or Microsoft) [required, except for inflate, which defaults to the vendor each document was captured from]",
                                                    CommandOptionType.SingleValue);

            var environmentNameOption = app.Option(
                                                    "-en|--environment-name",
                                                    "The name of the database environment [required]",
                                                    CommandOptionType.SingleValue);

            var connectionStringOption = app.Option(
                                                    "-cs|--connection-string",
                                                    "The connection string to connect to the target database [required]",
                                                    CommandOptionType.SingleValue);

            var walletLocationOption = app.Option(
                                                    "-wl|--wallet-location",
                                                    "The wallet location used for Oracle connections [optional]",
                                                    CommandOptionType.SingleValue);

            // Flags like this one are stored as the string "true" when present. When absent, no
            // key is added, so the setting falls back to appsettings.json or environment
            // variables, and otherwise to false.
            var auditEnabledOption = app.Option(
                                                    "-ae|--audit-enabled",
                                                    "Enable writing details to the auditing tables [optional]",
                                                    CommandOptionType.NoValue);

            // Kept as text here and converted to int only when ToolsOptions is resolved. A
            // non-numeric value such as "abc" therefore fails inside the host, not during parsing.
            // When no source gives it, the value is 0.
            var auditHistoryIdOption = app.Option(
                                                    "-id|--audit-id",
                                                    "The audit id from the history table [optional]",
                                                    CommandOptionType.SingleValue);

            // The three audit table names get fixed defaults during parsing when not given, so
            // they always reach the options as non-empty text.
            var auditHistoryTableOption = app.Option(
                                                    "-ah|--audit-history",
                                                    "The name of the audit history table [optional]",
                                                    CommandOptionType.SingleValue);

            var auditSummaryTableOption = app.Option(
                                                    "-as|--audit-summary",
                                                    "The name of the audit summary table [optional]",
                                                    CommandOptionType.SingleValue);

            var auditReversalTableOption = app.Option(
                                                    "-ar|--audit-reversal",
                                                    "The name of the audit reversal table [optional]",
                                                    CommandOptionType.SingleValue);

            var auditSchemaOption = app.Option(
                                                    "-ao|--audit-schema",
                                                    "The schema names for the audit tables [optional]",
                                                    CommandOptionType.SingleValue);

            var auditDatabaseOption = app.Option(
                                                    "-ad|--audit-database",
                                                    "The connected database for the audit tables (SqlServer Only) [optional]",
                                                    CommandOptionType.SingleValue);

            var auditInitializeOption = app.Option(
                                                    "-ai|--audit-initialize",
                                                    "Create the audit tables if they don't exist [optional]",
                                                    CommandOptionType.NoValue);

            // Marked required only in its help text. Parsing accepts its absence and then adds no
            // LicenseKey key.
            var licenseKeyOption = app.Option(
                                                    "-lk|--license-key",
                                                    "The software license key [required]",
                                                    CommandOptionType.SingleValue);

            var workItemOption = app.Option(
                                                    "-wi|--work-item",
                                                    "The work item or user story reference [required]",
                                                    CommandOptionType.SingleValue);

            // Converted to int when options are resolved: "7" gives 7, while "1.2" or "v7" fails
            // conversion. It is also part of the default artifact name.
            var versionNumberOption = app.Option(
                                                    "-vn|--version-number",
                                                    "The version number being released [required]",
                                                    CommandOptionType.SingleValue);

            // When given, it replaces every derived artifact name, including the timestamp used
            // for work items that start with '@'.
            var artifactNameOption = app.Option(
                                                    "-an|--artifact-name",
                                                    "The artifact being deployed, when not specified the work item and version is used [optional]",
                                                    CommandOptionType.SingleValue);

            var reversalIdOption = app.Option(
                                                    "-ri|--reversal-id",
                                                    "The audit id of the changed being reversed [optional]",
                                                    CommandOptionType.SingleValue);

            var reversalEnabledOption = app.Option(
                                                    "-re|--reversal-enabled",
                                                    "Enable generation of the reversal scripts [optional]",
                                                    CommandOptionType.NoValue);

            // The long name uses a dot rather than a hyphen, so it must be written exactly as
            // --manifest.regexp.
            var manifestRegExpOption = app.Option(
                                                    "-mr|--manifest.regexp",
                                                    "The regular expression for matching the manifests [optional]",
                                                    CommandOptionType.SingleValue);

            // When omitted, the current directory at parse time is stored, so the key is always
            // present.
            var workingDirectoryOption = app.Option(
                                                    "-wd|--working-directory",
                                                    "The directory path for the deployment packages or manifests, or the data documents to inflate [optional]",
                                                    CommandOptionType.SingleValue);

            var outputDirectoryOption = app.Option(
                                                    "-od|--output-directory",
                                                    "The output directory path for any outputs such as reversal scripts or inflated scripts [optional]",
                                                    CommandOptionType.SingleValue);

            var templateDirectoryOption = app.Option(
                                                    "-td|--template-directory",
                                                    "The template directory required for reversal scripts [optional]",
                                                    CommandOptionType.SingleValue);

            // An int number of seconds, converted when options are resolved. When no source gives
            // it, the value is 0.
            var statementTimeoutOption = app.Option(
                                                    "-st|--statement-timeout",
                                                    "The timeout in seconds to apply to the executing statements [optional]",
                                                    CommandOptionType.SingleValue);

            var rollbackTransactionOption = app.Option(
                                                    "-rt|--rollback-transaction",
                                                    "Rollback the deployment, this will still create an audit record if audit is enabled [optional]",
                                                    CommandOptionType.NoValue);

            var defaultSchemaOption = app.Option(
                                                    "-ds|--default-schema",
                                                    "The default schema for the deployment, this is ignored if the templates contain a schema [optional]",
                                                    CommandOptionType.SingleValue);

            // One of the package options that are copied only when given. Their ToolsOptions
            // strings are null when no configuration source supplies them.
            var deployPackageOption = app.Option(
                                                    "-dp|--deploy-package",
                                                    "The package to deploy if deploying from a nuget package [optional]",
                                                    CommandOptionType.SingleValue);

            var packageFileOption = app.Option(
                                                    "-pf|--package-file",
                                                    "The reversal package file for the output nuget package.",
                                                    CommandOptionType.SingleValue);

            var packageAuthorOption = app.Option(
                                                    "-pa|--package-author",
                                                    "The reversal package author for the output nuget package.",
                                                    CommandOptionType.SingleValue);

            var packageDescriptionOption = app.Option(
                                                    "-ps|--package-summary",
                                                    "The reversal package description for the output nuget package.",
                                                    CommandOptionType.SingleValue);

            var packageIdOption = app.Option(
                                                    "-pk|--package-id",
                                                    "The reversal package name for the output nuget package.",
                                                    CommandOptionType.SingleValue);

            var packageVersionOption = app.Option(
                                                    "-pv|--package-version",
                                                    "The reversal package version for the output nuget package.",
                                                    CommandOptionType.SingleValue);

            var packageDirectoryOption = app.Option(
                                                    "-pd|--package-directory",
                                                    "The reversal package output directory for the output nuget package.",
                                                    CommandOptionType.SingleValue);

            // Has only a long name and fills the same PackageDirectory key. When both forms are
            // given, --package-directory wins.
            var artifactsDirectoryOption = app.Option(
                                                    "--artifacts-directory",
                                                    "Another name for --package-directory, as GitSources.Tools called it. Note -ad is --audit-database here.",
                                                    CommandOptionType.SingleValue);

            var packageInvariantOption = app.Option(
                                                    "-pi|--package-invariant",
                                                    "Force a reversal package to be created even if no changes are applied",
                                                    CommandOptionType.NoValue);

            // Only a presence flag. What an empty or non-empty output directory means is handled
            // by whatever reads the CleanOutput setting.
            var cleanOutputOption = app.Option(
                                                    "--clean",
                                                    "build: empty the output directory first; without it, a directory that is not empty is refused",
                                                    CommandOptionType.NoValue);

            // Repeatable: each --include becomes its own indexed Include key and ends up as one
            // list entry, in command-line order.
            var includeOption = app.Option(
                                                    "--include",
                                                    "build: a file or folder to add to the package root, as it is; give it once per path",
                                                    CommandOptionType.MultipleValue);

            // Parsed into a Uri only when options are resolved, where blank text means no
            // repository.
            var packageRepositoryUriOption = app.Option(
                                                    "-pu|--package-uri",
                                                    "The uri for publishing to the package repository.",
                                                    CommandOptionType.SingleValue);

            var packageRepositoryApiKeyOption = app.Option(
                                                    "-px|--package-api-key",
                                                    "The api key for publishing to the package repository.",
                                                    CommandOptionType.SingleValue);

            var packageRepositoryApiKeyHeaderOption = app.Option(
                                                    "-ph|--package-header",
                                                    "The api key header for publishing to the package repository.",
                                                    CommandOptionType.SingleValue);

            var tnsAdminOption = app.Option(
                                                    "-ta|--tns-admin",
                                                    "This property specifies the Oracle tnsnames.ora and/or sqlnet.ora directory location.",
                                                    CommandOptionType.SingleValue);

            // Not stored as a configuration key. It is applied straight to logging during parsing,
            // through SetLogLevel.
            var logLevelOption = app.Option(
                                                    "-ll|--log-level",
                                                    "The logging level.",
                                                    CommandOptionType.SingleValue);

            var outputLogFileOption = app.Option(
                                                    "-lf|--log-file",
                                                    "The log file to output as an artifact",
                                                    CommandOptionType.SingleValue);

            // Can only switch the behaviour on. For an Oracle database it is on even without this
            // flag.
            var inverseReversalOption = app.Option(
                                                    "-ir|--inverse-reversal",
                                                    "The manifest for generated reversal scripts is inverted [optional]",
                                                    CommandOptionType.NoValue);

            // The four merge options map to git's merge-driver placeholders named in their help
            // texts. Each one is copied only when given.
            var mergeBaseOption = app.Option(
                                                    "-mb|--merge-base",
                                                    "For merge: the common base version of the data document (git's %O)",
                                                    CommandOptionType.SingleValue);

            var mergeOursOption = app.Option(
                                                    "-mo|--merge-ours",
                                                    "For merge: the current version, which the merge is written over (git's %A)",
                                                    CommandOptionType.SingleValue);

            var mergeTheirsOption = app.Option(
                                                    "-mt|--merge-theirs",
                                                    "For merge: the other branch's version (git's %B)",
                                                    CommandOptionType.SingleValue);

            var mergePathOption = app.Option(
                                                    "-mp|--merge-path",
                                                    "For merge: the file's path in the working tree (git's %P) [optional]",
                                                    CommandOptionType.SingleValue);

            // The build options are copied only when given. The matching ToolsOptions strings stay
            // null otherwise.
            var gitDirectoryOption = app.Option(
                                                    "-gd|--git-directory",
                                                    "For build: the repository the artifacts are read out of [defaults to the current directory]",
                                                    CommandOptionType.SingleValue);

            var buildFileOption = app.Option(
                                                    "-bf|--build-file",
                                                    "For build: the deployment file to build, read from disk, XML or JSON",
                                                    CommandOptionType.SingleValue);

            var buildRevisionOption = app.Option(
                                                    "-at|--at",
                                                    "For build: read every artifact and definition at this revision instead of the version each item was pinned at [optional]",
                                                    CommandOptionType.SingleValue);

            var workBranchOption = app.Option(
                                                    "-wb|--work-branch",
                                                    "For build: a branch name to take the work item from when none is given [optional]",
                                                    CommandOptionType.SingleValue);

            var taskIdPatternOption = app.Option(
                                                    "-tp|--task-pattern",
                                                    "For build: the pattern that finds the work item in a branch name [optional, defaults to the built-in patterns]",
                                                    CommandOptionType.SingleValue);

            // Repeatable: each --name becomes its own indexed key under Changes:Name, read back as
            // a list.
            var componentNamesOption = app.Option(
                                                    "-nm|--name",
                                                    "For changes: a component to check, by name within --category; give it once per component [optional]",
                                                    CommandOptionType.MultipleValue);

            var extractOption = app.Option(
                                                    "-ex|--extract",
                                                    "For changes: re-extract the components found changed into the workspace, as the checked database holds them, so against a downstream environment that environment's rows; needs --license-key [optional]",
                                                    CommandOptionType.NoValue);

            // Repeatable like --name. With none given, the ExtractStatuses list is empty.
            var extractStatusOption = app.Option(
                                                    "-es|--extract-status",
                                                    "For changes, with --extract: a status whose components are re-extracted, Changed (the default) or ReExtract; give it once per status [optional]",
                                                    CommandOptionType.MultipleValue);

            var includeChangesetTemplatesOption = app.Option(
                                                    "-ic|--include-changeset-templates",
                                                    "For changes, with --extract: also re-extract, whole, the components of templates that deploy changesets [optional]",
                                                    CommandOptionType.NoValue);

            var reportFileOption = app.Option(
                                                    "-rf|--report-file",
                                                    "For changes: also write the report to this file, as JSON [optional]",
                                                    CommandOptionType.SingleValue);

            var updateChecksumsOption = app.Option(
                                                    "-uc|--update-checksums",
                                                    "For changes: give each component that reads ReExtract the checksum of the rows its document holds (after a merge, an edit or a changeset pull), computed by the checked database, keeping the rows, then check again; one whose template changed since it was extracted stays ReExtract [optional]",
                                                    CommandOptionType.NoValue);

            var failOnChangesOption = app.Option(
                                                    "-fc|--fail-on-changes",
                                                    "For changes: exit with code 2 when a component is not up to date, and 1 when nothing was checked or a component could not be [optional]",
                                                    CommandOptionType.NoValue);

            // Filled by the parsing callback and captured by the execute callback; it is the
            // hand-off from option parsing to host configuration. Dictionary.Add throws on a
            // repeated key. Each branch below therefore adds a key that no other branch adds,
            // including the if/else pairs that share one key.
            var arguments = new Dictionary<string, string>();

            // Runs once the arguments have been parsed and before the execute handler. The
            // dictionary, the log level and the start-up message are therefore in place before the
            // host is built.
            app.OnParsingComplete(_ => {
                // A missing --command-name becomes "release", so CommandName is always present.
                arguments.Add(CommandName, commandNameOption.HasValue() ? commandNameOption.Value()! : "release");

                if (databaseOption.HasValue()) {
                    arguments.Add(Database, databaseOption.Value()!);
                }

                if (connectionStringOption.HasValue()) {
                    arguments.Add(ConnectionString, connectionStringOption.Value()!);
                }

                if (walletLocationOption.HasValue()) {
                    arguments.Add(WalletLocation, walletLocationOption.Value()!);
                }

                if (auditEnabledOption.HasValue()) {
                    arguments.Add(AuditEnabled, "true");
                }

                if (auditHistoryIdOption.HasValue()) {
                    arguments.Add(AuditHistoryId, auditHistoryIdOption.Value()!);
                }

                // These three keys are always written. Because the argument dictionary is the last
                // configuration source, values for them in appsettings.json or environment
                // variables never take effect.
                arguments.Add(AuditHistoryTable, auditHistoryTableOption.HasValue() ? auditHistoryTableOption.Value()! : "ADS_DEPLOYMENT_HISTORY");
                arguments.Add(AuditReversalTable, auditReversalTableOption.HasValue() ? auditReversalTableOption.Value()! : "ADS_DEPLOYMENT_REVERSAL");
                arguments.Add(AuditSummaryTable, auditSummaryTableOption.HasValue() ? auditSummaryTableOption.Value()! : "ADS_DEPLOYMENT_SUMMARY");

                if (auditSchemaOption.HasValue()) {
                    arguments.Add(AuditSchema, auditSchemaOption.Value()!);
                }

                if (auditDatabaseOption.HasValue()) {
                    arguments.Add(AuditDatabase, auditDatabaseOption.Value()!);
                }

                if (auditInitializeOption.HasValue()) {
                    arguments.Add(AuditInitialize, "true");
                }

                if (licenseKeyOption.HasValue()) {
                    arguments.Add(LicenseKey, licenseKeyOption.Value()!);
                }

                // Added even when the option is absent, with a null value. ToolsOptions then gets
                // an empty WorkItem and a VersionNumber of 0.
                arguments.Add(WorkItem, workItemOption.Value()!);
                arguments.Add(VersionNumber, versionNumberOption.Value()!);

                // An explicit --artifact-name wins. A work item starting with '@' gets a UTC
                // timestamp of seventeen digits in yyyyMMddHHmmssfff order, which changes every
                // millisecond. Otherwise the work item and version are joined by a hyphen: work
                // item WI-7 and version 3 give "WI-7-3". A missing part contributes nothing,
                // because concatenating null yields an empty string.
                if (artifactNameOption.HasValue()) {
                    arguments.Add(ArtifactName, artifactNameOption.Value()!);
                } else if (workItemOption.Value() is { } workItemValue && workItemValue.StartsWith('@')) {
                    arguments.Add(ArtifactName, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}");
                } else {
                    arguments.Add(ArtifactName, workItemOption.Value() + "-" + versionNumberOption.Value());
                }

                if (reversalIdOption.HasValue()) {
                    arguments.Add(AuditReversalId, reversalIdOption.Value()!);
                }

                if (reversalEnabledOption.HasValue()) {
                    arguments.Add(ReversalEnabled, "true");
                }

                if (manifestRegExpOption.HasValue()) {
                    arguments.Add(ManifestRegExp, manifestRegExpOption.Value()!);
                }

                if (workingDirectoryOption.HasValue()) {
                    arguments.Add(WorkingDirectory, workingDirectoryOption.Value()!);
                } else {
                    // Captured now, so later changes to the current directory do not move the
                    // working directory.
                    arguments.Add(WorkingDirectory, Directory.GetCurrentDirectory());
                }

                if (outputDirectoryOption.HasValue()) {
                    arguments.Add(OutputDirectory, outputDirectoryOption.Value()!);
                }

                if (operationOption.HasValue()) {
                    arguments.Add(Operation, operationOption.Value()!);
                }

                if (categoryOption.HasValue()) {
                    arguments.Add(Category, categoryOption.Value()!);
                }

                if (mergeBaseOption.HasValue()) {
                    arguments.Add(MergeBase, mergeBaseOption.Value()!);
                }

                if (mergeOursOption.HasValue()) {
                    arguments.Add(MergeOurs, mergeOursOption.Value()!);
                }

                if (mergeTheirsOption.HasValue()) {
                    arguments.Add(MergeTheirs, mergeTheirsOption.Value()!);
                }

                if (mergePathOption.HasValue()) {
                    arguments.Add(MergePath, mergePathOption.Value()!);
                }

                if (gitDirectoryOption.HasValue()) {
                    arguments.Add(GitDirectory, gitDirectoryOption.Value()!);
                }

                if (buildFileOption.HasValue()) {
                    arguments.Add(BuildFile, buildFileOption.Value()!);
                }

                if (buildRevisionOption.HasValue()) {
                    arguments.Add(BuildRevision, buildRevisionOption.Value()!);
                }

                if (workBranchOption.HasValue()) {
                    arguments.Add(WorkBranch, workBranchOption.Value()!);
                }

                if (taskIdPatternOption.HasValue()) {
                    arguments.Add(TaskIdPattern, taskIdPatternOption.Value()!);
                }

                // --name A --name B becomes Changes:Name:0 = A and Changes:Name:1 = B. The options
                // mapping binds these back into a two-item list in the same order.
                for (var i = 0; i < componentNamesOption.Values.Count; i++) {
                    arguments.Add($"{Names}:{i}", componentNamesOption.Values[i]!);
                }

                if (extractOption.HasValue()) {
                    arguments.Add(Extract, "true");
                }

                // The same indexed pattern as the component names, under Changes:ExtractStatus.
                for (var i = 0; i < extractStatusOption.Values.Count; i++) {
                    arguments.Add($"{ExtractStatuses}:{i}", extractStatusOption.Values[i]!);
                }

                if (includeChangesetTemplatesOption.HasValue()) {
                    arguments.Add(IncludeChangesetTemplates, "true");
                }

                if (reportFileOption.HasValue()) {
                    arguments.Add(ReportFile, reportFileOption.Value()!);
                }

                if (failOnChangesOption.HasValue()) {
                    arguments.Add(FailOnChanges, "true");
                }

                if (updateChecksumsOption.HasValue()) {
                    arguments.Add(UpdateChecksums, "true");
                }

                if (templateDirectoryOption.HasValue()) {
                    arguments.Add(TemplateDirectory, templateDirectoryOption.Value()!);
                }

                if (statementTimeoutOption.HasValue()) {
                    arguments.Add(StatementTimeout, statementTimeoutOption.Value()!);
                }

                if (rollbackTransactionOption.HasValue()) {
                    arguments.Add(RollbackTransaction, "true");
                }

                if (defaultSchemaOption.HasValue()) {
                    arguments.Add(DefaultSchema, defaultSchemaOption.Value()!);
                }

                if (deployPackageOption.HasValue()) {
                    arguments.Add(DeployPackage, deployPackageOption.Value()!);
                }

                if (packageAuthorOption.HasValue()) {
                    arguments.Add(PackageAuthor, packageAuthorOption.Value()!);
                }

                if (packageDescriptionOption.HasValue()) {
                    arguments.Add(PackageDescription, packageDescriptionOption.Value()!);
                }

                if (packageFileOption.HasValue()) {
                    arguments.Add(PackageFile, packageFileOption.Value()!);
                }

                if (packageIdOption.HasValue()) {
                    arguments.Add(PackageId, packageIdOption.Value()!);
                }

                if (packageVersionOption.HasValue()) {
                    arguments.Add(PackageVersion, packageVersionOption.Value()!);
                }

                // Only one of the two spellings can supply PackageDirectory. Checking
                // --package-directory first gives it precedence.
                if (packageDirectoryOption.HasValue()) {
                    arguments.Add(PackageDirectory, packageDirectoryOption.Value()!);
                } else if (artifactsDirectoryOption.HasValue()) {
                    arguments.Add(PackageDirectory, artifactsDirectoryOption.Value()!);
                }

                if (packageInvariantOption.HasValue()) {
                    arguments.Add(PackageInvariant, "true");
                }

                if (cleanOutputOption.HasValue()) {
                    arguments.Add(CleanOutput, "true");
                }

                // --include a --include b produces Include:0 = a and Include:1 = b.
                for (var i = 0; i < includeOption.Values.Count; i++) {
                    arguments.Add($"{Include}:{i}", includeOption.Values[i]!);
                }

                if (environmentNameOption.HasValue()) {
                    arguments.Add(EnvironmentName, environmentNameOption.Value()!);
                }

                if (tnsAdminOption.HasValue()) {
                    arguments.Add(TnsAdmin, tnsAdminOption.Value()!);
                }

                if (outputLogFileOption.HasValue()) {
                    arguments.Add(OutputLogFile, outputLogFileOption.Value()!);
                }

                if (packageRepositoryUriOption.HasValue()) {
                    arguments.Add(PackageRepositoryUri, packageRepositoryUriOption.Value()!);
                }

                if (packageRepositoryApiKeyOption.HasValue()) {
                    arguments.Add(PackageRepositoryApiKey, packageRepositoryApiKeyOption.Value()!);
                }

                if (packageRepositoryApiKeyHeaderOption.HasValue()) {
                    arguments.Add(PackageRepositoryApiKeyHeader, packageRepositoryApiKeyHeaderOption.Value()!);
                }

                // The key is set by the flag, or forced on when --database is Oracle in any letter
                // case, for example "oracle". For any other database without the flag, no key is
                // added and other sources decide.
                if (inverseReversalOption.HasValue()) {
                    arguments.Add(InverseReversal, "true");
                } else if (databaseOption.Value() is { } databaseValue
                            && databaseValue.Equals("Oracle", StringComparison.OrdinalIgnoreCase)) {
                    arguments.Add(InverseReversal, "true");
                }

                // Applied before the start-up message below, so that message is already filtered
                // by the chosen level. Unknown or missing text leaves the level as it was.
                SetLogLevel(logLevelOption.Value());

                Logger.LogInformation("Starting EldeTia Release: Version {Version}", informationalVersion);

            });

            // Records exit code 1, which Main later passes to Environment.Exit, and logs the
            // validation message.
            app.OnValidationError(result => {
                Environment.ExitCode = 1;

                Logger.LogError("Validation error: {ErrorMessage}", result.ErrorMessage);
            });

            // The token from the command-line application is passed to RunAsync, so a cancellation
            // requested there also stops the host. RunAsync returns once the host has stopped.
            app.OnExecuteAsync(async token => {
                await CreateHostBuilder(arguments).Build().RunAsync(token);
            });

            await app.ExecuteAsync(args).ConfigureAwait(false);

            // Exits explicitly with Environment.ExitCode, which stays 0 unless the validation
            // handler or code running in the host changed it. Environment.Exit ends the process
            // even if other foreground threads are still running.
            Environment.Exit(Environment.ExitCode);
        } catch (Exception ex) {
            Logger.LogError(ex, "Unhandled exception");
            Console.Error.WriteLine($"EldeTia.Release fatal error: {ex.GetBaseException().Message}");
            Console.Error.WriteLine($"Exception type: {ex.GetType().FullName}");
            // Only the direct inner exception is printed; deeper ones are covered by the
            // base-exception message above.
            if (ex.InnerException != null)
                Console.Error.WriteLine($"Inner exception: {ex.InnerException.GetType().FullName}: {ex.InnerException.Message}");
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Matches the text case-insensitively against the names Trace, Debug, Information, Warning and
    /// Critical, and passes the match to LogManager.SetLogLevel; "debug" and "DEBUG" both select
    /// Debug. Any other text, such as Error, None or a number, leaves the level unchanged. Null or
    /// blank input does the same.
    /// </summary>
    private static void SetLogLevel(string? logLevel) {
        try {
            if (!string.IsNullOrWhiteSpace(logLevel)) {
                if (string.Equals(logLevel, LogLevel.Trace.ToString(), StringComparison.OrdinalIgnoreCase)) {
                    LogManager.SetLogLevel(LogLevel.Trace);
                    return;
                } else if (string.Equals(logLevel, LogLevel.Debug.ToString(), StringComparison.OrdinalIgnoreCase)) {
                    LogManager.SetLogLevel(LogLevel.Debug);
                    return;
                } else if (string.Equals(logLevel, LogLevel.Information.ToString(), StringComparison.OrdinalIgnoreCase)) {
                    LogManager.SetLogLevel(LogLevel.Information);
                    return;
                } else if (string.Equals(logLevel, LogLevel.Warning.ToString(), StringComparison.OrdinalIgnoreCase)) {
                    LogManager.SetLogLevel(LogLevel.Warning);
                    return;
                } else if (string.Equals(logLevel, LogLevel.Critical.ToString(), StringComparison.OrdinalIgnoreCase)) {
                    LogManager.SetLogLevel(LogLevel.Critical);
                    return;
                }
            }
        } catch (Exception ex) {
            // Errors are logged and swallowed, so a problem setting the level never stops
            // start-up.
            Logger.LogError(ex, "Exception");
        }
    }

    /// <summary>
    /// Uses a plain HostBuilder, which, unlike Host.CreateDefaultBuilder, adds no default
    /// configuration sources or logging providers. The only application configuration sources are
    /// the three added here. ConfigureLogging gets an empty callback, and logging in this class
    /// goes through the static Logger.
    /// </summary>
    private static IHostBuilder CreateHostBuilder(Dictionary<string, string> arguments) =>
        new HostBuilder()
            .ConfigureLogging(_ => {})
            .ConfigureAppConfiguration(
                (_, configApp) => {
                    Logger.LogDebug("Running ConfigureAppConfiguration");
                    // Source order sets precedence: for the same key a later source wins.
                    // Environment variables therefore override appsettings.json, and the parsed
                    // arguments override both. appsettings.json may be missing and is reloaded
                    // when it changes.
                    configApp
                        .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                        .AddEnvironmentVariables();

                    // The ! only silences the nullable warning. The dictionary can hold null
                    // values, for the work item and version when they are not given, and the
                    // in-memory source accepts them.
                    configApp.AddInMemoryCollection(arguments!);
                })
            .ConfigureServices(
                (hostContext, services) => {
                    // Every service is a singleton, so each interface has one shared instance for
                    // the host's lifetime. ToolsApp is registered as a hosted service, so it is
                    // started when RunAsync starts the host.
                    Logger.LogDebug("Running ConfigureServices");

                    services
                        .AddSingleton<IReleaseService, ReleaseService>()
                        .AddSingleton<IReversalService, ReversalService>()
                        .AddSingleton<IInflateService, InflateService>()
                        .AddSingleton<IMergeService, MergeService>()
                        .AddSingleton<IDefinitionsService, DefinitionsService>()
                        .AddSingleton<IBuildService, BuildService>()
                        .AddSingleton<IChangesService, ChangesService>()
                        .AddSingleton<IArtifactInflationService, ArtifactInflationService>()
                        .AddSingleton<IManifestService, ManifestService>()
                        .AddSingleton<IPackagingService, PackagingService>()
                        .AddSingleton<IConnectionProviderFactory, ConnectionProviderFactory>()
                        .AddSingleton<IMicrosoftTableBuilder, MicrosoftTableBuilder>()
                        .AddSingleton<IOracleTableBuilder, OracleTableBuilder>()
                        .AddSingleton<ITableSchemaCacheService, TableSchemaCacheService>()
                        .AddSingleton<IDatabaseModelService, DatabaseModelService>()
                        .AddSingleton<IMicrosoftScriptingProvider, MicrosoftScriptingProvider>()
                        .AddSingleton<IOracleScriptingProvider, OracleScriptingProvider>()
                        .AddSingleton<IScriptService, ScriptService>()
                        .AddSingleton<IDocumentChecksumService, DocumentChecksumService>()
                        .AddSingleton<IComponentService, ComponentService>()
                        .AddSingleton<ITemplateProvider, TemplateProvider>()
                        .AddSingleton<IDataDocumentExpander, DataDocumentExpander>()
                        .AddSingleton<IAuditServiceProvider, AuditServiceProvider>()
                        .AddHostedService<ToolsApp>()
                        .Configure<ToolsOptions>(settings => {
                            // This callback runs when ToolsOptions is first resolved and reads the
                            // final merged configuration, so every key follows the precedence
                            // above. Strings read with ! are null when no source supplies them;
                            // those with ?? string.Empty become empty instead.
                            settings.CommandName = hostContext.Configuration.GetValue<string>(CommandName)!;
                            settings.Database = hostContext.Configuration.GetValue<string>(Database)!;
                            settings.EnvironmentName = hostContext.Configuration.GetValue<string>(EnvironmentName)!;
                            settings.ConnectionString = hostContext.Configuration.GetValue<string>(ConnectionString)!;
                            settings.WalletLocation = hostContext.Configuration.GetValue<string>(WalletLocation)!;
                            // Boolean settings parse "true" and "false" in any letter case and
                            // read false when absent. Text such as "yes" makes options resolution
                            // throw InvalidOperationException.
                            settings.AuditEnabled = hostContext.Configuration.GetValue<bool>(AuditEnabled);
                            // Int settings convert the stored text: "12" gives 12, absent gives 0,
                            // and non-numeric text makes options resolution throw
                            // InvalidOperationException.
                            settings.AuditHistoryId = hostContext.Configuration.GetValue<int>(AuditHistoryId);
                            settings.AuditHistoryTableName = hostContext.Configuration.GetValue<string>(AuditHistoryTable) ?? string.Empty;
                            settings.AuditSummaryTableName = hostContext.Configuration.GetValue<string>(AuditSummaryTable) ?? string.Empty;
                            settings.AuditReversalTableName = hostContext.Configuration.GetValue<string>(AuditReversalTable) ?? string.Empty;
                            settings.AuditInitialize = hostContext.Configuration.GetValue<bool>(AuditInitialize);
                            settings.AuditSchema = hostContext.Configuration.GetValue<string>(AuditSchema) ?? string.Empty;
                            settings.AuditDatabase = hostContext.Configuration.GetValue<string>(AuditDatabase) ?? string.Empty;
                            settings.LicenseKey = hostContext.Configuration.GetValue<string>(LicenseKey)!;
                            settings.AuditReversalId = hostContext.Configuration.GetValue<int>(AuditReversalId);
                            settings.WorkItem = hostContext.Configuration.GetValue<string>(WorkItem) ?? string.Empty;
                            // Read as int under the "Version" key, so a version such as "1.2"
                            // fails here even though the artifact name already used it as text.
                            settings.VersionNumber = hostContext.Configuration.GetValue<int>(VersionNumber);
                            settings.ArtifactName = hostContext.Configuration.GetValue<string>(ArtifactName) ?? string.Empty;
                            settings.ReversalEnabled = hostContext.Configuration.GetValue<bool>(ReversalEnabled);
                            settings.ManifestRegExp = hostContext.Configuration.GetValue<string>(ManifestRegExp)!;
                            settings.WorkingDirectory = hostContext.Configuration.GetValue<string>(WorkingDirectory) ?? string.Empty;
                            settings.OutputDirectory = hostContext.Configuration.GetValue<string>(OutputDirectory)!;
                            settings.TemplateDirectory = hostContext.Configuration.GetValue<string>(TemplateDirectory)!;
                            // Seconds as an int, 0 when no source supplies the key.
                            settings.StatementTimeout = hostContext.Configuration.GetValue<int>(StatementTimeout);
                            settings.RollbackTransaction = hostContext.Configuration.GetValue<bool>(RollbackTransaction);
                            settings.DefaultSchema = hostContext.Configuration.GetValue<string>(DefaultSchema)!;
                            settings.DeployPackage = hostContext.Configuration.GetValue<string>(DeployPackage)!;
                            settings.PackageAuthor = hostContext.Configuration.GetValue<string>(PackageAuthor)!;
                            settings.PackageDescription = hostContext.Configuration.GetValue<string>(PackageDescription)!;
                            settings.PackageFile = hostContext.Configuration.GetValue<string>(PackageFile)!;
                            settings.PackageId = hostContext.Configuration.GetValue<string>(PackageId)!;
                            settings.PackageVersion = hostContext.Configuration.GetValue<string>(PackageVersion)!;
                            settings.PackageDirectory = hostContext.Configuration.GetValue<string>(PackageDirectory)!;
                            settings.PackageInvariant =  hostContext.Configuration.GetValue<bool>(PackageInvariant);
                            settings.CleanOutput =  hostContext.Configuration.GetValue<bool>(CleanOutput);
                            // Binds the indexed Include keys into a list; with none, an empty list
                            // is used rather than null.
                            settings.Include = hostContext.Configuration.GetSection(Include).Get<List<string>>() ?? [];
                            settings.TnsAdmin = hostContext.Configuration.GetValue<string>(TnsAdmin)!;
                            settings.OutputLogFile = hostContext.Configuration.GetValue<string>(OutputLogFile)!;
                            var packageRepositoryUriValue = hostContext.Configuration.GetValue<string>(PackageRepositoryUri);
                            // Blank or missing text gives null. Any other text must form an
                            // absolute URI: a relative value such as "packages" makes new Uri
                            // throw UriFormatException during options resolution.
                            settings.PackageRepositoryUri = string.IsNullOrWhiteSpace(packageRepositoryUriValue) ? null : new Uri(packageRepositoryUriValue);
                            // The API key and its header name stay null when not supplied, unlike
                            // the settings that fall back to empty strings.
                            settings.PackageRepositoryApiKey = hostContext.Configuration.GetValue<string>(PackageRepositoryApiKey);
                            settings.PackageRepositoryApiKeyHeader = hostContext.Configuration.GetValue<string>(PackageRepositoryApiKeyHeader);
                            // True for the flag or for an Oracle database, as decided during
                            // parsing, or when another configuration source sets it.
                            settings.InverseReversal =  hostContext.Configuration.GetValue<bool>(InverseReversal);
                            settings.Operation = hostContext.Configuration.GetValue<string>(Operation);
                            settings.Category = hostContext.Configuration.GetValue<string>(Category);
                            settings.MergeBase = hostContext.Configuration.GetValue<string>(MergeBase);
                            settings.MergeOurs = hostContext.Configuration.GetValue<string>(MergeOurs);
                            settings.MergeTheirs = hostContext.Configuration.GetValue<string>(MergeTheirs);
                            settings.MergePath = hostContext.Configuration.GetValue<string>(MergePath);
                            settings.GitDirectory = hostContext.Configuration.GetValue<string>(GitDirectory);
                            settings.BuildFile = hostContext.Configuration.GetValue<string>(BuildFile);
                            settings.BuildRevision = hostContext.Configuration.GetValue<string>(BuildRevision);
                            settings.WorkBranch = hostContext.Configuration.GetValue<string>(WorkBranch);
                            settings.TaskIdPattern = hostContext.Configuration.GetValue<string>(TaskIdPattern);
                            // --name values come back as a list in the order they were given; with
                            // none, an empty list.
                            settings.Names = hostContext.Configuration.GetSection(Names).Get<List<string>>() ?? [];
                            settings.Extract = hostContext.Configuration.GetValue<bool>(Extract);
                            // Status texts are passed through as given; with none, the list is
                            // empty.
                            settings.ExtractStatuses = hostContext.Configuration.GetSection(ExtractStatuses).Get<List<string>>() ?? [];
                            settings.IncludeChangesetTemplates = hostContext.Configuration.GetValue<bool>(IncludeChangesetTemplates);
                            settings.ReportFile = hostContext.Configuration.GetValue<string>(ReportFile);
                            settings.FailOnChanges = hostContext.Configuration.GetValue<bool>(FailOnChanges);
                            // The last two changes flags are plain booleans: false unless a
                            // configuration source sets them to true.
                            settings.UpdateChecksums = hostContext.Configuration.GetValue<bool>(UpdateChecksums);
                        });
                })
            .UseConsoleLifetime();
}
