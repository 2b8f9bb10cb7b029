using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Post-generation console that lives inside the Clone form's right pane.
/// Holds the generated files, deploy log, and per-target outcomes so the
/// user can see exactly what landed (or didn't) without losing the Clone
/// form they just galloped through.
/// </summary>
internal class CloneReviewSubViewModel : ViewModelBase
{
    /// <summary>Idle grace window for the editor log temp files.</summary>
    internal static readonly TimeSpan LogFileRetention = TimeSpan.FromDays(1);

    /// <summary>Prefix for editor log export files, so the cleanup sweep
    /// only touches files written by this view.</summary>
    internal const string LogFilePrefix = "CloneReviewLog_";
    internal const string LogFileExtension = ".log";

    private readonly CloneGenerationService _generationService;
    private readonly IScriptExecutionService _scriptExecutionService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IDatabaseService _databaseService;
    private readonly IVisualizerService _visualizerService;
    private readonly IEventAggregatorService _eventAggregator;
    private readonly IBasketService _basketService;
    private readonly IComponentComparisonService _comparisonService;
    private readonly IWorkspaceUserSettingsService? _workspaceUserSettings;

    private IReadOnlyList<GeneratedClone> _generated = Array.Empty<GeneratedClone>();
    private CancellationTokenSource? _runCts;
    private bool _isDeploying;
    private string _statusMessage = string.Empty;
    private string _lastDeployHeadline = string.Empty;
    private bool _lastDeployFailed;
    private int _selectedTabIndex;
    private bool _showRaw;

    // Accumulated log buffers — either can be copied to the clipboard or
    // opened in an editor, depending on which log view is visible.
    // Guarded by _logLock.
    private readonly System.Text.StringBuilder _formattedLog = new System.Text.StringBuilder();
    private readonly System.Text.StringBuilder _rawLog = new System.Text.StringBuilder();
    private readonly object _logLock = new object();
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>Per-component tiles in the review queue. Order mirrors
    /// <see cref="_generated"/>.</summary>
    public ObservableCollection<GeneratedClonePresenter> Clones { get; } = new();

    /// <summary>Snapshot of lines emitted into the log.</summary>
    public ObservableCollection<ExecutionLogEntry> LogEntries { get; } = new();

    /// <summary>True once any log line has been emitted — used by the UI
    /// to decide whether to render the activity log.</summary>
    public bool HasLogEntries => LogEntries.Count > 0;

    /// <summary>True if any emitted log line carries the <c>ERR</c> level
    /// — surfaces the first-error affordance.</summary>
    public bool HasLogErrors => LogEntries.Any(e => e.Level == "ERR");

