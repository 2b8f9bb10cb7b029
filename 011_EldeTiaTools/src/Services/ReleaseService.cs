/*
 * Deploys the SQL scripts listed in one or more manifest files to the configured database, and can
 * also write a reversal package that undoes the deployment. Execute checks the license and
 * connectivity, may prepare audit tables, may install a source package, and then passes each
 * manifest found to ProcessManifest in turn. ProcessManifest expands data documents, opens an
 * audit record, builds reversal scripts through CreateReversalScripts before any deployment script
 * runs, executes the scripts, and then packages the reversal output. The shared ToolsOptions
 * instance carries state between these steps: AuditHistoryId is written per manifest and read when
 * audit reversal records are created.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using EldeTia.Common.Logging;
using EldeTia.Common.Model;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Services;
using EldeTia.Common.Utils;
using EldeTia.Database;
using EldeTia.Database.Audit;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Provider;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.PackageManager;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using EldeTia.Tools.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace EldeTia.Tools.Services;

public sealed class ReleaseService : IReleaseService, IDisposable
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IScriptService _scriptService;
    private readonly ITemplateProvider _templateProvider;
    private readonly IAuditServiceProvider _auditServiceProvider;
    private readonly IConnectionProviderFactory _connectionProviderFactory;
    private readonly IPackagingService _packagingService;
    private readonly IManifestService _manifestService;
    private readonly IDataDocumentExpander _dataDocumentExpander;
    private readonly IDatabaseModelService _databaseModelService;
    private readonly ToolsOptions _options;
    /// <summary>
    /// Passed to every ExecuteScripts call. It is NoCommit only when RollbackTransaction is set;
    /// otherwise it keeps the enum's default value.
    /// </summary>
    private readonly CommitMode _commitMode;

    public ReleaseService(
        IConnectionProviderFactory connectionProviderFactory,
        IScriptService scriptService,
        ITemplateProvider templateProvider,
        IAuditServiceProvider auditServiceProvider,
        IManifestService manifestService,
        IPackagingService packagingService,
        IDataDocumentExpander dataDocumentExpander,
        IDatabaseModelService databaseModelService,
        IOptions<ToolsOptions> options)
    {
        // Only options and databaseModelService are null-checked here; the other dependencies are
        // stored as given.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(databaseModelService);

        _databaseModelService = databaseModelService;
        _scriptService = scriptService;
        _templateProvider = templateProvider;
        _auditServiceProvider = auditServiceProvider;
        _connectionProviderFactory = connectionProviderFactory;
        _manifestService = manifestService;
        _packagingService = packagingService;
        _dataDocumentExpander = dataDocumentExpander;
        _options = options.Value;

        if (_options.RollbackTransaction)
            _commitMode = CommitMode.NoCommit;

        // These checks only log and return early, which skips the checks after them; they do not
        // change AuditEnabled, so later audit calls still depend on that flag alone.
        if (!_options.AuditEnabled)
        {
            _logger.LogDebug("Database audit logging is turned off.");
            return;
        }

        if (string.IsNullOrWhiteSpace(_options.AuditHistoryTableName))
        {
            _logger.LogDebug("Database audit logging is turned off (no audit history table specified)");
            return;
        }

        if (string.IsNullOrWhiteSpace(_options.AuditSummaryTableName))
        {
            _logger.LogDebug("Database audit logging is turned off (no audit summary table specified)");
            return;
        }

        if (string.IsNullOrWhiteSpace(_options.AuditReversalTableName))
        {
            _logger.LogDebug("Database reversal feature is turned off (no audit reversal table specified)");
        }
    }

    /// <summary>
    /// Returns 1 when the license check fails, the database cannot be reached, audit tables cannot
    /// be created, or a manifest fails with a connection-type error, and returns 0 once every
    /// manifest has been processed. Any other failure (a missing directory, no manifests, no work
    /// item, a deployment error) is thrown to the caller.
    /// </summary>
    public async Task<int> Execute(CancellationToken cancellationToken)
    {
        // The license is only required when ReversalEnabled is set, so this passes trivially for
        // plain deployments.
        if (!ValidateLicense())
            return 1;

        _logger.LogInformation("Deploying to environment {EnvironmentName}", _options.EnvironmentName);

        // Verify connectivity before anything else so we fail fast with a clear message.
        try
        {
            using IDbConnection conn = _connectionProviderFactory.CreateConnectionProvider().GetConnection();
            // The provider may return a connection that is already open, so Open is only called
            // when it is not.
            if (conn.State != ConnectionState.Open)
                conn.Open();
            _logger.LogInformation("Database connection verified successfully");
        }
        catch (Exception ex)
        {
            LogConnectionFailure(ex);
            return 1;
        }

        // Tables are created once, before any manifest is processed, so that later audit calls
        // have tables to write into.
        if (_options.AuditEnabled && _options.AuditInitialize)
        {
            try
            {
                await _auditServiceProvider.GetAuditService(_connectionProviderFactory.CreateConnectionProvider()).CreateTables(_options);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize audit tables. Verify the audit table configuration and database permissions.");
                return 1;
            }
        }

        DirectoryInfo workingDirectory = new(_options.WorkingDirectory);
        // When DeployPackage is set, WorkingDirectory acts as the local package source, and the
        // directory the package is installed into replaces it as the place where manifests are
        // searched.
        if (!string.IsNullOrWhiteSpace(_options.DeployPackage))
        {
            // We have a package to install
            (string, NuGet.Versioning.NuGetVersion) packageInformation = _packagingService.GetPackageNameAndVersion(_options.DeployPackage);
            string packageName = packageInformation.Item1;
            NuGet.Versioning.NuGetVersion packageVersion = packageInformation.Item2;
            _logger.LogInformation("Deploying from package: {PackageName} version {PackageVersion}", packageName, packageVersion);
            NuGet.Configuration.PackageSource primarySource = new(_options.WorkingDirectory);
            PackageManagerService packageManager = new(primarySource, _options.WorkingDirectory);
            PackageEntry primaryPackage = new(packageName, string.Empty, string.Empty, [ packageVersion ], primarySource, true);
            // A null result from the install is turned into a DirectoryNotFoundException that
            // names the package, version and source.
            workingDirectory = await packageManager.TryInstallPackagesAsync(primaryPackage)
                ?? throw new DirectoryNotFoundException($"Package {packageName} version {packageVersion} could not be installed from {_options.WorkingDirectory}.");
        }

        if (!workingDirectory.Exists)
            throw new DirectoryNotFoundException("Path '" + workingDirectory.FullName + "' not found.");

        // InitializeScriptItems has to run before GetManifestFiles or GetScriptItems are called on
        // this instance, and the same instance is then passed to ProcessManifest.
        DirectoryManifestService manifestService = new(workingDirectory, _options.ManifestRegExp);
        manifestService.InitializeScriptItems();
        if (manifestService.GetManifestFiles().Length == 0)
            throw new FileNotFoundException("Error locating manifests in '" + workingDirectory.FullName + "', aborting...");

        // The work item check comes after manifest discovery, so a missing manifest directory is
        // reported before a missing work item.
        string workItem = _options.WorkItem;
        if (string.IsNullOrWhiteSpace(workItem))
            throw new ConfigurationException("A work item is required for a release.");

        Regex? workItemRegex = null;
        // A leading '@' makes the rest of the work item a case-insensitive pattern that is matched
        // against each manifest file name. For example, "@WI-\d+" applied to "WI-42_release.mf"
        // gives the work item "WI-42".
        if (workItem.StartsWith('@'))
        {
            _logger.LogInformation("WorkItem Regex: {WorkItemRegex}", workItem[1..]);
            workItemRegex = new Regex(workItem[1..], RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        foreach (FileInfo f in manifestService.GetManifestFiles())
        {
            // With a pattern, the work item is recomputed for every manifest. A file name with no
            // match produces an empty work item, which ProcessManifest then replaces with a
            // timestamp when it names the folder.
            if (workItemRegex is not null)
                workItem = workItemRegex.Match(f.Name).Value;

            _logger.LogInformation("Processing manifest: {ManifestFile} for WorkItem {WorkItem}", f.Name, workItem);
            try
            {
                // Manifests run one after another. A connection-type failure ends the run with
                // code 1, while any other exception propagates and skips the remaining manifests.
                await ProcessManifest(f, manifestService, workItem, cancellationToken);
            }
            catch (Exception ex) when (IsConnectionException(ex))
            {
                LogConnectionFailure(ex);
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// DatabaseConnectionException matches at once. Otherwise the whole InnerException chain is
    /// searched for an Oracle or SQL Server exception, matched by type-name string, whose message
    /// contains one of the listed fragments.
    /// </summary>
    private static bool IsConnectionException(Exception ex)
    {
        if (ex is DatabaseConnectionException)
            return true;
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            string typeName = current.GetType().Name;
            if (typeName is "OracleException" or "SqlException")
            {
                string msg = current.Message;
                // Only the "timeout" check ignores case. The other fragments, including "connect",
                // must match exactly as written.
                if (msg.Contains("ORA-12") ||
                    msg.Contains("ORA-01017") ||
                    msg.Contains("ORA-28") ||
                    msg.Contains("ORA-03") ||
                    msg.Contains("TNS") ||
                    msg.Contains("connect") ||
                    msg.Contains("listener") ||
                    msg.Contains("network") ||
                    msg.Contains("timeout", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Logs the environment, the most specific message available, provider-dependent hints, and
    /// finally the full exception at debug level.
    /// </summary>
    private void LogConnectionFailure(Exception ex)
    {
        _logger.LogError("Database connection failed for environment '{EnvironmentName}'", _options.EnvironmentName);

        // The first provider exception in the chain is preferred. Without one, the message of the
        // innermost exception is shown.
        Exception? databaseEx = FindDatabaseException(ex);
        if (databaseEx is not null)
            _logger.LogError("Oracle error: {Message}", databaseEx.Message.TrimEnd());
        else
            _logger.LogError("Error: {Message}", ex.GetBaseException().Message);

        // The Oracle hints are chosen when the configured Database name equals "Oracle", ignoring
        // case. The wallet and TNS hints only appear when those options are set.
        if (string.Equals(_options.Database, "Oracle", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Troubleshooting hints:");
            _logger.LogError("  - Verify the connection string Data Source matches a valid TNS entry or Easy Connect string");
            if (!string.IsNullOrWhiteSpace(_options.WalletLocation))
                _logger.LogError("  - Verify the wallet at '{WalletLocation}' is valid and not expired", _options.WalletLocation);
            if (!string.IsNullOrWhiteSpace(_options.TnsAdmin))
                _logger.LogError("  - Verify tnsnames.ora exists at '{TnsAdmin}'", _options.TnsAdmin);
            _logger.LogError("  - Verify the database is reachable from this machine and the listener is running");
            _logger.LogError("  - Verify the credentials (User ID/Password) are correct and the account is not locked");
        }
        else
        {
            _logger.LogError("  - Verify the connection string, server name, and credentials");
            _logger.LogError("  - Verify the database is reachable from this machine");
        }

        _logger.LogDebug(ex, "Full connection exception details");
    }

    /// <summary>
    /// Returns the first Oracle or SQL Server exception in the chain, whichever comes first.
    /// </summary>
    private static Exception? FindDatabaseException(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            string typeName = current.GetType().Name;
            if (typeName is "OracleException" or "SqlException")
                return current;
        }
        return null;
    }

    /// <summary>
    /// Runs one manifest end to end: expand data documents, open an audit record, decide where
    /// reversal output goes, build reversal scripts, execute the deployment, update the audit
    /// record, and optionally package the reversal. The finally block rewrites the output log and
    /// removes a temporary compensation folder even when a step throws.
    /// </summary>
    private async Task ProcessManifest(FileInfo manifestFile, DirectoryManifestService manifestService,
        string workItem, CancellationToken cancellationToken)
    {
        bool hasErrors = false;

        // The file is checked again here because ProcessManifest only receives the FileInfo
        // collected earlier by Execute.
        if (!manifestFile.Exists)
        {
            throw new FileNotFoundException("Manifest file not found: " + manifestFile.FullName);
        }

        IConnectionProvider connectionProvider = _connectionProviderFactory.CreateConnectionProvider();
        // This session is used both for inflating data documents and later for executing the
        // deployment scripts.
        IDatabaseSession dbSession = connectionProvider.GetDatabaseSession();

        // Every inflation error is logged before the single DeploymentException is thrown, so the
        // run aborts before any audit record is written or any script is executed.
        IReadOnlyList<string> inflationErrors = DataDocumentScriptInflater.Inflate(manifestService.GetScriptItems(manifestFile), _dataDocumentExpander, dbSession, _databaseModelService, _logger, cancellationToken);
        if (inflationErrors.Count > 0)
        {
            foreach (string error in inflationErrors)
                _logger.LogError("{Error}", error);
            throw new DeploymentException($"{inflationErrors.Count} data document(s) in manifest '{manifestFile.Name}' could not be inflated to SQL, aborting...");
        }

        if (_options.AuditEnabled)
        {
            IAuditService auditService = _auditServiceProvider.GetAuditService(_connectionProviderFactory.CreateConnectionProvider());
            // The new id is stored on the shared options object. CreateReversalScripts checks
            // AuditHistoryId > 0 before writing reversal records, and the audit update after
            // execution reads it through the options as well.
            _options.AuditHistoryId = await auditService.CreateAuditHistoryRecord(workItem, _options);
            if (_options.AuditHistoryId < 1)
                throw new DeploymentException("Error creating audit record, aborting...");
        }

        string? outputPackageFullPath = null;
        // A package path is only prepared when reversal is enabled and a PackageFile is named;
        // without a PackageDirectory this configuration is rejected before anything is deployed.
        if (_options.ReversalEnabled && !string.IsNullOrWhiteSpace(_options.PackageFile))
        {
            if (string.IsNullOrWhiteSpace(_options.PackageDirectory))
                throw new ConfigurationException("Cannot generate package " + _options.PackageFile + " unless an PackageDirectory is provided");
            outputPackageFullPath = Path.Combine(_options.PackageDirectory, _options.PackageFile);
        }

        bool isTempCompensationDirectory = false;
        string compensationDirectory;
        // The folder name is the work item, or a yyyyMMddHHmmss UTC timestamp when the work item
        // is blank. Only a folder under the temp path is marked for deletion in the finally block;
        // one under OutputDirectory is kept.
        if (string.IsNullOrWhiteSpace(_options.OutputDirectory))
        {
            compensationDirectory = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(workItem) ? DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) : workItem);
            isTempCompensationDirectory = true;
        }
        else
        {
            compensationDirectory = Path.Combine(_options.OutputDirectory, string.IsNullOrWhiteSpace(workItem) ? DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) : workItem);
        }

        try
        {
            Manifest? reversalManifest = null;
            // Reversal scripts are generated before ExecuteScripts runs, so any database reads
            // they make see the state that existed before this manifest is applied.
            if (_options.ReversalEnabled)
            {
                try
                {
                    reversalManifest = await CreateReversalScripts(manifestService.GetScriptItems(manifestFile), compensationDirectory, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error creating compensation scripts: '{ErrorMessage}'", ex.Message);
                    throw;
                }
            }

            // A negative StatementTimeout logs nothing here but is still passed to ExecuteScripts
            // below.
            if (_options.StatementTimeout > 0)
                _logger.LogInformation("Statement timeout override : {StatementTimeout} seconds", _options.StatementTimeout);
            else if (_options.StatementTimeout == 0)
                _logger.LogInformation("Statement timeout override : unlimited");
            List<IScriptItem> scriptItems = manifestService.GetScriptItems(manifestFile);
            // Target-database expressions are applied to this list just before it is executed.
            ScriptTargetDatabaseHelper.ApplyTargetDatabaseExpressions(scriptItems);
            DeploymentSummary deploymentSummary = dbSession.ExecuteScripts(scriptItems, _commitMode, ExecutionType.Consecutive, cancellationToken, null, _logger, _options.StatementTimeout);
            deploymentSummary.Write(_logger);
            // A cancelled run counts as failed for auditing, so no deployment summary is written
            // for it.
            bool deploymentFailed = deploymentSummary.HasErrors || deploymentSummary.WasCancelled;

            // CancellationToken.None makes sure the log is still written after the deployment
            // token has been cancelled.
            if (!string.IsNullOrWhiteSpace(_options.OutputLogFile))
                await File.WriteAllTextAsync(_options.OutputLogFile, InMemoryWriter.Instance.GetLog(), CancellationToken.None);

            if (_options.AuditEnabled)
            {
                // The in-memory log is compressed and stored on the audit record together with the
                // failure flag, whether the deployment succeeded or not.
                byte[] logCompressed = StringCompressor.Zip(InMemoryWriter.Instance.GetLog());
                IAuditService auditService = _auditServiceProvider.GetAuditService(_connectionProviderFactory.CreateConnectionProvider());
                await auditService.UpdateAuditRecordWithLogOutput(logCompressed, deploymentFailed, _options);
                // The summary row is written only for successful deployments and only when a
                // summary table name is configured.
                if (!deploymentFailed && !string.IsNullOrWhiteSpace(_options.AuditSummaryTableName))
                    await auditService.CreateDeploymentSummary(deploymentSummary, _options);
            }

            // Cancellation is checked before errors, so a cancelled run reports cancellation even
            // if errors were also recorded.
            if (deploymentSummary.WasCancelled)
                throw new DeploymentException("Deployment was cancelled and rolled back, aborting...");
            if (deploymentSummary.HasErrors)
                hasErrors = true;
            if (hasErrors)
                throw new DeploymentException("Errors detected in the deployment, aborting...");

            if (!string.IsNullOrWhiteSpace(outputPackageFullPath))
            {
                // A change means at least one table in the summary has a non-zero Deleted,
                // Inserted or Updated count.
                bool hasChanges = deploymentSummary.TableOrderedList.Any(l => l.Deleted > 0 || l.Inserted > 0 || l.Updated > 0);
                if (_options.PackageInvariant || hasChanges)
                {
                    // Generate a reversal only if the invariant option is set or if the deployment actually changed something
                    string deploymentLog = InMemoryWriter.Instance.GetLog();

                    // Both placeholders are replaced with the work item, ignoring case. For
                    // example, "rev-${WorkItem}.nupkg" with work item "WI-42" becomes
                    // "rev-WI-42.nupkg".
                    outputPackageFullPath = outputPackageFullPath
                        .Replace("${TaskId}", workItem, StringComparison.OrdinalIgnoreCase)
                        .Replace("${WorkItem}", workItem, StringComparison.OrdinalIgnoreCase);
                    _logger.LogInformation("Creating reversal package {OutputPackageFullPath}", outputPackageFullPath);

                    if (!Directory.Exists(_options.PackageDirectory))
                        Directory.CreateDirectory(_options.PackageDirectory ?? throw new ConfigurationException("A package directory is required to create a package."));

                    // reversalManifest is only null when reversal is disabled, and a package path
                    // only exists when reversal is enabled, so this branch expects it to be set.
                    if (reversalManifest is null)
                        throw new InvalidOperationException("Unexpected error, no manifest available for the output package");
                    // The reversal manifest, the deployment log and the JSON files are all placed
                    // in the compensation directory, which is then the input to CreatePackage.
                    reversalManifest.FilePath = Path.Combine(compensationDirectory, "manifest.mf");
                    _manifestService.Generate(reversalManifest);
                    await File.WriteAllTextAsync(Path.Combine(compensationDirectory, "deployment.log"), deploymentLog, cancellationToken);

                    try
                    {
                        // Copy all variable files to the package.
                        foreach (FileInfo fileInfo in manifestFile.Directory?.GetFiles("*.json", SearchOption.TopDirectoryOnly) ?? [])
                        {
                            _logger.LogInformation("Copying file '{FileName}' to reversal package.", fileInfo.Name);
                            // Only top-level *.json files next to the manifest are copied, and
                            // none is overwritten. A failed copy is logged but still lets the
                            // package be created.
                            fileInfo.CopyTo(Path.Combine(compensationDirectory, fileInfo.Name), false);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to copy variable files");
                    }

                    string packageFile = _packagingService.CreatePackage(compensationDirectory, workItem);

                    // The package is uploaded only when a repository URI is configured; otherwise
                    // it stays where CreatePackage wrote it.
                    if (_options.PackageRepositoryUri is not null)
                        await _packagingService.UploadPackage(packageFile);
                }
                else if (!_options.PackageInvariant && !hasChanges)
                {
                    // This branch is only reached when the package is optional (PackageInvariant
                    // off) and the summary shows no row changes.
                    _logger.LogInformation("No changes applied, skipping creation of reversal package");
                }
            }
        }
        finally
        {
            // The log is written again here so that a run that threw part way through still leaves
            // its latest output in the file; a failure while writing is only logged at debug
            // level.
            if (!string.IsNullOrWhiteSpace(_options.OutputLogFile))
            {
                try
                {
                    string finalLog = InMemoryWriter.Instance.GetLog();
                    if (!string.IsNullOrWhiteSpace(finalLog))
                        await File.WriteAllTextAsync(_options.OutputLogFile, finalLog, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to write output log file on cleanup");
                }
            }

            // Cleanup if this is a temporary compensation directory.
            if (isTempCompensationDirectory && _options.ReversalEnabled && Directory.Exists(compensationDirectory))
            {
                _logger.LogDebug("Deleting temporary compensation directory {CompensationDirectory}", compensationDirectory);
                // A temporary folder is deleted recursively only when reversal is enabled. Folders
                // under OutputDirectory are left in place.
                Directory.Delete(compensationDirectory, true);
            }
        }
    }

    /// <summary>
    /// Copies, transforms or generates one reversal script for each script item and returns a
    /// manifest listing them. Items are sorted into three groups by RollbackShift: "start" items
    /// come first in queue order, unshifted items next, and "end" items last. A script without
    /// metadata aborts the whole build.
    /// </summary>
    private async Task<Manifest> CreateReversalScripts(List<IScriptItem> scriptItems, string compensationDirectory, CancellationToken cancellationToken)
    {
        // sequence counts the reversal scripts written so far. It is increased before each audit
        // record, so the first script gets sequence 1.
        int sequence = 0;

        // InverseReversal walks the script items in reverse, and also changes how the "end" group
        // is ordered in the manifest at the bottom.
        if (_options.InverseReversal)
            scriptItems = scriptItems.AsEnumerable().Reverse().ToList();

        Queue<ManifestItem> reversalStartQueue = [];
        Queue<ManifestItem> reversalEndQueue = [];
        List<ManifestItem> manifestItems = [];

        foreach (IScriptItem scriptItem in scriptItems)
        {
            ScriptMetadata? scriptMetadata = ScriptMetadataHelper.GetArtifactMetadata(scriptItem.FilePath);

            if (scriptMetadata is null)
            {
                _logger.LogError("Error: script '{FilePath}' does not contain metadata", scriptItem.FilePath);
                throw new InvalidOperationException("Error: script '" + scriptItem.FilePath + "' does not contain metadata");
            }

            FileInfo fileInfo = new(scriptItem.FilePath);

            // Static scripts are copied unchanged into a folder named after their category, or
            // "static" when none is given, and overwrite any earlier copy.
            if (scriptMetadata.Static)
            {
                // Copy static scripts to the appropriate reversal directory.
                if (string.IsNullOrWhiteSpace(scriptMetadata.Category))
                    scriptMetadata.Category = "static";
                string directory = Path.Combine(compensationDirectory, scriptMetadata.Category);

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                File.Copy(fileInfo.FullName, Path.Combine(directory, fileInfo.Name), true);
                sequence++;

                if (_options.AuditEnabled && _options.AuditHistoryId > 0)
                    await _auditServiceProvider.GetAuditService(_connectionProviderFactory.CreateConnectionProvider()).CreateAuditReversalRecord(Path.Combine(directory, fileInfo.Name), sequence,
                        "static", _options);

                // The manifest entry and the audit record always use the category "static",
                // whatever folder name was chosen above.
                ManifestItem manifestItem = new() { Category = "static", FileName = fileInfo.Name };
                if ("start".Equals(scriptMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                    reversalStartQueue.Enqueue(manifestItem);
                else if ("end".Equals(scriptMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                    reversalEndQueue.Enqueue(manifestItem);
                else
                    manifestItems.Add(manifestItem);
            }
            else
            {
                // Custom scripts are rewritten line by line with a generated header, switching the
                // "--SWITCH" markers; any other line is copied as is.
                if (scriptMetadata.Custom)
                {
                    if (string.IsNullOrWhiteSpace(scriptMetadata.Category))
                        scriptMetadata.Category = "custom";
                    string directory = Path.Combine(compensationDirectory, scriptMetadata.Category);
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    using SqlWriter writerCustom = new();
                    writerCustom.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
                    writerCustom.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern, CultureInfo.InvariantCulture));
                    writerCustom.WriteLine("-- =================================================================================");
                    foreach (string line in await File.ReadAllLinesAsync(fileInfo.FullName, cancellationToken))
                    {
                        // The check uses the trimmed line, but the cut below uses the first
                        // case-insensitive match in the raw line; 8 is the length of "--SWITCH".
                        if (line.Trim().StartsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                        {
                            // $bITD_ID$ : $bTask_ID$ : $bWork_ID$ --SWITCH SHOULD BE SWITCHED
                            string workingLine = line[(line.IndexOf("--SWITCH", StringComparison.OrdinalIgnoreCase) + 8)..];
                            // A line marked at its start is re-enabled by moving the marker to its
                            // end. For example, "--SWITCH DROP TABLE T;" becomes " DROP TABLE
                            // T;--SWITCH".
                            workingLine += "--SWITCH";
                            writerCustom.WriteRawLine(workingLine);
                        }
                        else if (line.Trim().EndsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                        {
                            // --SWITCH $bITD_ID$ : $bTask_ID$ : $bWork_ID$ COULD BE SWITCHED
                            Regex regex = new("--SWITCH", RegexOptions.IgnoreCase);
                            // A line marked at its end is commented out by adding the marker in
                            // front, and any marker in the line is rewritten in upper case. For
                            // example, "DROP TABLE T; --switch" becomes "--SWITCHDROP TABLE T;
                            // --SWITCH".
                            string workingLine = "--SWITCH" + regex.Replace(line, "--SWITCH");
                            writerCustom.WriteRawLine(workingLine);
                        }
                        else
                        {
                            writerCustom.WriteRawLine(line);
                        }
                    }

                    await writerCustom.WriteToFileAsync(Path.Combine(directory, fileInfo.Name), cancellationToken);

                    sequence++;

                    if (_options.AuditEnabled && _options.AuditHistoryId > 0)
                        await _auditServiceProvider.GetAuditService(_connectionProviderFactory.CreateConnectionProvider()).CreateAuditReversalRecord(Path.Combine(directory, fileInfo.Name),
                            sequence, scriptMetadata.Category, _options);
                    ManifestItem manifestItem = new() { Category = scriptMetadata.Category, FileName = fileInfo.Name };
                    if ("start".Equals(scriptMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        reversalStartQueue.Enqueue(manifestItem);
                    else if ("end".Equals(scriptMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        reversalEndQueue.Enqueue(manifestItem);
                    else
                        manifestItems.Add(manifestItem);
                }
                else
                {
                    // Scripts that are neither static nor custom are regenerated from their
                    // template. If no template component is found, or no script is returned, the
                    // item is skipped with no file, manifest entry or sequence number.
                    IEldeTiaTemplate? component = _templateProvider.GetTemplateComponent(scriptMetadata.Template);

                    if (component is not null)
                    {
                        IDatabaseSession session = _connectionProviderFactory.CreateConnectionProvider().GetDatabaseSession();
                        // When the item can be read as a data document, its changeset is inverted
                        // and supplied as the script's row data; in that case an uncached script
                        // is created so the row source does not leak into the cached one.
                        DataDocument? dataDocument = ChangesetInverter.ChangesetIn(scriptItem.FilePath);

                        IScript? script = (dataDocument is null)
                            ? _scriptService.GetScript(session, component)
                            : _scriptService.CreateUncachedScript(session, component);

                        if (script is not null)
                        {
                            if (dataDocument is not null)
                                script.RowDataSource = new ChangesetRowDataSource(ChangesetInverter.Invert(dataDocument), false, component as DataTemplate);

                            // Data documents produce a .sql reversal file; any other file keeps
                            // its own name.
                            string relativeFileName = DataDocumentArtifact.IsDataDocument(fileInfo.Name)
                                ? Path.ChangeExtension(fileInfo.Name, ".sql")
                                : fileInfo.Name;

                            SqlComponent sqlComponent = new(scriptMetadata.Category, scriptMetadata.Name, false)
                            {
                                FileName = relativeFileName,
                                TemplateName = scriptMetadata.Template,
                                Variables = scriptMetadata.Variables,
                            };

                            // The output path comes from the component's RelativeFileName, and any
                            // missing folders are created before writing.
                            string path = Path.Combine(compensationDirectory, sqlComponent.RelativeFileName);
                            FileInfo outputFileInfo = new(path);
                            if (outputFileInfo.Directory is not null && !outputFileInfo.Directory.Exists)
                                Directory.CreateDirectory(outputFileInfo.Directory.FullName);

                            using SqlWriter writer = new(scriptMetadata.Variables);
                            using (IDbConnection conn = await _connectionProviderFactory.CreateConnectionProvider().GetConnectionAsync())
                            {
                                if (conn.State != ConnectionState.Open)
                                    conn.Open();
                                // Whether a data document is present is passed on as one of the
                                // generation flags, so the same template generates differently for
                                // the two cases.
                                script.GenerateScript(writer, sqlComponent, conn, dataDocument is null, false, true, cancellationToken);
                            }

                            // ComponentNotFound is read before the writer is flushed to the file;
                            // when it is set, the file just written is replaced below.
                            bool notFound = writer.ComponentNotFound;
                            await writer.WriteToFileAsync(path, cancellationToken);

                            ManifestItem manifestItem = new() { Category = scriptMetadata.Category, FileName = relativeFileName };
                            if ("start".Equals(scriptMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                                reversalStartQueue.Enqueue(manifestItem);
                            else if ("end".Equals(scriptMetadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                                reversalEndQueue.Enqueue(manifestItem);
                            else
                                manifestItems.Add(manifestItem);

                            // The manifest entry is recorded before the not-found handling, so the
                            // component stays in the manifest even if its replacement script
                            // cannot be generated.
                            sequence++;

                            if (notFound)
                            {
                                DatabaseScriptItem notFoundItem = new()
                                {
                                    Component = sqlComponent,
                                    ScriptMetadata = scriptMetadata,
                                    FilePath = path,
                                    RelativePath = scriptMetadata.Category + "/" + fileInfo.Name,
                                    Sequence = sequence,
                                    NotFound = notFound,
                                    Script = script
                                };
                                _logger.LogInformation("Component {Category} : {FileName} does not exist in the database - a delete script will be created for the Reversal.", scriptMetadata.Category, fileInfo.Name);
                                // The replacement script is written to the same path, and the
                                // audit record that follows refers to that same path and sequence.
                                await CreateNotFoundReversalScripts(notFoundItem, cancellationToken);
                            }

                            if (_options.AuditEnabled && _options.AuditHistoryId > 0)
                                await _auditServiceProvider.GetAuditService(_connectionProviderFactory.CreateConnectionProvider()).CreateAuditReversalRecord(path, sequence,
                                    scriptMetadata.Category, _options);
                        }
                    }
                }
            }
        }

        // Create the reversal manifest
        Manifest manifest = new();
        // Ordering example: start items S1, S2, unshifted M, and end items E1, E2 added in that
        // order give S1, S2, M, E2, E1 by default, and S1, S2, M, E1, E2 when InverseReversal is
        // set.
        while (reversalStartQueue.Count > 0)
            manifest.ManifestItems.Add(reversalStartQueue.Dequeue());
        foreach (ManifestItem manifestItem in manifestItems)
            manifest.ManifestItems.Add(manifestItem);
        IEnumerable<ManifestItem> endList = (!_options.InverseReversal) ? reversalEndQueue.Reverse() : reversalEndQueue.AsEnumerable();
        foreach (ManifestItem manifestItem in endList)
            manifest.ManifestItems.Add(manifestItem);
        return manifest;
    }

    /// <summary>
    /// Regenerates the reversal for a component that the first generation reported as missing from
    /// the database, overwriting the file at the item's path.
    /// </summary>
    private async Task CreateNotFoundReversalScripts(DatabaseScriptItem notFoundItem, CancellationToken cancellationToken)
    {
        FileInfo fileInfoNotFound = new(notFoundItem.FilePath);
        if (fileInfoNotFound.Directory is not null && !fileInfoNotFound.Directory.Exists)
            Directory.CreateDirectory(fileInfoNotFound.Directory.FullName);
        // Any existing file is deleted first, so a failed generation does not leave the earlier
        // output in place.
        if (fileInfoNotFound.Exists)
            fileInfoNotFound.Delete();

        IScript? script = notFoundItem.Script;
        if (script is null)
            throw new InvalidOperationException("No script available to create a reversal for component : " + notFoundItem.Component.Category + " : " + notFoundItem.Component.Name);

        bool stillNotFound;
        using (SqlWriter writerReversal = new(notFoundItem.ScriptMetadata.Variables))
        {
            using (IDbConnection conn = await _connectionProviderFactory.CreateConnectionProvider().GetConnectionAsync())
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                // This call differs from the first generation in CreateReversalScripts only in the
                // first two flags, which are both true here.
                script.GenerateScript(writerReversal, notFoundItem.Component, conn, true, true, true, cancellationToken);
            }
            // The flag is read before the file is written, and a component still reported missing
            // only produces an error log; the run continues.
            stillNotFound = writerReversal.ComponentNotFound;
            // Apply replacement variables to backout/compensation scripts at the source (i.e. in the DDL)
            writerReversal.WriteToFile(notFoundItem.FilePath);
        }

        if (stillNotFound)
            _logger.LogError("Unable to create reversal script for component : {Category} : {Name}", notFoundItem.Component.Category, notFoundItem.Component.Name);
    }

    /// <summary>
    /// The license key is only checked when ReversalEnabled is set.
    /// </summary>
    private bool ValidateLicense()
        => !_options.ReversalEnabled || ToolsLicense.Ensure(_options.LicenseKey, "enabling reversal mode", _logger);

    /// <summary>
    /// The class holds no disposable state of its own, so Dispose has nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
