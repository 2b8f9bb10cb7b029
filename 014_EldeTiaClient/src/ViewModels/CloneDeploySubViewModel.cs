using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Text;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using SqlComponent = EldeTia.Repository.Model.SqlComponent;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Drives the SQL Component flyout that clones one or more components into new
/// components. For each <see cref="CloneSpec"/>:
///   1. Generate the source component's script against the source connection
///      via <see cref="IScriptService"/>.
///   2. Substitute old→new name/category/variables/hashes via <see cref="CloneScriptRewriter"/>.
///   3. Post-process the script via <see cref="CloneIdentityResetter"/>.
///   4. Write the rewritten script as a new workspace file under
///      <c>{category}/{newFileName}</c>.
///   5. Create a <see cref="SqlComponent"/> record referencing the new file.
/// The new records are then saved to LiteDB and, when a target connection is picked,
/// the scripts are executed against it in one batch.
/// </summary>
public class CloneDeploySubViewModel : ViewModelBase
{
    private readonly IWorkspaceService _workspaceService;
    private readonly ILiteDbService _liteDbService;
    private readonly ITemplateService _templateService;
    private readonly IScriptService _scriptService;
    private readonly IScriptExecutionService _scriptExecutionService;
    private readonly IReadOnlyList<IHashDiscoveryService> _hashDiscoveryServices;
    private readonly IDatabaseService _databaseService;
    private readonly IVisualizerService _visualizerService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IComponentExtractionService _extractionService;
    private readonly IWorkspaceUserSettingsService? _workspaceUserSettingsService;

    private IReadOnlyList<CloneSpec> _specs = Array.Empty<CloneSpec>();
    private IDatabaseSession? _sourceSession;
    private IDatabaseSession? _targetSession;
    private CommitMode _targetCommitMode;
    private CancellationTokenSource? _runCts;

    /// <summary>Generated clone files and their records that can still be discarded.</summary>
    private readonly List<(SqlComponent Record, string FilePath)> _pendingClones = new();

    public ObservableCollection<FinalizeAction> Actions { get; } = [];

    /// <summary>
    /// Progress log of the clone run. Entries come from this view model and from
    /// <c>ScriptBatchResult.Logs</c> of the deploy batch.
    /// </summary>
    public ObservableCollection<ExecutionLogEntry> LogEntries { get; } = [];
    public event Action<string, string>? LogAppended;
    public event Action? LogReset;

    private readonly StringBuilder _formattedLog = new();
    private readonly StringBuilder _rawLog = new();
    private readonly object _logLock = new();

    public bool ShowRaw
    {
        get => _showRaw;
        set => this.RaiseAndSetIfChanged(ref _showRaw, value);
    }

    public string GetFormattedContent()
    {
        lock (_logLock) { return _formattedLog.ToString(); }
    }

    public string GetRawContent()
    {
        lock (_logLock) { return _rawLog.ToString(); }
    }

    public bool HasLogEntries => LogEntries.Count > 0;
    /// <summary>
    /// Errors are detected by the exact level string "ERR", so entries from the batch must use that
    /// spelling to count.
    /// </summary>
    public bool HasLogErrors => LogEntries.Any(e => e.Level == "ERR");

    public bool HasActions => Actions.Count > 0;
    /// <summary>True while any queued action is still <see cref="FinalizeActionStatus.Pending"/>.</summary>
    public bool HasPendingActions => Actions.Any(a => a.Status == FinalizeActionStatus.Pending);

    private bool _isDeploying;
    public bool IsDeploying
    {
        get => _isDeploying;
        private set => this.RaiseAndSetIfChanged(ref _isDeploying, value);
    }

    private bool _isFinalized;
    public bool IsFinalized
    {
        get => _isFinalized;
        private set => this.RaiseAndSetIfChanged(ref _isFinalized, value);
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    private string _targetConnectionLabel = string.Empty;
    public string TargetConnectionLabel
    {
        get => _targetConnectionLabel;
        private set
        {
            this.RaiseAndSetIfChanged(ref _targetConnectionLabel, value);
            this.RaisePropertyChanged(nameof(HasTargetConnection));
            this.RaisePropertyChanged(nameof(IsRunReady));
        }
    }

    public bool HasTargetConnection => !string.IsNullOrWhiteSpace(TargetConnectionLabel);

    private bool _filesOnlyMode;
    /// <summary>
    /// "Files only" toggle on the targets screen — when true, the wizard can run
    /// without a target connection and only generates rewritten .sql files.
    /// </summary>
    public bool FilesOnlyMode
    {
        get => _filesOnlyMode;
        set
        {
            this.RaiseAndSetIfChanged(ref _filesOnlyMode, value);
            this.RaisePropertyChanged(nameof(IsRunReady));
            // Switching modes rebuilds Actions, which resets every row's status to Pending.
            RebuildActions();  // progress queue changes shape between modes
        }
    }

    /// <summary>True when the user has either picked a target or flipped files-only mode on. Drives the Validate / Run buttons.</summary>
    public bool IsRunReady => HasTargetConnection || FilesOnlyMode;

    private bool _lastRunSucceeded;
    public bool LastRunSucceeded
    {
        get => _lastRunSucceeded;
        private set => this.RaiseAndSetIfChanged(ref _lastRunSucceeded, value);
    }

    /// <summary>True when the most recent successful run was a validate (rolled back) — drives the "now press Run & Commit" hint.</summary>
    public bool LastRunWasValidation => _lastRunMode == CommitMode.Validate && LastRunSucceeded;
    private bool _showRaw;
    private CommitMode? _lastRunMode;

    private int _selectedTabIndex;
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => this.RaiseAndSetIfChanged(ref _selectedTabIndex, value);
    }

    private bool _hasPendingClones;
    public bool HasPendingClones
    {
        get => _hasPendingClones;
        private set => this.RaiseAndSetIfChanged(ref _hasPendingClones, value);
    }

    public ReactiveCommand<Unit, Unit> PickTargetCommand { get; }
    public ReactiveCommand<Unit, Unit> DeployCommand { get; }
    public ReactiveCommand<Unit, Unit> ValidateCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> CopyLogCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenLogInEditorCommand { get; }
    /// <summary>Removes the generated clone .sql files plus their LiteDB records. No-op when nothing is pending.</summary>
    public ReactiveCommand<Unit, Unit> DiscardCommand { get; }

