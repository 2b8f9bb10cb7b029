/*
 * Drives the generate step of a clone wizard. SetContext stores the clone specs and the source
 * session, then builds one action row per spec plus a final persist row. StartAsync walks those
 * rows in order: it asks CloneGenerationService to write each clone, saves all component records
 * in one call and publishes ComponentsClonedEvent. Every step logs through AppendLog, which feeds
 * the observable LogEntries list, two locked text buffers used for clipboard and file export, and
 * the LogAppended event. Action rows are matched to steps by their display text, so the names
 * built in RebuildActions and looked up in StartAsync must stay identical.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Text;
using Avalonia.Controls.ApplicationLifetimes;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Sub-view-model for the generate phase of the Clone wizard. Renders the new component
/// scripts and persists SqlComponent records, then publishes ComponentsClonedEvent.
/// </summary>
internal class CloneGenerateSubViewModel : ViewModelBase
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private readonly CloneGenerationService _generationService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IEventAggregatorService _eventAggregator;

    /// <summary>
    /// Empty until SetContext is called; StartAsync treats an empty list or a null session as
    /// nothing to clone.
    /// </summary>
    private IReadOnlyList<CloneSpec> _specs = [];
    private IDatabaseSession? _sourceSession;
    /// <summary>
    /// Token source for the run in progress; CancelCommand cancels it, and StartAsync disposes and
    /// replaces it at the start of each run.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private bool _isGenerating;
    private bool _hasGenerated;
    private string _statusMessage = string.Empty;

    private int _selectedTabIndex;
    private bool _showRaw;

    // ---- structured log (visual) + unified string sinks (clipboard/file) ----
    private readonly StringBuilder _formattedLog = new();
    /// <summary>
    /// Holds only the message text, while _formattedLog prefixes each line with time and level;
    /// both are read and written only under _logLock.
    /// </summary>
    private readonly StringBuilder _rawLog = new();
    private readonly object _logLock = new();

    public event Action<string, string>? LogAppended; // (formatted, raw) -> live tab append
    public event Action? LogReset;                     // clear live tab buffers for a new run
    public event EventHandler? CloseRequested;

    public ObservableCollection<FinalizeAction> Actions { get; } = new();
    public ObservableCollection<Contracts.Models.MCP.ExecutionLogEntry> LogEntries { get; } = new();

    /// <summary>The clones generated so far.</summary>
    public IReadOnlyList<GeneratedClone> Generated => _generated;
    /// <summary>
    /// Filled in spec order as each clone is written; the persist step, the cloned event and
    /// DiscardAsync all work from this list.
    /// </summary>
    private readonly List<GeneratedClone> _generated = new();

    public bool HasActions => Actions.Count > 0;
    public bool HasLogEntries => LogEntries.Count > 0;
    /// <summary>
    /// True once any entry was logged at level ERR; because it is computed, ResetForRun and
    /// AppendLog raise its change notification by hand.
    /// </summary>
    public bool HasLogErrors => LogEntries.Any(e => e.Level == "ERR");

    public bool IsGenerating
    {
        get => _isGenerating;
        private set => this.RaiseAndSetIfChanged(ref _isGenerating, value);
    }

    public bool HasGenerated
    {
        get => _hasGenerated;
        private set => this.RaiseAndSetIfChanged(ref _hasGenerated, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => this.RaiseAndSetIfChanged(ref _selectedTabIndex, value);
    }

    public ReactiveCommand<Unit, Unit> RetryCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> DiscardCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    public ReactiveCommand<Unit, Unit> CopyLogCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenLogInEditorCommand { get; }

    public CloneGenerateSubViewModel(
        CloneGenerationService generationService,
        IWorkspaceService workspaceService,
        IEventAggregatorService eventAggregator)
    {
        ArgumentNullException.ThrowIfNull(generationService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(eventAggregator);
        _generationService = generationService;
        _workspaceService = workspaceService;
        _eventAggregator = eventAggregator;

        // Retry and Close are enabled only while no run is active, and Cancel only while one is.
        // Discard is enabled only after a completed run that has not been discarded.
        RetryCommand = ReactiveCommand.CreateFromTask(StartAsync, this.WhenAnyValue(x => x.IsGenerating, g => !g));
        CancelCommand = ReactiveCommand.Create(() => _runCts?.Cancel(), this.WhenAnyValue(x => x.IsGenerating));
        DiscardCommand = ReactiveCommand.CreateFromTask(
            DiscardAsync,
            this.WhenAnyValue(x => x.IsGenerating, x => x.HasGenerated, (gen, has) => !gen && has));
        CloseCommand = ReactiveCommand.Create(
            () => CloseRequested?.Invoke(this, EventArgs.Empty),
            this.WhenAnyValue(x => x.IsGenerating, g => !g));
        CopyLogCommand = ReactiveCommand.CreateFromTask(CopyLogToClipboardAsync);
        OpenLogInEditorCommand = ReactiveCommand.CreateFromTask(OpenLogInEditorAsync);
    }

    public bool ShowRaw
    {
        get => _showRaw;
        set => this.RaiseAndSetIfChanged(ref _showRaw, value);
    }

    /// <summary>
    /// Stores context for the generate phase and rebuilds the action list.
    /// </summary>
    public void SetContext(IReadOnlyList<CloneSpec> specs, IDatabaseSession sourceSession)
    {
        _specs = specs;
        _sourceSession = sourceSession;
        // ResetForRun clears the statuses of the previous action rows before RebuildActions
        // replaces them with rows for the new specs.
        ResetForRun();
        RebuildActions();
    }

    public async Task StartAsync()
    {
        if (_specs.Count == 0 || _sourceSession == null)
        {
            StatusMessage = "Nothing to clone.";
            return;
        }
        // Disposing the previous source before replacing it keeps one live token per run, so a
        // Cancel after this point affects only the new run.
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;

        // Clears earlier results so a retry starts with pending rows, an empty log and an empty
        // in-memory generated list.
        ResetForRun();
        var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

        try
        {
            IsGenerating = true;
            AppendLog("INF", $"Generating {_specs.Count} clone{(_specs.Count == 1 ? "" : "s")}");

            foreach (var spec in _specs)
            {
                ct.ThrowIfCancellationRequested();
                var action = FindAction($"Generate {spec.NewCategory}/{spec.NewFileName}");
                // A spec whose row is not found, for example because its name text differs from
                // RebuildActions, is skipped without being generated. Two specs with the same
                // category and file name share the first matching row.
                if (action == null) continue;
                action.Status = FinalizeActionStatus.Running;
                try
                {
                    // The full spec list and AppendLog are passed along so the service can see the
                    // other clones and write its own log lines.
                    var clone = await _generationService.GenerateAsync(
                        spec, _specs, _sourceSession, componentsBasePath, AppendLog, ct);
                    _generated.Add(clone);
                    var relPath = Path.GetRelativePath(_workspaceService.RequireCurrent.ProjectDirectory.FullName, clone.OnDiskPath);
                    action.Detail = relPath;
                    action.Status = FinalizeActionStatus.Success;
                    AppendLog("INF", $"Generated {relPath}");
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                {
                    Log.LogError(ex, "Failed to generate clone for {Cat}/{Name}", spec.Source.Category, spec.NewName);
                    var msg = FormatException(ex);
                    action.Status = FinalizeActionStatus.Failed;
                    action.Detail = msg;
                    AppendLog("ERR", $"Generate failed for {spec.NewCategory}/{spec.NewFileName}: {msg}");
                    // The failed row is already marked, so only later rows change. With three
                    // specs failing on the second, the first stays Success, the second shows the
                    // error, and the third and persist rows get Failed with this reason.
                    MarkRemainingFailed("Aborted after generate failure");
                    return;
                }
            }

            // Catches a cancel requested during the last spec, so nothing is persisted after it.
            ct.ThrowIfCancellationRequested();

            var persistAction = FindAction("Persist clones");
            if (persistAction != null)
            {
                persistAction.Status = FinalizeActionStatus.Running;
                try
                {
                    // All generated components are saved in one call; the cloned event is
                    // published only if that call returns without throwing.
                    _generationService.PersistComponents(_generated.Select(g => g.Component).ToList());
                    persistAction.Status = FinalizeActionStatus.Success;
                    AppendLog("INF", $"Persisted {_generated.Count} component record{(_generated.Count == 1 ? "" : "s")}");

                    _eventAggregator.PublishOnCurrentThread(new ComponentsClonedEvent(
                        _generated.Select(g => g.Component).ToList().AsReadOnly()));
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Failed to persist cloned components");
                    var msg = FormatException(ex);
                    persistAction.Status = FinalizeActionStatus.Failed;
                    persistAction.Detail = msg;
                    AppendLog("ERR", $"Persist failed: {msg}");
                    MarkRemainingFailed("Aborted after persist failure");
                    return;
                }
            }

            // Reached only when every found step succeeded; an early return after a failure leaves
            // HasGenerated false.
            HasGenerated = true;
            StatusMessage = "Files generated. Click Next to deploy or close.";
            AppendLog("INF", StatusMessage);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("Clone generation cancelled by user");
            // Unfinished rows are marked Skipped rather than Failed, so a cancel reads differently
            // from an error.
            MarkRemaining(FinalizeActionStatus.Skipped, "Cancelled");
            StatusMessage = "Cancelled.";
            AppendLog("WRN", "Cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Clone generation failed unexpectedly");
            var msg = FormatException(ex);
            StatusMessage = $"Failed: {msg}";
            AppendLog("ERR", $"Unexpected failure: {msg}");
            MarkRemainingFailed(msg);
        }
        finally
        {
            // Runs on every exit path, including the early returns after failures, so Retry and
            // Close become enabled again.
            IsGenerating = false;
        }
    }

    private async Task DiscardAsync()
    {
        // Nothing has been generated, so no dialog is shown.
        if (_generated.Count == 0) return;
        var projectDir = _workspaceService.RequireCurrent.ProjectDirectory.FullName;
        var all = string.Join(Environment.NewLine, _generated.Select(g => "- " + Path.GetRelativePath(projectDir, g.OnDiskPath)));
        var confirmation = await MessageBoxHelper.GetConfirmationMessageBox(
                "Discard generated clones?",
                $"Delete the following file{(_generated.Count == 1 ? "" : "s")} and their workspace records?{Environment.NewLine}{Environment.NewLine}{all}")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        // Any answer other than Yes, compared without regard to case, leaves files and records
        // untouched.
        if (!string.Equals(confirmation, "Yes", StringComparison.OrdinalIgnoreCase)) return;

        // The component list is copied before the service runs, so the discarded event still
        // carries every record even though _generated is cleared afterwards.
        var removed = _generated.Select(g => g.Component).ToList();
        var deleted = _generationService.DiscardGenerated(_generated, AppendLog);
        _eventAggregator.PublishOnCurrentThread(new ComponentsDiscardedEvent(removed.AsReadOnly()));
        AppendLog("INF", $"Discarded {deleted} generated file{(deleted == 1 ? "" : "s")} and {removed.Count} workspace record{(removed.Count == 1 ? "" : "s")}");
        _generated.Clear();
        HasGenerated = false;
        StatusMessage = "Generated files discarded.";

        // Rows go back to Pending so they show as not run; their Detail text is left as it was.
        foreach (var a in Actions) a.Status = FinalizeActionStatus.Pending;
    }

    private void RebuildActions()
    {
        Actions.Clear();
        // Rows are numbered from 1 in spec order and the persist row takes the next number, so two
        // specs give rows 1, 2 and 3.
        int n = 1;
        foreach (var spec in _specs)
        {
            // This name text must match the one StartAsync builds for FindAction, or that spec is
            // skipped.
            Actions.Add(new FinalizeAction(n++,
                $"Generate {spec.NewCategory}/{spec.NewFileName}",
                "Render new component script and write to workspace"));
        }
        Actions.Add(new FinalizeAction(n, "Persist clones",
            $"Save {_specs.Count} new component record{(_specs.Count == 1 ? "" : "s")} to repository"));
        // Actions raises its own collection changes, but HasActions is computed, so its change is
        // raised here.
        this.RaisePropertyChanged(nameof(HasActions));
    }

    private void ResetForRun()
    {
        _generated.Clear();
        HasGenerated = false;
        StatusMessage = string.Empty;
        foreach (var a in Actions) { a.Status = FinalizeActionStatus.Pending; a.Detail = null; }
        LogEntries.Clear();
        lock (_logLock) { _formattedLog.Clear(); _rawLog.Clear(); }
        // Listeners clear their live buffers before any line of the new run arrives through
        // LogAppended.
        LogReset?.Invoke();
        this.RaisePropertyChanged(nameof(HasLogEntries));
        this.RaisePropertyChanged(nameof(HasLogErrors));
    }

    private void AppendLog(string level, string message)
    {
        // Timestamp is local time. The formatted line has the form [HH:mm:ss LEVEL] message, while
        // the raw sink gets the message alone.
        var entry = new Contracts.Models.MCP.ExecutionLogEntry { Timestamp = DateTime.Now, Level = level, Message = message };
        LogEntries.Add(entry);
        var formatted = $"[{entry.Timestamp:HH:mm:ss} {entry.Level}] {entry.Message}";
        lock (_logLock)
        {
            _formattedLog.AppendLine(formatted);
            _rawLog.AppendLine(message);
        }
        // Raised after both buffers are updated, so a handler that reads GetFormattedContent or
        // GetRawContent already sees the new line.
        LogAppended?.Invoke(formatted, message);
        this.RaisePropertyChanged(nameof(HasLogEntries));
        this.RaisePropertyChanged(nameof(HasLogErrors));
    }

    private FinalizeAction? FindAction(string name) => Actions.FirstOrDefault(a => a.Name == name);
    private void MarkRemainingFailed(string reason) => MarkRemaining(FinalizeActionStatus.Failed, reason);
    private void MarkRemaining(FinalizeActionStatus status, string reason)
    {
        foreach (var a in Actions)
        {
            if (a.Status is FinalizeActionStatus.Pending or FinalizeActionStatus.Running)
            {
                a.Status = status;
                // The ??= keeps a Detail already set, such as a path or error text, and fills only
                // empty ones with the reason.
                a.Detail ??= reason;
            }
        }
    }

    // ---- log capture helpers ----

    public string GetFormattedContent() { lock (_logLock) { return _formattedLog.ToString(); } }
    public string GetRawContent() { lock (_logLock) { return _rawLog.ToString(); } }

    private async Task CopyLogToClipboardAsync()
    {
        try
        {
            // The pattern matches only a classic desktop lifetime whose main window exposes a
            // clipboard; otherwise nothing is copied and no error is logged.
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime { MainWindow.Clipboard: { } clipboard })
            {
                // ShowRaw chooses which buffer is exported, the same choice OpenLogInEditorAsync
                // makes.
                await clipboard.SetTextAsync(ShowRaw ? GetRawContent() : GetFormattedContent());
            }
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to copy clone-generate log to clipboard");
        }
    }

    private async Task OpenLogInEditorAsync()
    {
        try
        {
            // The name carries the local time to the second, so two exports in the same second use
            // the same file and the later one overwrites it.
            var tempPath = Path.Combine(Path.GetTempPath(), $"CloneGenerateLog_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            await File.WriteAllTextAsync(tempPath, ShowRaw ? GetRawContent() : GetFormattedContent());
            // UseShellExecute hands the .log file to the operating system's default handler
            // instead of starting it as a program.
            Process.Start(new ProcessStartInfo { FileName = tempPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed write or launch is only logged; the user gets no message.
            Log.LogError(ex, "Failed to open clone-generate log");
        }
    }

    private static string FormatException(Exception ex)
    {
        var parts = new List<string>();
        var current = ex;
        // Walks the inner-exception chain for at most six levels. For an exception with one inner
        // exception, the result is the outer message, a line break, then two spaces, an arrow and
        // the inner message.
        for (var depth = 0; current != null && depth < 6; current = current.InnerException, depth++)
        {
            // An empty or whitespace message is replaced by the exception type name, so every
            // level yields a line.
            var msg = string.IsNullOrWhiteSpace(current.Message) ? current.GetType().Name : current.Message;
            parts.Add(depth == 0 ? msg : $"  -> {msg}");
        }
        return string.Join(Environment.NewLine, parts);
    }
}