    public bool IsDeploying
    {
        get => _isDeploying;
        private set => this.RaiseAndSetIfChanged(ref _isDeploying, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    /// <summary>Headline shown above the per-component tiles summarising
    /// the most recent deploy. Empty before first deploy.</summary>
    public string LastDeployHeadline
    {
        get => _lastDeployHeadline;
        private set
        {
            this.RaiseAndSetIfChanged(ref _lastDeployHeadline, value);
            this.RaisePropertyChanged(nameof(HasLastDeploy));
        }
    }

    public bool HasLastDeploy => !string.IsNullOrEmpty(_lastDeployHeadline);

    public bool LastDeployFailed
    {
        get => _lastDeployFailed;
        private set => this.RaiseAndSetIfChanged(ref _lastDeployFailed, value);
    }

    /// <summary>Which tab of the review surface is visible. Tabs: 0 =
    /// Created, 1 = Log. Lets the user flip to the Log tab while a deploy
    /// is running without losing track of where the tiles are.</summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => this.RaiseAndSetIfChanged(ref _selectedTabIndex, value);
    }

    /// <summary>True when the Log tab renders the raw message-only text;
    /// false to render the <c>HH:mm:ss LVL message</c> format.</summary>
    public bool ShowRaw
    {
        get => _showRaw;
        set => this.RaiseAndSetIfChanged(ref _showRaw, value);
    }

    public ReactiveCommand<Unit, Unit> DeployCommand { get; }
    public ReactiveCommand<Unit, Unit> AddToBasketCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    /// <summary>Copies the currently visible log tab (Formatted or Raw)
    /// to the system clipboard. Toolbar "Copy log" button.</summary>
    public ReactiveCommand<Unit, Unit> CopyLogCommand { get; }
    /// <summary>Spills the currently visible log tab to a temp .log file
    /// and opens it with the OS default handler.</summary>
    public ReactiveCommand<Unit, Unit> OpenLogInEditorCommand { get; }

    /// <summary>Fires when a log line is appended so the view can
    /// auto-scroll to the bottom without a polling timer. Both surfaces
    /// (Formatted and Raw TextBoxes) receive an event per append.</summary>
    public event Action<string, string>? LogAppended;

    /// <summary>Fires when the log buffers are reset (e.g. SetContext for
    /// a fresh review) so each TextBox can drop its content.</summary>
    public event Action? LogReset;

    public event EventHandler? CloseRequested;

    public CloneReviewSubViewModel(CloneGenerationService generationService,
        IScriptExecutionService scriptExecutionService,
        IWorkspaceService workspaceService,
        IDatabaseService databaseService,
        IVisualizerService visualizerService,
        IEventAggregatorService eventAggregator,
        IBasketService basketService,
        IComponentComparisonService comparisonService,
        IWorkspaceUserSettingsService? workspaceUserSettings = null)
    {
        ArgumentNullException.ThrowIfNull(generationService);
        ArgumentNullException.ThrowIfNull(scriptExecutionService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(databaseService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        ArgumentNullException.ThrowIfNull(eventAggregator);
        ArgumentNullException.ThrowIfNull(basketService);
        ArgumentNullException.ThrowIfNull(comparisonService);

        _generationService = generationService;
        _scriptExecutionService = scriptExecutionService;
        _workspaceService = workspaceService;
        _databaseService = databaseService;
        _visualizerService = visualizerService;
        _eventAggregator = eventAggregator;
        _basketService = basketService;
        _comparisonService = comparisonService;
        _workspaceUserSettings = workspaceUserSettings;

        DeployCommand = ReactiveCommand.CreateFromTask(
            async () => await DeployAsync(),
            this.WhenAnyValue(x => x.IsDeploying, (bool d) => !d));
        // Has no IsDeploying gate, so the basket can be changed while a deploy runs.
        AddToBasketCommand = ReactiveCommand.Create(() => AddToBasket());
        CloseCommand = ReactiveCommand.Create(() => CloseRequested?.Invoke(this, EventArgs.Empty));
        // Enabled only while a deploy runs. It signals the current run's token and does not wait
        // for the run to stop.
        CancelCommand = ReactiveCommand.Create(
            () => _runCts?.Cancel(),
            this.WhenAnyValue(x => x.IsDeploying));
        CopyLogCommand = ReactiveCommand.CreateFromTask(CopyLogToClipboardAsync);
        OpenLogInEditorCommand = ReactiveCommand.CreateFromTask(OpenLogInEditorAsync);
    }

    /// <summary>
    /// Loads a batch of generated clones for review. Replaces any prior
    /// content — calling this a second time is the supported way to start
    /// a "Clone again" round without spawning a new form. Tiles, log and
    /// the last deploy headline from the previous run are cleared.
    /// </summary>
    public void SetContext(IReadOnlyList<GeneratedClone> generated)
    {
        // Replaces the list that AddToBasket iterates. Clones is rebuilt from the same list, so
        // tile order matches _generated.
        _generated = generated;

        string projectDir = _workspaceService.RequireCurrent.ProjectDirectory.FullName;
        Clones.Clear();
        foreach (var g in generated)
        {
            Clones.Add(new GeneratedClonePresenter(g, this, projectDir));
        }

        LogEntries.Clear();
        // The buffers are cleared under the lock because Get*Content and AppendLog take the same
        // lock. LogReset fires afterwards so each TextBox drops its text once the buffers are
        // already empty.
        lock (_logLock)
        {
            _formattedLog.Clear();
            _rawLog.Clear();
        }
        LogReset?.Invoke();

        LastDeployHeadline = string.Empty;
        LastDeployFailed = false;
        StatusMessage = generated.Count == 0
            ? "No clones to review."
            : $"{generated.Count} clone{(generated.Count == 1 ? "" : "s")} ready. Click Deploy to pick a target and mode, or close to finish.";
        // HasLogEntries and HasLogErrors are computed from LogEntries and have no setter of their
        // own. They must be raised by hand after every change to the collection.
        this.RaisePropertyChanged(nameof(HasLogEntries));
        this.RaisePropertyChanged(nameof(HasLogErrors));
    }

    // ------------------------------------------------------------------
    //  Deploy
    // ------------------------------------------------------------------

    private Task DeployAsync() => DeployCoreAsync(Clones.ToList());

    /// <summary>Single-component path. Same plumbing as the bulk deploy,
    /// just narrows targets to one tile.</summary>
    internal Task DeploySingleAsync(GeneratedClonePresenter presenter)
        => DeployCoreAsync(new[] { presenter });

    private async Task DeployCoreAsync(IReadOnlyList<GeneratedClonePresenter> targets)
    {
        // Returns early on an empty target list and on re-entry while a deploy runs. The command's
        // can-execute gate covers the toolbar button, but DeploySingleAsync arrives from the tiles
        // without that gate.
        if (targets.Count == 0 || IsDeploying) return;

        var connectionPicker = new DatabaseConnectionViewModel(_databaseService, _workspaceUserSettings)
        {
            IsExecutionModeEnabled = true,
            SelectedExecutionMode = CommitMode.Validate,
            ShowDisconnect = false,
        };
        await _visualizerService.ShowDialog(connectionPicker);
        // A cancelled dialog, or one closed without opening a session, leaves state untouched. No
        // tile is marked running and IsDeploying stays false.
        if (connectionPicker.DialogResult != Services.DialogResult.OK || connectionPicker.DatabaseSession == null)
            return;

        IDatabaseSession session = connectionPicker.DatabaseSession;
        CommitMode mode = connectionPicker.SelectedExecutionMode;
        string label = session.ConnectionName ?? "selected connection";

        // Disposes the previous run's token source before replacing it. CancelCommand always
        // cancels whichever source is current, and that is only ever the active run's source.
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        CancellationToken ct = _runCts.Token;

        IsDeploying = true;
        LastDeployFailed = false;
        LastDeployHeadline = $"Deploying {targets.Count} component{(targets.Count == 1 ? "" : "s")} to {label}...";
        // Tab index 1 is the Log tab.
        SelectedTabIndex = 1; // Flip to Log — that's where the action is while a deploy runs.

        // Only Validate is labelled as a rollback. Every other mode is reported as a commit.
        string modeText = mode == CommitMode.Validate ? "validation (ROLLBACK)" : "deploy (COMMIT)";
        AppendLog("INF", $"[{label}] Starting {modeText} for {targets.Count} component{(targets.Count == 1 ? "" : "s")}");

        foreach (var p in targets)
        {
            // Marks every target as running before any work starts. Each later path, whether
            // success, failure or cancel, then finalizes every target, so no tile is left showing
            // running.
            p.SetRunningOutcome(label, mode);
        }

        try
        {
            // Prepare each clone's script for the chosen target session
            // before the batch runs.
            var batch = new List<ScriptBatchItem>(targets.Count);
            foreach (var p in targets)
            {
                // Checked before each prepare step so that Cancel stops preparation early. The
                // OperationCanceledException falls through to the outer catch, which marks every
                // target as failed with the message "Cancelled".
                ct.ThrowIfCancellationRequested();
                string prepared = await _generationService.PrepareForTargetAsync(
                    p.Source, session,
                    (lvl, msg) => AppendLog(lvl, $"[{label}] {msg}"),
                    ct);
                batch.Add(new ScriptBatchItem(prepared, $"Clone Deploy: {p.Source.Spec.NewCategory}/{p.Source.Spec.NewName}"));
            }

            ScriptBatchResult result;
            // This inner catch handles batch execution faults separately from the outer handlers,
            // so the log reads "Deploy batch threw". Its return still passes through the outer
            // finally, which resets IsDeploying.
            try
            {
                result = await _scriptExecutionService.ExecuteBatchAsync(batch, session, mode, ct);
                foreach (var log in result.Logs)
                    AppendLog(log.Level ?? "INF", $"[{label}] {log.Message}");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Deploy batch threw for target {Label}", label);
                AppendLog("ERR", $"[{label}] Deploy batch threw: {FormatException(ex)}");
                LastDeployFailed = true;
                LastDeployHeadline = $"Deploy to {label} threw — see log";
                FinalizeTargetsAsFailed(targets, label, mode, "Batch threw — see log");
                return; // finally block clears IsDeploying.
            }

            // A failed batch is rolled back as a whole, so every tile is
            // shown as failed — either with its own error or as rolled back
            // because another item failed.
            if (!result.Success)
            {
                LastDeployFailed = true;
                LastDeployHeadline = $"Failed on {label}: {result.ErrorMessage ?? "see log"}";
                AppendLog("ERR", $"[{label}] {LastDeployHeadline}");
                FinalizePerItemOutcomes(targets, result, label, mode, batchFailed: true);
                return;
            }

            // Batch-level success: each tile gets its own pass/fail by looking up
            // the corresponding ScriptBatchItemResult by batch index.
            FinalizePerItemOutcomes(targets, result, label, mode, batchFailed: false);

            // In Validate mode everything is rolled back, so the status reset, the re-extract and
            // the cloned event are skipped. Those steps apply only to committed components.
            if (mode == CommitMode.Validate)
            {
                LastDeployHeadline = $"Validated {targets.Count} on {label} (rolled back). Re-run as Commit to apply.";
                AppendLog("INF", $"[{label}] Validation passed");
                return; // Tiles stay keyed to Validate; the header explains the outcome.
            }

            // Uses local time to the minute, for example "Committed 2 to Dev at 14:05".
            LastDeployHeadline = $"Committed {targets.Count} to {label} at {DateTime.Now:HH:mm}";

            var components = targets.Select(p => p.Source.Component).ToList();
            // Runs before the re-extract. If ReExtractAfterCommitAsync throws, the components keep
            // this status while the outer catch marks their tiles failed.
            foreach (var c in components) c.DatabaseStatus = "Clean";

            string dir = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
            await _generationService.ReExtractAfterCommitAsync(
                components, session, dir,
                (lvl, msg) => AppendLog(lvl, $"[{label}] {msg}"),
                ct);

            // Published only after a successful commit and re-extract, so subscribers never see
            // components that were validated or that failed.
            _eventAggregator.PublishOnCurrentThread(new ComponentsClonedEvent(components.AsReadOnly()));
            AppendLog("INF", $"[{label}] Commit complete");
        }
        catch (OperationCanceledException)
        {
            LastDeployFailed = true;
            LastDeployHeadline = $"Deploy to {label} cancelled";
            AppendLog("WRN", $"[{label}] Cancelled by user");
            FinalizeTargetsAsFailed(targets, label, mode, message: "Cancelled");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Clone deploy to {Label} failed unexpectedly", label);
            LastDeployFailed = true;
            LastDeployHeadline = $"Failed on {label}: {FormatException(ex)}";
            AppendLog("ERR", $"[{label}] {LastDeployHeadline}");
            FinalizeTargetsAsFailed(targets, label, mode, message: FormatException(ex));
        }
        finally
        {
            IsDeploying = false;
        }
    }

    /// <summary>Walks the batch result and stamps each tile with its own
    /// per-item outcome. Used both after a clean batch and after a failed
    /// one — in the failure case items without their own error are
    /// reported as rolled back.</summary>
    private static void FinalizePerItemOutcomes(
        IReadOnlyList<GeneratedClonePresenter> targets,
        ScriptBatchResult result,
        string label,
        CommitMode mode,
        bool batchFailed)
    {
        for (int i = 0; i < targets.Count; i++)
        {
            var presenter = targets[i];
            // Falls back to null when the batch returned fewer item results than targets. A null
            // entry never counts as its own failure, so that tile lands in the rolled-back or
            // success branch. Tiles and results are matched by index, so the batch order must
            // match the target order.
            var itemResult = i < result.Items.Count ? result.Items[i] : null;

            if (itemResult is { Success: false } fail)
            {
                // Item ran but failed — show its specific error.
                string detail = fail.Errors.Count > 0
                    ? string.Join("; ", fail.Errors)
                    : "See log";
                presenter.FinalizeOutcome(label, mode, ComponentDeployStatus.Failed, detail);
                continue;
            }

            // Reached only when this item has no failing result of its own. Under a failed batch
            // it is still reported as failed, because the whole transaction was rolled back.
            if (batchFailed)
            {
                // Rolled back along with the failing item.
                presenter.FinalizeOutcome(label, mode, ComponentDeployStatus.Failed,
                    "Rolled back — another item in the batch failed");
                continue;
            }

            // Clean batch + clean per-item entry → success.
            // Validate implies rollback, so the outcome stage is Validated, not Deployed.
            var stage = mode == CommitMode.Validate
                ? ComponentDeployStatus.Validated
                : ComponentDeployStatus.Committed;
            presenter.FinalizeOutcome(label, mode, stage, detail: null);
        }
    }

    /// <summary>
    /// Gives all targets the same failure message. It is used when no per-item results exist, as
    /// with a throw or a cancel.
    /// </summary>
    private static void FinalizeTargetsAsFailed(
        IReadOnlyList<GeneratedClonePresenter> targets,
        string label,
        CommitMode mode,
        string? message)
    {
        foreach (var presenter in targets)
            presenter.FinalizeOutcome(label, mode, ComponentDeployStatus.Failed, message);
    }

    // ------------------------------------------------------------------
    //  Add to basket — quick action on the review surface.
    // ------------------------------------------------------------------

    private void AddToBasket()
    {
        // With nothing generated, this makes no basket change and writes no log line.
        if (_generated.Count == 0) return;

        int added = 0;
        foreach (var g in _generated)
        {
            if (!_basketService.IsComponentInBasket(g.Component.Category, g.Component.FileName))
            {
                _basketService.AddComponent(g.Component.Category, g.Component.FileName);
                added++;
            }
        }

        // Counts existing basket entries as skipped, so two clones already in the basket out of
        // five give "Added 3 new; skipped 2 already in basket".
        int skipped = _generated.Count - added;
        AppendLog("INF", skipped == 0
            ? $"Added {added} component{(added == 1 ? "" : "s")} to the active basket"
            : $"Added {added} new; skipped {skipped} already in basket");
        StatusMessage = skipped == 0
            ? "Added to basket."
            : $"Added to basket (skipped {skipped} duplicate).";
    }

    // ------------------------------------------------------------------
    //  Open — fires OpenSqlEditorEvent for the given generated component.
    // ------------------------------------------------------------------

    internal void OpenClone(GeneratedClone generated)
    {
        _eventAggregator.PublishOnCurrentThread(new OpenSqlEditorEvent(
            new DynamicProxy<SqlComponent>(generated.Component),
            generated.OnDiskPath));
    }

    // ------------------------------------------------------------------
    //  Compare with Source — split-view diff between source on-disk file
    //  and the just-cloned file.
    // ------------------------------------------------------------------

    internal async Task CompareCloneWithSourceAsync(GeneratedClone generated)
    {
        string projectDir = _workspaceService.RequireCurrent.ProjectDirectory.FullName;
        string componentsDir = Path.Combine(projectDir, "components");
        string sourcePath = Path.Combine(componentsDir, generated.Spec.Source.RelativeFileName);

        var result = await _comparisonService.CompareFilesAsync(
            sourcePath,
            generated.OnDiskPath,
            labelA: $"source: {generated.Spec.Source.Category}/{generated.Spec.Source.Name}",
            labelB: $"clone: {generated.Component.Category}/{generated.Component.Name}",
            cancellationToken: CancellationToken.None);

        // A comparison error is logged as a warning and no dialog opens. The same happens when the
        // files are identical, so the dialog appears only for real differences.
        if (!string.IsNullOrEmpty(result.ErrorMessage))
        {
            AppendLog("WRN", $"Compare failed: {result.ErrorMessage}");
            return;
        }

        if (!result.HasDifferences)
        {
            AppendLog("INF", $"No differences between source and clone for {generated.Component.Name}");
            return;
        }

        // Pull both file bodies into a plain string pair for the SxS view.
        // The clone's file is on disk; the source file may have been deleted
        // since extract, so a missing source reads as empty.
        string sourceText = File.Exists(sourcePath) ? await File.ReadAllTextAsync(sourcePath) : string.Empty;
        string cloneText = await File.ReadAllTextAsync(generated.OnDiskPath);

        var dialog = new SideBySideDiffViewModel(
            sourceText,
            cloneText,
            leftLabel: $"Source: {generated.Spec.Source.Name}",
            rightLabel: $"Clone: {generated.Component.Name}");
        await _visualizerService.ShowDialog(dialog);
    }

    // ------------------------------------------------------------------
    //  Log plumbing — both Formatted (HH:mm:ss LVL message) and Raw
    //  (message-only) buffers are maintained in parallel so toggling
    //  the tab is instant and Copy/Open can target either.
    // ------------------------------------------------------------------

    private void AppendLog(string level, string message)
    {
        var entry = new ExecutionLogEntry
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = message,
        };
        // The entry is added to LogEntries outside the lock. Only the two StringBuilders are
        // guarded, so the formatted and raw buffers always receive their lines together.
        LogEntries.Add(entry);
        string formatted = $"[{entry.Timestamp:HH:mm:ss} {entry.Level}] {entry.Message}";
        lock (_logLock)
        {
            _formattedLog.AppendLine(formatted);
            _rawLog.AppendLine(message);
        }
        // Raised after the lock is released so view handlers never run while holding _logLock.
        LogAppended?.Invoke(formatted, message);
        this.RaisePropertyChanged(nameof(HasLogEntries));
        this.RaisePropertyChanged(nameof(HasLogErrors));
    }

    /// <summary>Returns the currently accumulated formatted log for the
    /// view to seed a fresh TextBox after navigating away and back.</summary>
    public string GetFormattedContent()
    {
        lock (_logLock) { return _formattedLog.ToString(); }
    }

    public string GetRawContent()
    {
        lock (_logLock) { return _rawLog.ToString(); }
    }

    // ------------------------------------------------------------------
    //  Toolbar commands — clipboard and editor handoff.
    // ------------------------------------------------------------------

    private async Task CopyLogToClipboardAsync()
    {
        try
        {
            // The clipboard is reached only through a classic desktop lifetime's main window.
            // Under any other lifetime, or with no window, the copy silently does nothing.
            var top = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var clipboard = top?.Clipboard;
            if (clipboard is null) return;

            // Copies whichever buffer the Raw toggle currently selects, so the copy matches the
            // visible tab.
            string text = ShowRaw ? GetRawContent() : GetFormattedContent();
            await clipboard.SetTextAsync(text);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to copy clone-review log");
        }
    }

    private async Task OpenLogInEditorAsync()
    {
        try
        {
            string tempDir = Path.GetTempPath();
            // Old exports are swept before each new one is written. The sweep uses the same clock
            // as the file name. A file written now is never older than the one-day cutoff, so it
            // is never deleted by its own sweep.
            CleanupOldLogFiles(tempDir, DateTime.Now);
            // The name resolves to seconds, so two opens within the same second write to the same
            // file, and the second write replaces the first.
            string path = Path.Combine(tempDir, $"{LogFilePrefix}{DateTime.Now:yyyyMMdd_HHmmss}{LogFileExtension}");
            string text = ShowRaw ? GetRawContent() : GetFormattedContent();
            await File.WriteAllTextAsync(path, text);

            // Let the OS pick whatever handler is registered for .log.
            var psi = new ProcessStartInfo { FileName = path, UseShellExecute = true };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to open clone-review log");
        }
    }

    /// <summary>
    /// Sweeps any <c>CloneReviewLog_*.log</c> file in <paramref name="directory"/>
    /// whose last-write timestamp is older than <see cref="LogFileRetention"/>.
    /// </summary>
    internal static void CleanupOldLogFiles(string directory, DateTime now)
    {
        try
        {
            if (!Directory.Exists(directory)) return;
            // With the one-day retention, a sweep at 12:00 deletes matching files last written
            // before 12:00 the previous day.
            DateTime cutoff = now - LogFileRetention;
            // The search pattern matches only this view's prefix and extension, so other temp
            // files are never touched.
            foreach (string path in Directory.EnumerateFiles(directory, $"{LogFilePrefix}*{LogFileExtension}"))
            {
                try
                {
                    // Each file is handled separately, so a file that is locked or already gone is
                    // skipped and the rest of the sweep continues.
                    if (File.GetLastWriteTime(path) < cutoff)
                        File.Delete(path);
                }
                catch
                {
                    // Per-file failure swallowed — sweep is opportunistic.
                }
            }
        }
        catch (Exception ex)
        {
            // Logged only at debug level. A failed sweep must not stop the log export that called
            // it.
            Log.LogDebug(ex, "Clone-review log cleanup failed to enumerate {Directory}", directory);
        }
    }

    private static string FormatException(Exception ex)
    {
        var parts = new List<string>();
        Exception? current = ex;
        // Walks the inner-exception chain at most six levels deep, so a long or cyclic chain still
        // ends. Each level after the first is indented with "  -> ". An exception with a blank
        // message falls back to its type name, for example "  -> IOException".
        for (int i = 0; current != null && i < 6; i++)
        {
            string msg = string.IsNullOrWhiteSpace(current.Message) ? current.GetType().Name : current.Message;
            parts.Add(i == 0 ? msg : "  -> " + msg);
            current = current.InnerException;
        }
        return string.Join(Environment.NewLine, parts);
    }
}