    public event EventHandler? CloseRequested;

    public CloneDeploySubViewModel(
        IWorkspaceService workspaceService,
        ILiteDbService liteDbService,
        ITemplateService templateService,
        IScriptService scriptService,
        IScriptExecutionService scriptExecutionService,
        IDatabaseService databaseService,
        IVisualizerService visualizerService,
        IEventAggregatorService eventAggregatorService,
        IComponentExtractionService extractionService,
        IEnumerable<IHashDiscoveryService> hashDiscoveryServices,
        IWorkspaceUserSettingsService? workspaceUserSettingsService = null)
    {
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(liteDbService);
        ArgumentNullException.ThrowIfNull(templateService);
        ArgumentNullException.ThrowIfNull(scriptService);
        ArgumentNullException.ThrowIfNull(scriptExecutionService);
        ArgumentNullException.ThrowIfNull(databaseService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(extractionService);
        ArgumentNullException.ThrowIfNull(hashDiscoveryServices);

        _workspaceService = workspaceService;
        _liteDbService = liteDbService;
        _templateService = templateService;
        _scriptService = scriptService;
        _scriptExecutionService = scriptExecutionService;
        _databaseService = databaseService;
        _visualizerService = visualizerService;
        _eventAggregatorService = eventAggregatorService;
        _extractionService = extractionService;
        // The enumerable is copied once so later lookups neither re-enumerate the container's
        // sequence nor see it change.
        _hashDiscoveryServices = new List<IHashDiscoveryService>(hashDiscoveryServices);
        _workspaceUserSettingsService = workspaceUserSettingsService;

        PickTargetCommand = ReactiveCommand.CreateFromTask(PickTargetAsync);
        DeployCommand = ReactiveCommand.CreateFromTask(() => DeployAsync(CommitMode.Deploy));
        ValidateCommand = ReactiveCommand.CreateFromTask(() => DeployAsync(CommitMode.Validate));
        CloseCommand = ReactiveCommand.Create(() => CloseRequested?.Invoke(this, EventArgs.Empty));
        CancelCommand = ReactiveCommand.Create(() => _runCts?.Cancel());
        CopyLogCommand = ReactiveCommand.CreateFromTask(CopyLogToClipboardAsync);
        OpenLogInEditorCommand = ReactiveCommand.CreateFromTask(OpenLogInEditorAsync);
        // Discard is disabled while a run is in progress and whenever nothing has been persisted
        // for discarding.
        DiscardCommand = ReactiveCommand.CreateFromTask(
            DiscardPendingClonesAsync,
            this.WhenAnyValue(x => x.IsDeploying, x => x.HasPendingClones, (deploying, pending) => !deploying && pending));
    }

    private async Task CopyLogToClipboardAsync()
    {
        try
        {
            // Copies whichever view (raw or formatted) is currently active.
            var clipboard = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
            // Without a desktop lifetime or a main window there is no clipboard, and the copy is
            // silently skipped.
            if (clipboard == null)
                return;

            var text = ShowRaw ? GetRawContent() : GetFormattedContent();
            await clipboard.SetTextAsync(text);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to copy clone log to clipboard");
        }
    }

    private async Task OpenLogInEditorAsync()
    {
        try
        {
            // A second-resolution timestamp in the name keeps the temp log files apart; two opens
            // within the same second overwrite the same file.
            var tempPath = Path.Combine(Path.GetTempPath(),
                $"CloneDeployLog_{DateTime.Now:yyyyMMdd_HHmmss}.log");

            var content = ShowRaw ? GetRawContent() : GetFormattedContent();
            await File.WriteAllTextAsync(tempPath, content);

            // Shell execute opens the file in whatever program the OS associates with .log.
            Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to open clone log in editor");
        }
    }

    /// <summary>Primes the view model with the specs and source session for a run.</summary>
    public void SetContext(IReadOnlyList<CloneSpec> specs, IDatabaseSession sourceSession)
    {
        _specs = specs;
        _sourceSession = sourceSession;
        // New context always drops the previous target and falls back to Validate mode, so a
        // target from an earlier run is never reused.
        _targetSession = null;
        _targetCommitMode = CommitMode.Validate;
        TargetConnectionLabel = string.Empty;
        IsFinalized = false;
        StatusMessage = string.Empty;

        LogEntries.Clear();
        lock (_logLock)
        {
            _formattedLog.Clear();
            _rawLog.Clear();
        }
        LogReset?.Invoke();
        this.RaisePropertyChanged(nameof(HasLogEntries));
        this.RaisePropertyChanged(nameof(HasLogErrors));

        RebuildActions();
    }

    private void AppendLog(string level, string message)
    {
        AppendInternal(new ExecutionLogEntry
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = message
        });
    }

    /// <summary>
    /// Bulk-append log entries surfaced by the script execution service. We preserve the source
    /// levels (INF/ERR/WRN/DBG) here so vendor-emitted messages keep their original colouring.
    /// </summary>
    private void AppendLogs(IEnumerable<ExecutionLogEntry> entries)
    {
        foreach (var entry in entries)
        {
            AppendInternal(entry);
        }
    }

    private void AppendInternal(ExecutionLogEntry entry)
    {
        LogEntries.Add(entry);

        var formatted = $"[{entry.Timestamp:HH:mm:ss} {entry.Level}] {entry.Message}";
        var raw = entry.Message;

        // The StringBuilders are shared with the Get*Content readers, so every append and clear
        // takes the same lock. LogEntries itself is not locked and is expected to change on the UI
        // thread.
        lock (_logLock)
        {
            _formattedLog.AppendLine(formatted);
            _rawLog.AppendLine(raw);
        }

        LogAppended?.Invoke(formatted, raw);

        this.RaisePropertyChanged(nameof(HasLogEntries));
        this.RaisePropertyChanged(nameof(HasLogErrors));
    }

