/*
 * Runs a change check of the workspace's data documents against the configured database,
 * optionally refreshes checksums and re-extracts, then reports and picks an exit code. Execute
 * validates the -es statuses and the license and loads the templates before opening a session, so
 * a bad -es value or template directory fails before any connection is made. The check runs once,
 * and again after checksums were updated. The logged report, the JSON file and the exit code all
 * come from the check result, not from what re-extraction did.
 */
using System.Text.Json;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using EldeTia.Tools.Exceptions;

namespace EldeTia.Tools.Services;

/// <summary>
/// <c>changes</c>: checks the workspace's data documents (-cy, -nm) against the database -cs connects to. With -uc the
/// components that read ReExtract take the checksum of the rows their documents hold and are checked again; with -ex
/// (licensed) the components of the chosen statuses (-es) are re-extracted from the database. -rf writes the report as
/// JSON; -fc gives exit code 2 when a component is not up to date and 1 when nothing was checked or one could not be.
/// </summary>
public sealed class ChangesService(
    IScriptService scriptService,
    IComponentService componentService,
    IDocumentChecksumService checksumService,
    IConnectionProviderFactory connectionProviderFactory,
    IOptions<ToolsOptions> options) : IChangesService
{
    private readonly IScriptService _scriptService = scriptService ?? throw new ArgumentNullException(nameof(scriptService));
    private readonly IComponentService _componentService = componentService ?? throw new ArgumentNullException(nameof(componentService));
    private readonly IDocumentChecksumService _checksumService = checksumService ?? throw new ArgumentNullException(nameof(checksumService));
    private readonly IConnectionProviderFactory _connectionProviderFactory = connectionProviderFactory ?? throw new ArgumentNullException(nameof(connectionProviderFactory));
    private readonly ToolsOptions _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public async Task<int> Execute(CancellationToken cancellationToken)
    {
        // An empty working-directory option means the process's current directory; either way the
        // path is made absolute before it is checked.
        string workspace = Path.GetFullPath(string.IsNullOrWhiteSpace(_options.WorkingDirectory) ? Directory.GetCurrentDirectory() : _options.WorkingDirectory);
        if (!Directory.Exists(workspace))
            throw new ConfigurationException($"Workspace '{workspace}' does not exist.");

        var configuration = ToolsWorkspace.Apply(workspace, _options, _logger);

        var statuses = ExtractStatuses();
        // Statuses are parsed first, so an invalid -es throws even where the license would refuse.
        // The license is asked for only when -ex is set, and a refusal returns 1 before templates
        // or the connection are touched.
        if (_options.Extract && !ToolsLicense.Ensure(_options.LicenseKey, "re-extracting changed components", _logger))
            return 1;

        var templates = Templates();

        // Cancellation, configuration and unsupported-database exceptions propagate to the caller;
        // any other failure to create or test the session is logged and returns 1.
        IDatabaseSession session;
        try
        {
            session = _connectionProviderFactory.CreateConnectionProvider().GetDatabaseSession();
            await session.TestConnectionAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ConfigurationException and not UnsupportedDatabaseException)
        {
            _logger.LogError("Database connection failed for environment '{EnvironmentName}'", _options.EnvironmentName);
            _logger.LogError("Error: {Message}", ex.GetBaseException().Message);
            return 1;
        }

        // A rooted ComponentPath replaces the workspace in Path.Combine; a missing configuration
        // or blank path checks the workspace itself.
        string components = string.IsNullOrWhiteSpace(configuration?.ComponentPath) ? workspace : Path.Combine(workspace, configuration.ComponentPath);
        var check = new WorkspaceChangeCheck(new ChangeCheckEngine(_scriptService, 0), new TemplateCatalog(templates), new ComponentFolders(components, null!));
        // A blank -cy is passed as null rather than as an empty category, and up-to-date
        // components are asked for as well.
        var request = new ChangeCheckRequest(string.IsNullOrWhiteSpace(_options.Category) ? null : _options.Category, _options.Names, IncludeUpToDate: true);

        var result = await check.RunAsync(session, request, _options.EnvironmentName, null, cancellationToken);

        // Only components reported as ReExtract get their checksum recomputed from their
        // documents' rows. If any was, the whole check runs again, so the report and exit code see
        // the new checksums.
        if (_options.UpdateChecksums)
        {
            int updated = 0;
            foreach (var component in result.Checked.Where(c => c.Outcome.Result.Status == ChangeCheckStatus.ReExtract))
            {
                var outcome = _checksumService.Update(component.Outcome.Subject.DocumentPath, component.Template, session, cancellationToken);
                _logger.LogInformation("{Category}/{Name}: checksum {Outcome}", component.Template.Category, component.Outcome.Subject.Component.Name, outcome);
                updated++;
            }

            if (updated > 0)
                result = await check.RunAsync(session, request, _options.EnvironmentName, null, cancellationToken);
        }

        Report(result);

        // Re-extraction follows the report and changes neither the result nor the exit code; a
        // failed extraction is only logged.
        if (_options.Extract)
            await Extract(result, statuses, session, cancellationToken);

        if (!string.IsNullOrWhiteSpace(_options.ReportFile))
        {
            File.WriteAllText(_options.ReportFile, JsonSerializer.Serialize(result.Report, new JsonSerializerOptions { WriteIndented = true }));
            _logger.LogInformation("Report written to {ReportFile}", _options.ReportFile);
        }

        // Without -fc the exit code is 0 whatever was found, including when nothing was checked.
        if (!_options.FailOnChanges)
            return 0;

        var report = result.Report;
        // Any out-of-date component wins over the cases that give 1: Changed 1 with NotCheckable 1
        // gives 2, while Changed, ReExtract and NotInDatabase all 0, with 5 checked and 1 not
        // checkable, gives 1.
        if (report.Changed + report.ReExtract + report.NotInDatabase > 0)
            return 2;
        // An unmatched -nm name also gives 1, even when every matched component is up to date.
        return report.Checked == 0 || report.NotCheckable > 0 || result.UnmatchedNames.Count > 0 ? 1 : 0;
    }

    private void Report(WorkspaceChangeCheckResult result)
    {
        // Notes and names that matched no document are logged as warnings; each item is then
        // logged with its status, a partial marker and its reason.
        foreach (string note in result.Report.Notes)
            _logger.LogWarning("{Note}", note);
        foreach (string name in result.UnmatchedNames)
            _logger.LogWarning("No document names the component '{Name}'", name);
        foreach (var item in result.Report.Items)
            _logger.LogInformation("{Category}/{Name}: {Status}{Partial} {Reason}", item.Category, item.Name, item.Status, item.Partial ? " (partial)" : string.Empty, item.Reason);

        _logger.LogInformation("{Connection}: {Checked} checked, {Summary}", result.Report.Connection, result.Report.Checked, result.Report.Summary());
    }

    private async Task Extract(WorkspaceChangeCheckResult result, IReadOnlySet<ChangeCheckStatus> statuses, IDatabaseSession session, CancellationToken cancellationToken)
    {
        foreach (var component in result.Checked.Where(c => statuses.Contains(c.Outcome.Result.Status)))
        {
            var subject = component.Outcome.Subject;
            // Changeset-deployed templates are skipped unless --include-changeset-templates is
            // given, even when their status was chosen.
            if (component.Template.DeployMode == DeployMode.Changeset && !_options.IncludeChangesetTemplates)
            {
                _logger.LogInformation("{Category}/{Name}: its template deploys changesets, not re-extracted (give --include-changeset-templates)", component.Template.Category, subject.Component.Name);
                continue;
            }

            var script = _scriptService.GetScript(session, component.Template);
            var extract = await ComponentExtractor.ExtractAsync(script, component.Template, subject.Component, session, subject.DocumentPath, false, null, false, cancellationToken);
            if (extract.Success)
                _logger.LogInformation("{Category}/{Name}: re-extracted into {Path}", component.Template.Category, subject.Component.Name, subject.DocumentPath);
            else
                _logger.LogError("{Category}/{Name}: not re-extracted: {Message}", component.Template.Category, subject.Component.Name, extract.Message);
        }
    }

    /// <summary>Changed unless -es names others; only Changed and ReExtract are taken.</summary>
    private HashSet<ChangeCheckStatus> ExtractStatuses()
    {
        // No -es means Changed only; ReExtract components are re-extracted only when -es names
        // them.
        if (_options.ExtractStatuses.Count == 0)
            return [ChangeCheckStatus.Changed];

        var statuses = new HashSet<ChangeCheckStatus>();
        foreach (string value in _options.ExtractStatuses)
        {
            // Values parse case-insensitively; any other status, or text that names no status,
            // throws ConfigurationException, and repeated values collapse in the set.
            if (!Enum.TryParse(value, ignoreCase: true, out ChangeCheckStatus status) || status is not (ChangeCheckStatus.Changed or ChangeCheckStatus.ReExtract))
                throw new ConfigurationException($"'{value}' is not a status to re-extract; use Changed or ReExtract.");
            statuses.Add(status);
        }

        return statuses;
    }

    /// <summary>The templates of the template directory (-td, or the workspace's template store).</summary>
    private List<IEldeTiaTemplate> Templates()
    {
        // Only -td is read here; a blank or missing directory throws rather than loading no
        // templates.
        if (string.IsNullOrWhiteSpace(_options.TemplateDirectory) || !Directory.Exists(_options.TemplateDirectory))
            throw new ConfigurationException("Templates have not been configured, a valid template directory must be provided when checking for changes.");

        // Every .xml file below the directory is loaded, and a load that yields no
        // IEldeTiaTemplate, null included, is dropped by OfType.
        return Directory.EnumerateFiles(_options.TemplateDirectory, "*.xml", SearchOption.AllDirectories)
            .Select(path => _componentService.LoadTemplate(path))
            .OfType<IEldeTiaTemplate>()
            .ToList();
    }
}