    private void RebuildActions()
    {
        Actions.Clear();
        var order = 1;

        // Each spec generates one new component file + one LiteDB row.
        foreach (var spec in _specs)
        {
            Actions.Add(new FinalizeAction(order++, $"Generate {spec.NewCategory}/{spec.NewFileName}",
                                            "Render new component script and write to workspace"));
        }

        // The Persist row's text counts the specs, which equals the number of records only when
        // every Generate row ran.
        Actions.Add(new FinalizeAction(order++, "Persist clones", $"Save {_specs.Count} new component record{(_specs.Count == 1 ? "" : "s")} to repository"));

        // Deploy step only when a connection is already picked. Otherwise the
        // queue ends at "Persist clones" - no executions, no DB-side effects.
        if (_targetSession is not null)
        {
            foreach (var spec in _specs)
            {
                Actions.Add(new FinalizeAction(order++, $"Deploy {spec.NewCategory}/{spec.NewFileName}",
                                                $"Execute and commit against {TargetConnectionLabel}"));
            }
        }

        this.RaisePropertyChanged(nameof(HasActions));
        this.RaisePropertyChanged(nameof(HasPendingActions));
    }

    private async Task PickTargetAsync()
    {
        var picker = new DatabaseConnectionViewModel(_databaseService, _workspaceUserSettingsService)
        {
            IsExecutionModeEnabled = false,
            SelectedExecutionMode = CommitMode.Deploy,
            ShowDisconnect = false
        };

        await _visualizerService.ShowDialog(picker);

        // A dialog closed without OK, or one that returns no session, keeps the previous target
        // unchanged.
        if (picker.DialogResult != Services.DialogResult.OK || picker.DatabaseSession is null)
        {
            Log.LogInformation("User cancelled target connection selection");
            return;
        }

        _targetSession = picker.DatabaseSession;
        _targetCommitMode = CommitMode.Deploy;
        // A connection with no name still gets a non-empty label, because HasTargetConnection and
        // IsRunReady depend on the label, not the session.
        TargetConnectionLabel = _targetSession.ConnectionName ?? "selected connection";
        Log.LogInformation("Target connection selected: {Conn} (COMMIT)", TargetConnectionLabel);

        // Rebuild so the Deploy row appears in the progress queue.
        RebuildActions();
    }

    private async Task DeployAsync(CommitMode mode)
    {
        // With no specs or no source session the run ends at once, marked finalized, without
        // touching actions or logs.
        if (_specs.Count == 0 || _sourceSession is null)
        {
            StatusMessage = "Nothing to clone.";
            IsFinalized = true;
            return;
        }

        // The previous token source is disposed before being replaced. CancelCommand always
        // targets the current run's source.
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;

        // The reset clears _pendingClones, so files generated by an earlier validation run can no
        // longer be discarded once a new run starts.
        ResetForRun();
        SelectedTabIndex = 1; // progress tab
        // Deploy closes the dialog on success and needs COMMIT semantics; Validate rolls back so the user can come back and run for real.
        _targetCommitMode = mode;
        var modeLabel = mode == CommitMode.Validate ? "validation (ROLLBACK)" : "deploy (COMMIT)";

        try
        {
            IsDeploying = true;
            LastRunSucceeded = false;
            AppendLog("INF", $"Starting clone {modeLabel} for {_specs.Count} component{(_specs.Count == 1 ? "" : "s")}");
            EmitPreflightDiagnostics();

            var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
            var generated = new Dictionary<string, string>(StringComparer.Ordinal); // newCategory/newFileName → final rendered script
            var newComponents = new List<SqlComponent>(_specs.Count);

            // Step 1: Generate each clone's script + write file + create record.
            foreach (var spec in _specs)
            {
                ct.ThrowIfCancellationRequested();
                var action = FindAction($"Generate {spec.NewCategory}/{spec.NewFileName}");
                // A spec whose Generate row is missing from Actions is skipped silently and
                // produces no file; rows are matched by their exact display name.
                if (action is not null)
                {
                    action.Status = FinalizeActionStatus.Running;
                    try
                    {
                        var (newComponent, rendered, writtenPath) = await GenerateAndWriteAsync(spec, _sourceSession!, componentsBasePath, ct);
                        // The key is newCategory/newFileName. Two specs that share both values
                        // overwrite each other's rendered script here, and the deploy step then
                        // sends the later one twice.
                        generated[SpecKey(spec)] = rendered;
                        newComponents.Add(newComponent);
                        // A file is tracked for Discard as soon as it is written, but
                        // HasPendingClones only turns true after the records are persisted.
                        _pendingClones.Add((newComponent, writtenPath));
                        var relPath = Path.GetRelativePath(_workspaceService.RequireCurrent.ProjectDirectory.FullName, writtenPath);
                        action.Detail = relPath;
                        action.Status = FinalizeActionStatus.Success;
                        AppendLog("INF", $"Generated {relPath}");
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                    {
                        Log.LogError(ex, "Failed to generate clone for {Cat}/{Name}", spec.Source.Category, spec.NewName);
                        var detail = FormatException(ex);
                        action.Status = FinalizeActionStatus.Failed;
                        action.Detail = detail;
                        AppendLog("ERR", $"Generate failed for {spec.NewCategory}/{spec.NewFileName}: {detail}");
                        // Generation stops at the first failure. Files already written for earlier
                        // specs stay on disk, untracked in LiteDB, and are not discardable because
                        // HasPendingClones is still false.
                        MarkRemainingFailed("Aborted after generate failure");
                        return;
                    }
                }
            }

            EmitDependencyReferenceWarnings();

            ct.ThrowIfCancellationRequested();

            // Step 2: Persist new component records.
            var persistAction = FindAction("Persist clones");
            if (persistAction is not null)
            {
                persistAction.Status = FinalizeActionStatus.Running;
                try
                {
                    // All records are saved in one call, only after every script has been
                    // generated, so a generate failure leaves LiteDB unchanged.
                    _liteDbService.UpdateComponents(newComponents);
                    persistAction.Status = FinalizeActionStatus.Success;
                    AppendLog("INF", $"Persisted {newComponents.Count} component record{(newComponents.Count == 1 ? "" : "s")}");

                    // Let the workspace tree pick up the new components.
                    _eventAggregatorService.PublishOnCurrentThread(new ComponentsClonedEvent(newComponents.AsReadOnly()));

                    // Files are now on disk, so the run becomes eligible for "Discard".
                    HasPendingClones = _pendingClones.Count > 0;
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Failed to persist cloned components");
                    var detail = FormatException(ex);
                    persistAction.Status = FinalizeActionStatus.Failed;
                    persistAction.Detail = detail;
                    AppendLog("ERR", $"Persist failed: {detail}");
                    MarkRemainingFailed("Aborted after persist failure");
                    return;
                }
            }

            // Step 3: Deploy each rendered script in one batch, then walk the per-item
            // results so the queue ticks each row individually.
            if (_targetSession is not null)
            {
                var deployActions = _specs
                    .Select(s => new { Spec = s, Action = FindAction($"Deploy {s.NewCategory}/{s.NewFileName}") })
                    .Where(p => p.Action is not null)
                    .ToList();

                foreach (var ctx in deployActions)
                {
                    var spec = ctx.Spec;
                    ctx.Action!.Status = FinalizeActionStatus.Running;
                    AppendLog("INF", $"Deploying {spec.NewCategory}/{spec.NewFileName} to {TargetConnectionLabel}");
                }

                ScriptBatchResult batch;
                try
                {
                    var items = deployActions
                        .Select(p => new ScriptBatchItem(generated[SpecKey(p.Spec)], $"Clone Deploy: {p.Spec.NewCategory}/{p.Spec.NewName}"))
                        .ToList();

                    // All scripts run in a single batch under one commit mode, which is why one
                    // failed item rolls back its siblings.
                    batch = await _scriptExecutionService.ExecuteBatchAsync(items, _targetSession!, _targetCommitMode, ct);
                    AppendLogs(batch.Logs);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Failed to execute clone deploy batch");
                    var detail = FormatException(ex);
                    AppendLog("ERR", $"Deploy batch threw: {detail}");
                    foreach (var ctx in deployActions)
                    {
                        var action = ctx.Action!;
                        // Items already marked Success are kept, although at this point no row has
                        // been set to Success yet.
                        if (action.Status != FinalizeActionStatus.Success)
                        {
                            action.Status = FinalizeActionStatus.Failed;
                            action.Detail = detail;
                        }
                    }
                    MarkRemainingFailed("Aborted after deploy failure");
                    return;
                }

                // Contexts named in "Deployment Failed on script '...'" log lines are treated as failed items.
                var failedInLog = new HashSet<string>(StringComparer.Ordinal);
                // Log lines are only scanned when the batch as a whole failed, so on a successful
                // batch a "Deployment Failed on script" message never marks a row failed.
                if (!batch.Success)
                {
                    var failedScriptRegex = new System.Text.RegularExpressions.Regex(
                        @"Deployment Failed on script '(?<ctx>[^']+)'",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    foreach (var log in batch.Logs)
                    {
                        if (log.Message is null) continue;
                        var m = failedScriptRegex.Match(log.Message);
                        if (m.Success) failedInLog.Add(m.Groups["ctx"].Value);
                    }
                }

                var anyBlocked = false;
                for (var i = 0; i < deployActions.Count; i++)
                {
                    var action = deployActions[i].Action!;
                    // Batch results are matched to deploy rows by position, so ExecuteBatchAsync
                    // must return items in the order they were submitted. A batch that returns
                    // fewer items leaves the extra rows with a null item; those rows then fall to
                    // the Skipped or Success branches depending on batch.Success.
                    var item = i < batch.Items.Count ? batch.Items[i] : null;

                    // Determine if THIS item had errors (per-item flag OR named as failed in the log).
                    var namedFailedInLog = item?.Context is { } ctxKey && failedInLog.Contains(ctxKey);
                    var itemInError = item is not null && !item.Success;

                    if (itemInError || namedFailedInLog)
                    {
                        action.Status = FinalizeActionStatus.Failed;
                        action.Detail = item?.Errors.Count > 0
                            ? string.Join("; ", item.Errors)
                            : "See log for SQL provider error";
                        anyBlocked = true;
                    }
                    else if (!batch.Success)
                    {
                        // Sibling failed; this item is rolled back but not in error itself.
                        action.Status = FinalizeActionStatus.Skipped;
                        action.Detail = "Rolled back - another spec in the batch failed";
                        anyBlocked = true;
                    }
                    else
                    {
                        action.Status = FinalizeActionStatus.Success;
                        action.Detail = mode == CommitMode.Validate
                            ? "Executed and rolled back (validation only)"
                            : "Executed and committed";
                    }
                }

                // Any blocked row aborts the run, even when the batch reported overall success,
                // because a log-named failure overrides the per-item flags.
                if (!batch.Success || anyBlocked)
                {
                    AppendLog("ERR", batch.ErrorMessage ?? "Deploy batch failed");
                    MarkRemainingFailed("Aborted after deploy failure");
                    return;
                }

                // On a real deploy the new components now exist on the target,
                // so flip their DatabaseStatus to "Clean" and store that in one
                // bulk update. Then re-extract them from the target so the
                // workspace files reflect the deployed content.
                if (mode == CommitMode.Deploy)
                {
                    foreach (var c in newComponents)
                    {
                        c.DatabaseStatus = "Clean";
                    }
                    // The in-memory records and the stored statuses are both updated, so later
                    // saves of these objects stay consistent.
                    _liteDbService.UpdateDatabaseStatuses(
                        newComponents.Select(c => (c.Id, "Clean")).ToList());

                    // A cancel here is caught by the outer handler and reported as "Cancelled".
                    ct.ThrowIfCancellationRequested();

                    await ReExtractClonedComponentsAsync(newComponents, ct);

                    // Once on target, drop from the discardable queue.
                    _pendingClones.Clear();
                    HasPendingClones = false;
                }
            }

            // Capture LastRunSucceeded BEFORE flipping IsDeploying - the View's success banner is bound to
            // (LastRunSucceeded && !IsDeploying), so if we set IsDeploying=false first the banner can flash
            // with a stale-true LastRunSucceeded from a previous run on the same VM instance.
            LastRunSucceeded = true;
            _lastRunMode = mode;
            this.RaisePropertyChanged(nameof(LastRunWasValidation));

            // Deploy mode closes the dialog on success; Validate mode keeps the dialog open so the user can review the success banner and then click Run & Commit.
            if (mode == CommitMode.Deploy)
            {
                // Only a Deploy run finalizes on success; a Validate run stays open so the user
                // can press Run & Commit.
                IsFinalized = true;
                StatusMessage = _targetSession is not null ? "Clone created and deployed." : "Clone created. (Deploy was skipped.)";
            }
            else
            {
                StatusMessage = "Validation passed. Click \"Run & Commit\" to apply for real.";
            }
            AppendLog("INF", StatusMessage);

            Log.LogInformation("Clone wizard {Mode} completed successfully — {Count} clones", mode, _specs.Count);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("Clone deploy cancelled by user");
            MarkRemaining(FinalizeActionStatus.Skipped, "Cancelled");
            StatusMessage = "Cancelled.";
            AppendLog("WRN", "Cancelled by user");
            IsFinalized = true;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Clone deploy failed unexpectedly");
            var detail = FormatException(ex);
            StatusMessage = "Failed: " + detail;
            AppendLog("ERR", "Unexpected failure: " + detail);
            MarkRemainingFailed(detail);
        }
        finally
        {
            IsDeploying = false;
            this.RaisePropertyChanged(nameof(HasPendingActions));
        }
    }

    /// <summary>Reset per-run mutable state (action statuses / log buffer / finalized flag) before a fresh Deploy/Validate run.</summary>
    private void ResetForRun()
    {
        _depReferenceCounts.Clear();
        _pendingClones.Clear();
        HasPendingClones = false;
        IsFinalized = false;
        StatusMessage = string.Empty;

        foreach (var a in Actions)
        {
            a.Status = FinalizeActionStatus.Pending;
            a.Detail = null;
        }

        LogEntries.Clear();
        lock (_logLock)
        {
            _formattedLog.Clear();
            _rawLog.Clear();
        }
        LogReset?.Invoke();
        this.RaisePropertyChanged(nameof(HasLogEntries));
        this.RaisePropertyChanged(nameof(HasLogErrors));
        this.RaisePropertyChanged(nameof(HasPendingActions));
    }

    /// <summary>
    /// Removes the generated clones. Confirms with the user via a Yes/No dialog, then deletes
    /// both the rendered .sql files and their workspace LiteDB records. The target database is untouched.
    /// </summary>
    private async Task DiscardPendingClonesAsync()
    {
        if (_pendingClones.Count == 0) return;

        var fileList = string.Join(Environment.NewLine, _pendingClones.Select(p => "- " + Path.GetRelativePath(_workspaceService.RequireCurrent.ProjectDirectory.FullName, p.FilePath)));
        var confirmed = await MessageBoxHelper.GetConfirmationMessageBox(
            "Discard generated clones?",
                $"Delete the following file{(_pendingClones.Count == 1 ? "" : "s")} and their workspace records?{Environment.NewLine}{Environment.NewLine}{fileList}{Environment.NewLine}{Environment.NewLine}The target database is not touched (this run was rolled back / not committed).")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        // Anything other than a case-insensitive "Yes" cancels the discard and changes nothing.
        if (!string.Equals(confirmed, "Yes", StringComparison.OrdinalIgnoreCase))
            return;

        var records = _pendingClones.Select(p => p.Record).ToList();
        var deleted = 0;
        // Each file deletion is tried on its own, so one locked file does not stop the rest. Only
        // files that actually existed are counted.
        foreach (var (_, path) in _pendingClones)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    deleted++;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Failed to delete generated clone file {Path}", path);
                AppendLog("ERR", $"Failed to delete {path}: {ex.Message}");
            }
        }

        try
        {
            // The records are deleted even if some files failed to delete, and the discard event
            // is published either way.
            _liteDbService.DeleteComponents(records);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to delete cloned LiteDB records");
            AppendLog("ERR", $"Failed to delete LiteDB records: {ex.Message}");
        }

        _eventAggregatorService.PublishOnCurrentThread(new ComponentsDiscardedEvent(records.AsReadOnly()));

        AppendLog("INF", $"Discarded {deleted} generated file{(deleted == 1 ? "" : "s")} and {records.Count} workspace record{(records.Count == 1 ? "" : "s")}");
        _pendingClones.Clear();
        HasPendingClones = false;
        IsFinalized = true;
        StatusMessage = "Generated clone files discarded.";
        // Resetting the success flag also clears LastRunWasValidation, so the Run & Commit hint
        // disappears once the clones are discarded.
        LastRunSucceeded = false;
    }

    /// <summary>
    /// Bulk re-extract the cloned components from the target database so their
    /// workspace files reflect the deployed content rather than the rendered
    /// clone script. All components go through one call to
    /// IComponentExtractionService. Per-component failures don't abort the
    /// run - they're logged and the user can manually re-sync that one.
    /// </summary>
    private async Task ReExtractClonedComponentsAsync(
        List<SqlComponent> newComponents,
        CancellationToken ct)
    {
        // Re-extract only makes sense once scripts exist on a target, and with an empty list there
        // is nothing to refresh.
        if (_targetSession is null || newComponents.Count == 0)
            return;

        var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

        AppendLog("INF",
            $"Re-extracting {newComponents.Count} cloned component{(newComponents.Count == 1 ? "" : "s")} from target to refresh the workspace files");

        try
        {
            var results = await _extractionService.ExtractToWorkspaceAsync(
                newComponents,
                _targetSession,
                componentsBasePath,
                false,
                1,
                ct);

            var successes = 0;
            var failures = 0;
            foreach (var r in results)
            {
                if (r.Success)
                {
                    successes++;
                }
                else
                {
                    failures++;
                    AppendLog("WRN",
                        $"Re-extract failed for {r.Category}/{r.ComponentName}: {r.ErrorMessage ?? "(no detail)"}");
                }
            }

            if (successes > 0)
            {
                AppendLog("INF",
                    $"Re-extracted {successes} component{(successes == 1 ? "" : "s")} successfully");
            }

            // Re-publish ComponentsClonedEvent so the workspace tree refreshes the
            // re-extracted components. Skip this if any extract failed.
            if (failures == 0 && successes == newComponents.Count)
            {
                _eventAggregatorService.PublishOnCurrentThread(new ComponentsClonedEvent(newComponents.AsReadOnly()));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the outer handler in DeployAsync reports the run as
            // Cancelled, instead of the warning path below swallowing it.
            throw;
        }
        catch (Exception ex)
        {
            // Don't fail the whole run on a re-extract problem - the deploy
            // already succeeded; the user can re-sync the file content later.
            Log.LogError(ex, "Re-extract after clone deploy failed");
            AppendLog("WRN",
                $"Re-extract threw: {FormatException(ex)} - the bootstrap script remains in the workspace");
        }
    }

    /// <summary>Pre-flight visibility: flag any source whose on-disk file size differs from the extracted content size (i.e. the user may have local edits we're now ignoring).</summary>
    private void EmitPreflightDiagnostics()
    {
        var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
        foreach (var spec in _specs)
        {
            try
            {
                var sourcePath = Path.Combine(componentsBasePath, spec.Source.RelativeFileName);
                if (!File.Exists(sourcePath)) continue;
                var onDisk = new FileInfo(sourcePath);
                // A size delta suggests the file has been edited.
                if (spec.Source.ContentSize > 0 && onDisk.Length != spec.Source.ContentSize)
                {
                    AppendLog("WRN",
                        $"[{spec.Source.Category}/{spec.Source.Name}] on-disk file ({onDisk.Length} bytes) differs from extracted content ({spec.Source.ContentSize} bytes) — clone uses extracted database content, not the file.");
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged only at debug level; this check is advisory and must
                // not stop the run.
                Log.LogDebug(ex, "Pre-flight dirty check failed for {Cat}/{Name}", spec.Source.Category, spec.Source.Name);
            }
        }
    }

    /// <summary>
    /// Tracks how often each cloned dependency is referenced by the rewritten
    /// scripts in this run (hash jobs and name/category substitutions). A
    /// dependency with no references gets a warning.
    /// </summary>
    private readonly Dictionary<string, int> _depReferenceCounts = new(StringComparer.Ordinal);

    private void EmitDependencyReferenceWarnings()
    {
        // With a single spec there are no siblings, so there is nothing to count references
        // against.
        if (_specs.Count <= 1) return;

        // The last spec is the parent in multi-spec mode; every spec before it must be referenced or we warn.
        for (var i = 0; i < _specs.Count - 1; i++)
        {
            var spec = _specs[i];
            var key = spec.Source.Category + "/" + spec.Source.Name;
            // The counts are filled by EmitRewriteDiagnostics while each spec is generated, so
            // this must run after the generate loop finishes. ResetForRun clears them between
            // runs.
            if (_depReferenceCounts.GetValueOrDefault(key) == 0)
            {
                AppendLog("WRN",
                    $"Cloned dependency '{key}' is not referenced by any sibling spec — verify selection or that the parent's reference is detectable.");
            }
        }
    }

    private void EmitRewriteDiagnostics(CloneSpec spec, CloneScriptRewriter.RewriteResult result, CloneHashPlanner.HashPlan plan, IReadOnlyDictionary<string, string> discoveredHashes)
    {
        var ownLabel = spec.NewCategory + "/" + spec.NewName;

        // Count hash jobs owned by other specs as references to those specs.
        foreach (var job in plan.Jobs)
        {
            // Source.Id identifies the owner, so a spec's own hash jobs never count as references
            // to itself.
            if (!string.Equals(job.OwningSpec.Source.Id, spec.Source.Id, StringComparison.Ordinal))
            {
                var key = job.OwningSpec.Source.Category + "/" + job.OwningSpec.Source.Name;
                _depReferenceCounts[key] = _depReferenceCounts.GetValueOrDefault(key) + 1;
            }
        }

        // Per-substitution counts; name/category matches of other specs also count as references.
        foreach (var rc in result.Counts)
        {
            var sub = rc.Substitution;
            // A substitution is attributed to the first spec whose source name or category equals
            // its old value. A category shared by several specs therefore credits only the first
            // of them.
            var owningByName = _specs.FirstOrDefault(s =>
                string.Equals(s.Source.Name, sub.OldValue, StringComparison.Ordinal) ||
                string.Equals(s.Source.Category, sub.OldValue, StringComparison.Ordinal));
            if (owningByName is not null && !ReferenceEquals(owningByName, spec))
            {
                var key = owningByName.Source.Category + "/" + owningByName.Source.Name;
                // Matches found in the current spec's own script add to the sibling's count, so a
                // sibling referenced by several scripts accumulates their totals.
                _depReferenceCounts[key] = _depReferenceCounts.GetValueOrDefault(key) + rc.TotalMatches;
            }

            // A raw-match substitution with zero hits is warned about rather than logged as a
            // rewrite; it usually means an expected hash literal was missing.
            if (sub.RawMatch && rc.TotalMatches == 0)
            {
                AppendLog("WRN",
                    $"[{ownLabel}] hash substitution '{Truncate(sub.OldValue, 40)}' -> '{Truncate(sub.NewValue, 40)}' was registered but found 0 occurrences in the script.");
                continue;
            }
            if (rc.TotalMatches == 0) continue;

            var parts = new List<string>();
            if (rc.QuotedMatches > 0) parts.Add($"{rc.QuotedMatches} literal");
            if (rc.RawMatches > 0) parts.Add($"{rc.RawMatches} raw");
            if (rc.CommentMatches > 0) parts.Add($"{rc.CommentMatches} comment");
            AppendLog("INF",
                $"[{ownLabel}] rewrote '{Truncate(sub.OldValue, 40)}' -> '{Truncate(sub.NewValue, 40)}' ({string.Join(", ", parts)})");
        }

        // Plan summary, then one line per remapped hash; untouched hashes are capped at 20 lines.
        var jobsCount = plan.Jobs.Count;
        var unchangedCount = plan.Unchanged.Count;
        if (jobsCount + unchangedCount > 0)
        {
            AppendLog("INF",
                $"[{ownLabel}] hash analysis: {jobsCount} remapped to cloned components, {unchangedCount} left untouched (will resolve to existing target rows).");
        }
        foreach (var job in plan.Jobs)
        {
            var criteriaText = string.Join(", ", job.Criteria.Select(c => $"{c.Column}='{c.Value}'"));
            if (discoveredHashes.TryGetValue(job.OldHash, out var newHash))
            {
                AppendLog("INF",
                    $"    [hash] {job.OldHash} -> {newHash}");
            }
            else
            {
                AppendLog("INF",
                    $"    [hash pending] {job.OldHash} <- {criteriaText} (no target connection — discovery deferred)");
            }
        }
        foreach (var unchanged in plan.Unchanged.Take(20))
        {
            AppendLog("INF",
                $"    [hash unchanged] {unchanged.Hash} <- {unchanged.CriteriaText}");
        }
        if (plan.Unchanged.Count > 20)
        {
            AppendLog("INF",
                $"    ... and {plan.Unchanged.Count - 20} more (full list in this script's preamble comments)");
        }

        // Without column renames the source's own name should have been rewritten; warn if it wasn't found.
        if (!spec.ColumnRenames.Any())
        {
            // The self-name check only applies when the spec has no column renames, because only
            // then was a substitution for the source name registered.
            var selfSub = result.Counts.FirstOrDefault(rc => string.Equals(rc.Substitution.OldValue, spec.Source.Name, StringComparison.Ordinal));
            // No warning is given when the name is unchanged, since no substitution exists to
            // match.
            if (selfSub is not null && selfSub.TotalMatches == 0 && !string.Equals(spec.Source.Name, spec.NewName, StringComparison.Ordinal))
            {
                AppendLog("WRN",
                    $"[{ownLabel}] expected to rewrite the source's own name '{spec.Source.Name}' but found 0 occurrences - verify the cloned script.");
            }
        }

        VerifySubstitutionsApplied(ownLabel, result);
    }

    /// <summary>
    /// Run hash-discovery against the active target for every job in the plan. Returns the discovered old-to-new hash map.
    /// Picks the discovery service whose <see cref="IHashDiscoveryService.DatabaseVendor"/> matches the active target session's vendor.
    /// Failures (no service registered for the vendor, query errors) are reported in the log and the affected
    /// entries are simply absent from the result - the rewriter then leaves those hash literals untouched.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> DiscoverHashesAsync(CloneSpec spec, CloneHashPlanner.HashPlan plan, CancellationToken ct)
    {
        // Without a target session discovery is skipped entirely, so a files-only run always keeps
        // the source hashes.
        if (plan.Jobs.Count == 0 || _targetSession is null)
            return new Dictionary<string, string>(0, StringComparer.Ordinal);

        // The first registered service whose vendor matches the target is used; any later ones for
        // the same vendor are ignored.
        var service = _hashDiscoveryServices.FirstOrDefault(s => s.DatabaseVendor == _targetSession.DatabaseVendor);
        if (service is null)
        {
            AppendLog("WRN",
                $"[{spec.NewCategory}/{spec.NewName}] no IHashDiscoveryService registered for vendor {_targetSession.DatabaseVendor}; hash literals stay un-rewritten and the parent script will fail to join cloned children at deploy time.");
            return new Dictionary<string, string>(0, StringComparer.Ordinal);
        }

        var requests = plan.Jobs
            .Select(j => new HashDiscoveryRequest(
                j.OldHash,
                j.Criteria.Select(c => new Foundation.Database.Interfaces.HashCriterion(c.Column, c.Value)).ToList()))
            .ToList();

        try
        {
            return await service.DiscoverHashesAsync(_targetSession, requests, ct);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Hash discovery failed for {Cat}/{Name}", spec.NewCategory, spec.NewName);
            AppendLog("WRN",
                $"[{spec.NewCategory}/{spec.NewName}] hash discovery against target failed: {FormatException(ex)}");
            return new Dictionary<string, string>(0, StringComparer.Ordinal);
        }
    }

    // Catch substitutions whose OldValue still appears in the post-rewrite text even though the rewriter reported matches.
    // This can happen when another substitution's NewValue contains this substitution's OldValue (e.g. one name is a prefix of another).
    private void VerifySubstitutionsApplied(string specLabel, CloneScriptRewriter.RewriteResult result)
    {
        // Only raw-match substitutions that reported hits are rechecked. A remaining occurrence
        // means a later substitution reintroduced the old value or an earlier one hid it.
        foreach (var rc in result.Counts.Where(rc => rc.Substitution.RawMatch && rc.TotalMatches > 0).ToList())
        {
            if (result.Text.Contains(rc.Substitution.OldValue, StringComparison.Ordinal))
            {
                AppendLog("WRN",
                    $"[{specLabel}] hash '{rc.Substitution.OldValue}' was substituted {rc.RawMatches} times but still appears in the final script - some occurrences were missed.");
            }
        }
    }

    /// <summary>
    /// The cut keeps max-3 characters and adds "..." so the result is exactly max long. For
    /// example, a 50-character hash with max 40 becomes 37 characters plus "...". This assumes max
    /// is at least 3.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max - 3) + "...";

    /// <summary>
    /// Render a clone spec into its rewritten script and write it to the workspace at
    /// {componentsBasePath}/{newCategory}/{newFileName}. Returns the new component record,
    /// the rendered script and the written path. Does NOT touch LiteDB - caller persists
    /// records once all scripts have been generated.
    /// </summary>
    private async Task<(SqlComponent newComponent, string rewrittenScript, string writtenPath)> GenerateAndWriteAsync(
        CloneSpec spec,
        IDatabaseSession sourceSession,
        string componentsBasePath,
        CancellationToken ct)
    {
        // Resolve the template of the SOURCE component and a scripter for it.
        var template = CloneIdentityResolver.ResolveTemplate(_templateService, spec.Source)
            ?? throw new InvalidOperationException(
                $"No template found for '{spec.Source.Category}.{spec.Source.Name}' " +
                $"(DefinitionId='{spec.Source.DefinitionId}', TemplateName='{spec.Source.TemplateName}')");

        var script = _scriptService.GetScript(sourceSession, template)
            ?? throw new InvalidOperationException($"Script engine could not produce a scripter for template '{template.Name}'");

        // The writer is seeded with the clone's new variables, so template variable expansion
        // during rendering already uses the new values.
        var writer = new StringSqlWriter(spec.NewVariables);

        // Open the source connection on a worker thread and render the source component's script.
        await Task.Run(() =>
        {
            using var conn = sourceSession.GetConnection();
            // The connection is opened only if it is not already open; a session may hand back an
            // already-open connection.
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            script.GenerateScript(writer, spec.Source, conn, false, false, false, ct);
        }, ct);
        var rawScript = writer.GetContentAsString();

        // Name and category substitutions for every spec, in the order the specs were given.
        var subs = new List<CloneScriptRewriter.Substitution>();
        // Substitutions are built from all specs, not just this one, so a parent script that
        // mentions a sibling's name or category is rewritten to the sibling's new identity. A spec
        // with column renames contributes no name substitution; its rename pairs take that role,
        // but only when it is the spec being generated.
        foreach (var s in _specs)
        {
            if (!string.Equals(s.Source.Name, s.NewName, StringComparison.Ordinal) &&
                s.ColumnRenames.Count == 0)
            {
                subs.Add(new CloneScriptRewriter.Substitution(s.Source.Name, s.NewName, true, false, null));
            }
            if (!string.Equals(s.Source.Category, s.NewCategory, StringComparison.Ordinal))
            {
                subs.Add(new CloneScriptRewriter.Substitution(s.Source.Category, s.NewCategory, true, false, null));
            }
        }

        // Column renames of this spec become substitutions tagged with their column key.
        foreach (var (columnKey, oldName, newName) in spec.ColumnRenames)
        {
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) continue;
            if (string.Equals(oldName, newName, StringComparison.Ordinal)) continue;
            subs.Add(new CloneScriptRewriter.Substitution(oldName, newName, true, false, columnKey));
        }

        // Rewrite the source file name to the clone's own file name.
        if (!string.Equals(spec.Source.FileName, spec.NewFileName, StringComparison.Ordinal) &&
            !string.IsNullOrEmpty(spec.Source.FileName))
        {
            subs.Add(new CloneScriptRewriter.Substitution(spec.Source.FileName, spec.NewFileName, false, true, null));
        }

        // Variable values the user changed: replace each distinct old value with the new one.
        var seenOldValues = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in _specs)
        {
            foreach (var kv in s.NewVariables)
            {
                if (!s.Source.Variables.TryGetValue(kv.Key, out var oldValue)) continue;
                if (string.Equals(oldValue, kv.Value, StringComparison.Ordinal)) continue;
                // Only the first spec that changes a given old variable value adds a substitution.
                // If two specs map the same old value to different new values, the later mapping
                // is ignored, and that includes the current spec's own mapping.
                if (!seenOldValues.Add(oldValue)) continue;
                subs.Add(new CloneScriptRewriter.Substitution(oldValue, kv.Value, false, false, null));
            }
        }

        // Find the hashes that appear in the SOURCE script, then resolve each against the
        // target connection to build the OldHash→NewHash map. Without a target connection
        // discovery is skipped and the hashes stay as they were.
        var renameMaps = _specs.Select(s => new CloneHashPlanner.RenameMap(
            s.Source, s.NewCategory, s.NewName, s.NewVariables, s.ColumnRenames)).ToList();

        // The hash plan reads the raw, unrewritten script, because the old hash literals and their
        // criteria have to be found before any name substitution changes them.
        var plan = CloneHashPlanner.Plan(rawScript, renameMaps);
        var discoveredHashes = await DiscoverHashesAsync(spec, plan, ct);

        // For every planned hash with a discovered, different remap, add a substitution
        // that rewrites the hash literal itself.
        if (discoveredHashes.Count > 0)
        {
            foreach (var job in plan.Jobs)
            {
                if (discoveredHashes.TryGetValue(job.OldHash, out var newHash)
                    && !string.Equals(newHash, job.OldHash, StringComparison.Ordinal))
                {
                    subs.Add(new CloneScriptRewriter.Substitution(job.OldHash, newHash, false, true, null));
                }
            }
        }

        var rewriteResult = CloneScriptRewriter.RewriteWithCounts(rawScript, subs);
        var rewritten = rewriteResult.Text;
        // Diagnostics run on the rewrite result before CloneIdentityResetter modifies the text, so
        // VerifySubstitutionsApplied checks the rewriter output rather than the final written
        // script.
        EmitRewriteDiagnostics(spec, rewriteResult, plan, discoveredHashes);
        // The reset runs after all substitutions, so it sees the new names. Its output is what
        // gets both written to disk and deployed.
        var resetOutcome = CloneIdentityResetter.Reset(rewritten, template);
        rewritten = resetOutcome.Script;
        var ownLabel = spec.NewCategory + "/" + spec.NewName;
        foreach (var diag in resetOutcome.Diagnostics)
        {
            AppendLog("INF", $"[{ownLabel}] {diag}");
        }

        var newComponent = new SqlComponent(spec.NewCategory, spec.NewName)
        {
            DefinitionId = spec.Source.DefinitionId,
            TemplateName = spec.Source.TemplateName,
            Variables = new Dictionary<string, string>(spec.NewVariables, StringComparer.Ordinal)
        };

        // The file path comes from the new record's RelativeFileName, not from spec.NewFileName.
        // The SpecKey and action names use NewFileName, so these two values need to agree for the
        // progress rows to describe the file that is actually written.
        var targetPath = Path.Combine(componentsBasePath, newComponent.RelativeFileName);
        var targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(targetDir))
            Directory.CreateDirectory(targetDir);

        // An existing file at this path is overwritten without any check.
        await File.WriteAllTextAsync(targetPath, rewritten, ct);

        return (newComponent, rewritten, targetPath);
    }

    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private FinalizeAction? FindAction(string name) => Actions.FirstOrDefault(a => a.Name == name);

    private void MarkRemainingFailed(string reason) => MarkRemaining(FinalizeActionStatus.Failed, reason);

    private void MarkRemaining(FinalizeActionStatus status, string reason)
    {
        foreach (var action in Actions)
        {
            // Only Pending and Running rows change. Rows that already finished as Success, Failed
            // or Skipped keep their outcome.
            if (action.Status == FinalizeActionStatus.Pending || action.Status == FinalizeActionStatus.Running)
            {
                action.Status = status;
                // An existing Detail is kept, so a row that already recorded its own error is not
                // overwritten by the generic abort reason.
                action.Detail ??= reason;
            }
        }
        // Any abort or cancel finalizes the run, which ends the flow just as a successful Deploy
        // does.
        IsFinalized = true;
    }

    internal static string SpecKey(CloneSpec spec) => spec.NewCategory + "/" + spec.NewFileName;

    /// <summary>
    /// Render the exception's message together with up to five inner exceptions,
    /// one per line, so the real cause buried in wrapping exceptions stays visible.
    /// </summary>
    private static string FormatException(Exception ex)
    {
        // Depth 6 means the outer exception plus at most five inner ones. Deeper causes are
        // dropped silently.
        const int maxDepth = 6;
        var parts = new List<string>();
        var current = ex;
        for (var d = 0; current is not null && d < maxDepth; d++)
        {
            // An exception with a blank message is labelled by its type name so the line is never
            // empty.
            var label = string.IsNullOrWhiteSpace(current.Message) ? current.GetType().Name : current.Message;
            parts.Add(d == 0 ? label : "  -> " + label);
            current = current.InnerException;
        }
        return string.Join(Environment.NewLine, parts);
    }
}
