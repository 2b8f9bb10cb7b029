/*
 * Shows a paged browser over a deployment audit table on the current database session, with the
 * reversal scripts and summary rows of the selected entry. Initialize opens the session's
 * connection, detects schema capabilities, builds the history grid and loads the first page.
 * Selecting a history row calls LoadDetailsAsync, which fills the reversal and summary lists. Each
 * grid reads a read-only collection bound to a DynamicData SourceList, so handlers only edit the
 * source lists. Search, refresh and paging all go through LoadPageAsync, and reversal scripts can
 * be viewed, exported to a temp file, or run in rollback or commit mode.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;

using Avalonia.Controls;
using Avalonia.Controls.Selection;

using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Workspace;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;

using DynamicData;
using DynamicData.Binding;

using Microsoft.Extensions.Logging;

using ReactiveUI;

using Avalonia.Threading;


namespace EldeTia.Client.ViewModels;

/// <summary>
/// Tab view model that keeps one DbConnection taken from the session; CloseConnection disposes it
/// on disconnect or dispose.
/// </summary>
public class DeploymentHistoryViewModel : TabControlViewModelBase
{
    private readonly ILogger _logger = Common.Logging.LogManager.GetCurrentClassLogger();
    private readonly IDeploymentHistoryQueryService _queryService;
    private readonly IDatabaseService _databaseService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IEventAggregatorService _eventAggregatorService;

    /// <summary>
    /// The source lists are the only writable side; the grids see them through the read-only
    /// collections bound in the constructor.
    /// </summary>
    private readonly SourceList<DeploymentHistoryRecord> _historySource = new();
    private readonly SourceList<DeploymentReversalRecord> _reversalSource = new();
    private readonly SourceList<DeploymentSummaryRecord> _summarySource = new();

    private readonly ReadOnlyObservableCollection<DeploymentHistoryRecord> _historyItems;
    private readonly ReadOnlyObservableCollection<DeploymentReversalRecord> _reversalItems;
    private readonly ReadOnlyObservableCollection<DeploymentSummaryRecord> _summaryItems;

    private FlatTreeDataGridSource<DeploymentHistoryRecord>? _historyGridSource;
    private FlatTreeDataGridSource<DeploymentReversalRecord>? _reversalGridSource;
    private FlatTreeDataGridSource<DeploymentSummaryRecord>? _summaryGridSource;

    /// <summary>
    /// Default until Initialize replaces it once; every page query receives it, and it decides
    /// whether the history grid gets start/end time columns.
    /// </summary>
    private DeploymentHistorySchemaCapabilities _capabilities = new();
    private DbConnection? _connection;
    private bool _disposed;
    /// <summary>
    /// Raised by each LoadDetailsAsync call and by ClearDetails. A load that finds a different
    /// value after an await drops its results, so only the latest selection writes to the detail
    /// lists. Example: row A starts load 1, row B starts load 2 before A's query returns, and A's
    /// reversals are discarded.
    /// </summary>
    private int _detailsLoadVersion;
    /// <summary>
    /// Lets only one detail load use the connection at a time; loads that waited then check the
    /// version and usually exit early.
    /// </summary>
    private readonly SemaphoreSlim _detailsLock = new(1, 1);
    private bool _isConnected;
    private string _databaseName = string.Empty;
    /// <summary>
    /// Zero-based; CurrentPage gives the one-based number shown in PagingInfo.
    /// </summary>
    private int _pageIndex;
    private int _totalCount;
    private int _totalPages;
    private string _pagingInfo = string.Empty;
    private int CurrentPage => PageIndex + 1;

    // Table names from workspace configuration
    private readonly string _auditTableName;
    private readonly string _reversalTableName;
    private readonly string _summaryTableName;

    // Search
    private string _workItemFilter = string.Empty;

    // Detail section
    private string _logOutput = string.Empty;

    // Rollback mode
    private bool _isRollbackMode = true;

    /// <summary>
    /// Rows per page; 25 matching records give TotalPages = ceil(25 / 10) = 3.
    /// </summary>
    private const int DEFAULT_PAGE_SIZE = 10;

    public FlatTreeDataGridSource<DeploymentHistoryRecord>? HistoryGridSource
    {
        get => _historyGridSource;
        private set => this.RaiseAndSetIfChanged(ref _historyGridSource, value);
    }

    public FlatTreeDataGridSource<DeploymentReversalRecord>? ReversalGridSource
    {
        get => _reversalGridSource;
        private set => this.RaiseAndSetIfChanged(ref _reversalGridSource, value);
    }

    public FlatTreeDataGridSource<DeploymentSummaryRecord>? SummaryGridSource
    {
        get => _summaryGridSource;
        private set => this.RaiseAndSetIfChanged(ref _summaryGridSource, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }

    public string DatabaseName
    {
        get => _databaseName;
        private set => this.RaiseAndSetIfChanged(ref _databaseName, value);
    }

    public int PageIndex
    {
        get => _pageIndex;
        private set => this.RaiseAndSetIfChanged(ref _pageIndex, value);
    }

    public int TotalCount
    {
        get => _totalCount;
        private set => this.RaiseAndSetIfChanged(ref _totalCount, value);
    }

    public int TotalPages
    {
        get => _totalPages;
        private set => this.RaiseAndSetIfChanged(ref _totalPages, value);
    }

    public string PagingInfo
    {
        get => _pagingInfo;
        private set => this.RaiseAndSetIfChanged(ref _pagingInfo, value);
    }

    public string WorkItemFilter
    {
        get => _workItemFilter;
        set => this.RaiseAndSetIfChanged(ref _workItemFilter, value);
    }

    public string LogOutput
    {
        get => _logOutput;
        private set => this.RaiseAndSetIfChanged(ref _logOutput, value);
    }

    public bool IsRollbackMode
    {
        get => _isRollbackMode;
        set => this.RaiseAndSetIfChanged(ref _isRollbackMode, value);
    }

    // Commands
    public ReactiveCommand<Unit, Unit> SearchCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> NextPageCommand { get; }
    public ReactiveCommand<Unit, Unit> PreviousPageCommand { get; }
    public ReactiveCommand<Unit, Unit> FirstPageCommand { get; }
    public ReactiveCommand<Unit, Unit> LastPageCommand { get; }
    public ReactiveCommand<Unit, Unit> ExportReversalScriptsCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyReversalScriptsCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewReversalScriptCommand { get; }
    public ReactiveCommand<Unit, Unit> DisconnectCommand { get; }

    public DeploymentHistoryViewModel(
        IDeploymentHistoryQueryService queryService,
        IDatabaseService databaseService,
        IWorkspaceService workspaceService,
        IViewModelFactory viewModelFactory,
        IEventAggregatorService eventAggregatorService)
    {
        _queryService = queryService;
        _databaseService = databaseService;
        _workspaceService = workspaceService;
        _viewModelFactory = viewModelFactory;
        _eventAggregatorService = eventAggregatorService;

        // Read artifact table names from workspace configuration
        var config = _workspaceService.Current?.WorkspaceConfiguration;
        // Defaults apply when there is no workspace or a setting is null. The fields are readonly,
        // so later workspace changes do not affect this tab.
        _auditTableName = config?.AuditTableName ?? "AUDIT_HISTORY";
        _reversalTableName = config?.ReversalTableName ?? "AUDIT_REVERSAL";
        _summaryTableName = config?.SummaryTableName ?? "AUDIT_SUMMARY";

        Title = "Deployment History";
        TabIconKey = "DatabaseClock";
        ToolTipText = "Deployment History";

        // Set up reactive bindings for collections
        _historySource.Connect().Bind(out _historyItems).Subscribe();
        _reversalSource.Connect().Bind(out _reversalItems).Subscribe();
        _summarySource.Connect().Bind(out _summaryItems).Subscribe();

        // Build grid sources
        ReversalGridSource = DeploymentHistoryGridBuilder.BuildReversalSource(_reversalItems);
        SummaryGridSource = DeploymentHistoryGridBuilder.BuildSummarySource(_summaryItems);

        ReversalGridSource.RowSelection.SelectionChanged += (_, _) => { };

        // Search, refresh and disconnect are enabled only while connected.
        var connectedObservable = this.WhenAnyValue(x => x.IsConnected);

        SearchCommand = ReactiveCommand.CreateFromTask(SearchAsync, connectedObservable);
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync, connectedObservable);

        // Paging commands: connected + bounds check
        var canNextPage = this.WhenAnyValue(
            x => x.IsConnected,
            x => x.PageIndex,
            x => x.TotalPages,
            (connected, page, total) => connected && page < total - 1);

        // First page uses the same condition as previous, and last page the same as next.
        var canPreviousPage = this.WhenAnyValue(
            x => x.IsConnected,
            x => x.PageIndex,
            (connected, page) => connected && page > 0);

        NextPageCommand = ReactiveCommand.CreateFromTask(NextPageAsync, canNextPage);
        PreviousPageCommand = ReactiveCommand.CreateFromTask(PreviousPageAsync, canPreviousPage);
        FirstPageCommand = ReactiveCommand.CreateFromTask(FirstPageAsync, canPreviousPage);
        LastPageCommand = ReactiveCommand.CreateFromTask(LastPageAsync, canNextPage);

        // Reversal commands — let CanExecute handle enabled/disabled state
        var hasReversals = Observable.CombineLatest(
            this.WhenAnyValue(x => x.IsConnected),
            _reversalSource.CountChanged.StartWith(0),
            (connected, count) => connected && count > 0);

        ExportReversalScriptsCommand = ReactiveCommand.CreateFromTask(ExportReversalScriptsAsync, hasReversals);
        ApplyReversalScriptsCommand = ReactiveCommand.CreateFromTask(ApplyReversalScriptsAsync, hasReversals);

        // Enabled only when the selected reversal row has a non-null script; an empty string still
        // enables it.
        var hasSelectedReversal = ReversalGridSource.RowSelection
            .WhenAnyValue(x => x.SelectedItem)
            .Select(item => item?.Script is not null);

        ViewReversalScriptCommand = ReactiveCommand.Create(ViewReversalScript, hasSelectedReversal);

        DisconnectCommand = ReactiveCommand.Create(Disconnect, connectedObservable);

        // Suppress unhandled command exceptions
        SearchCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "Search failed"));
        RefreshCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "Refresh failed"));
        NextPageCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "NextPage failed"));
        PreviousPageCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "PreviousPage failed"));
        FirstPageCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "FirstPage failed"));
        LastPageCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "LastPage failed"));
        ExportReversalScriptsCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "Export reversal failed"));
        ApplyReversalScriptsCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "Apply reversal failed"));
        ViewReversalScriptCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "View reversal script failed"));
        DisconnectCommand.ThrownExceptions.Subscribe(ex => _logger.LogError(ex, "Disconnect failed"));
    }

    /// <summary>
    /// The order matters: the connection is open before capability detection, and the grid and
    /// selection handler exist before the first page loads. With no session or on any failure,
    /// IsConnected stays or becomes false, so connection-bound commands stay disabled; IsBusy
    /// resets in finally, including on the early return.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();

        try
        {
            IsBusy = true;

            var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
            if (session == null)
            {
                _logger.LogWarning("No active database session — cannot open deployment history");
                return;
            }

            // Opened only if not already open.
            _connection = session.GetConnection();

            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }

            // Must be set before LoadPageAsync, which returns at once while disconnected.
            IsConnected = true;
            DatabaseName = session.ConnectionName;
            ToolTipText = $"Deployment History — {DatabaseName}";

            // Detect schema capabilities once
            _capabilities = await _queryService.DetectSchemaCapabilitiesAsync(_connection, _auditTableName);

            // Build history grid with schema capabilities
            HistoryGridSource = DeploymentHistoryGridBuilder.BuildHistorySource(_historyItems, _capabilities.HasStartEndTimeColumns);

            // Subscribe to history row selection changes to load details
            HistoryGridSource.RowSelection.SelectionChanged += OnHistorySelectionChanged;

            await LoadPageAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize deployment history");
            IsConnected = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Event handlers must be async void. A null selection, such as after the list is cleared,
    /// resets the detail section.
    /// </summary>
    private async void OnHistorySelectionChanged(object? sender, TreeSelectionModelSelectionChangedEventArgs<DeploymentHistoryRecord> args)
    {
        var selected = HistoryGridSource?.RowSelection?.SelectedItem;
        if (selected is not null)
        {
            await LoadDetailsAsync(selected);
        }
        else
        {
            ClearDetails();
        }
    }

    #region Paging

    /// <summary>
    /// Counts first, then clamps the page, then queries, so the page index always fits the current
    /// count. Example: on PageIndex 4, if the matching records drop to 23, TotalPages becomes 3 and
    /// PageIndex is clamped to 2 before the page query.
    /// </summary>
    private async Task LoadPageAsync()
    {
        if (!IsConnected || _connection == null || _disposed)
            return;

        try
        {
            IsBusy = true;

            // Query total count with work item filter
            var wiFilter = string.IsNullOrWhiteSpace(WorkItemFilter) ? null : WorkItemFilter.Trim();
            TotalCount = await _queryService.GetHistoryCountAsync(_connection, _auditTableName, wiFilter);
            // At least 1 even with zero records, so the clamp below never sets PageIndex below 0.
            TotalPages = Math.Max(1, (int)Math.Ceiling((double)TotalCount / DEFAULT_PAGE_SIZE));

            // Clamp page index if data shrunk
            if (PageIndex >= TotalPages)
            {
                PageIndex = Math.Max(0, TotalPages - 1);
            }

            UpdatePagingInfo();

            // Load page
            var records = await _queryService.GetHistoryPageAsync(
                _connection, _auditTableName, _capabilities,
                PageIndex, DEFAULT_PAGE_SIZE, wiFilter);

            // Edit applies the clear and add as one change batch to the bound collection.
            _historySource.Edit(list =>
            {
                list.Clear();
                list.AddRange(records);
            });

            // Auto-select first row and load details
            if (_historyItems.Count > 0)
            {
                HistoryGridSource?.RowSelection?.Select(new IndexPath(0));
            }
            else
            {
                ClearDetails();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load deployment history page");
            // Marks the tab disconnected only when the connection is null, broken or closed; a
            // failing query on a healthy connection leaves it connected.
            CheckConnectionHealth(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadDetailsAsync(DeploymentHistoryRecord record)
    {
        if (!IsConnected || _connection == null || _disposed)
            return;

        // The version is taken before waiting on the lock, so a later selection makes this load
        // stale even while it waits.
        var version = ++_detailsLoadVersion;
        await _detailsLock.WaitAsync();
        try
        {
            // Checked again after the lock and after each query, because selection, disconnect or
            // dispose may happen during any await.
            if (version != _detailsLoadVersion || _connection == null || _disposed)
                return;

            // Display log output (already loaded in record)
            LogOutput = record.LogOutput ?? string.Empty;

            // Load reversals
            var reversals = await _queryService.GetReversalsByHistoryIdAsync(
                _connection, _reversalTableName, record.Id);

            if (version != _detailsLoadVersion || _connection == null || _disposed)
                return;

            _reversalSource.Edit(list =>
            {
                list.Clear();
                list.AddRange(reversals);
            });

            // Load summary
            var summary = await _queryService.GetSummaryByHistoryIdAsync(
                _connection, _summaryTableName, record.Id);

            if (version != _detailsLoadVersion || _disposed)
                return;

            _summarySource.Edit(list =>
            {
                list.Clear();
                list.AddRange(summary);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load details for history record {Id}", record.Id);
            CheckConnectionHealth(ex);
            // Only the current load clears the lists on failure, so a stale load that fails cannot
            // wipe newer results.
            if (version == _detailsLoadVersion && !_disposed)
            {
                _reversalSource.Clear();
                _summarySource.Clear();
            }
        }
        finally
        {
            _detailsLock.Release();
        }
    }

    /// <summary>
    /// Raising the version makes any in-flight detail load discard its results instead of refilling
    /// the lists.
    /// </summary>
    private void ClearDetails()
    {
        _detailsLoadVersion++;
        LogOutput = string.Empty;
        _reversalSource.Clear();
        _summarySource.Clear();
    }

    private void UpdatePagingInfo()
    {
        PagingInfo = TotalPages > 0
            ? $"Page {CurrentPage} of {TotalPages} ({TotalCount} records)"
            : "No records";
    }

    #endregion

    #region Command Handlers

    /// <summary>
    /// A new filter changes the result set, so the search starts again at the first page.
    /// </summary>
    private async Task SearchAsync()
    {
        PageIndex = 0;
        await LoadPageAsync();
    }

    /// <summary>
    /// Keeps the current page; LoadPageAsync clamps it if the record count shrank.
    /// </summary>
    private async Task RefreshAsync()
    {
        await LoadPageAsync();
    }

    /// <summary>
    /// The CanExecute for this command keeps PageIndex below TotalPages - 1 before the increment,
    /// so the new index is in range.
    /// </summary>
    private async Task NextPageAsync()
    {
        PageIndex++;
        await LoadPageAsync();
    }

    private async Task PreviousPageAsync()
    {
        PageIndex--;
        await LoadPageAsync();
    }

    private async Task FirstPageAsync()
    {
        PageIndex = 0;
        await LoadPageAsync();
    }

    private async Task LastPageAsync()
    {
        // Uses the last known TotalPages; if the count changed since, LoadPageAsync clamps it
        // again.
        PageIndex = TotalPages - 1;
        await LoadPageAsync();
    }
    #endregion

    #region Reversal Script Command Handlers

    /// <summary>
    /// Writes the selected script to a temp file and opens it in a read-only SQL tab. Spaces and
    /// invalid file-name characters become underscores, so category "Stored Procedure" and name
    /// "dbo.Foo" give "Stored_Procedure_dbo.Foo.sql"; a later script with the same name overwrites
    /// that file.
    /// </summary>
    private void ViewReversalScript()
    {
        var selected = ReversalGridSource?.RowSelection?.SelectedItem;
        if (selected?.Script is null) return;

        try
        {
            // Write script to temp file
            var tempScriptsDir = Path.Combine(Path.GetTempPath(), "EldeTia", "ReversalScripts");
            Directory.CreateDirectory(tempScriptsDir);

            var safeName = (selected.Category + "_" + selected.Name).Replace(' ', '_');
            foreach (var ch in Path.GetInvalidFileNameChars())
                safeName = safeName.Replace(ch, '_');

            var tempFile = Path.Combine(tempScriptsDir, safeName + ".sql");
            File.WriteAllText(tempFile, selected.Script, Encoding.UTF8);

            var vm = _viewModelFactory.CreateViewModel<ReadOnlySqlViewerViewModel>(tempFile, "Reversal: " + selected.Name, "DatabaseScript");

            // The open-tab event is published on the UI thread.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(vm));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open reversal script for {Name}", selected.Name);
        }
    }

    /// <summary>
    /// Joins all loaded reversal scripts by ascending Sequence into one file, each under a header
    /// comment and followed by a GO batch separator. A null script is written as a placeholder
    /// comment. The file name carries a timestamp to the second, so exports in different seconds do
    /// not overwrite each other.
    /// </summary>
    private async Task ExportReversalScriptsAsync()
    {
        if (_reversalItems.Count == 0)
            return;

        try
        {
            // Write scripts to a temp file for read-only viewing
            var tempScriptsDir = Path.Combine(Path.GetTempPath(), "EldeTia", "ReversalExport");
            Directory.CreateDirectory(tempScriptsDir);

            var sb = new StringBuilder();
            sb.AppendLine($"-- Reversal Scripts exported from {DatabaseName}");
            sb.AppendLine($"-- Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            foreach (var r in _reversalItems.OrderBy(r => r.Sequence))
            {
                sb.AppendLine($"-- [{r.Sequence}] {r.Category}: {r.Name}");
                sb.AppendLine(r.Script ?? "-- (no script content)");
                sb.AppendLine("GO");
                sb.AppendLine();
            }

            var exportFile = Path.Combine(tempScriptsDir, $"reversal_export_{DateTime.Now:yyyyMMdd_HHmmss}.sql");
            await File.WriteAllTextAsync(exportFile, sb.ToString(), Encoding.UTF8);

            var vm = _viewModelFactory.CreateViewModel<ReadOnlySqlViewerViewModel>(exportFile, "Reversal Export", "DatabaseScript");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(vm));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export reversal scripts");
        }
    }

    /// <summary>
    /// Runs the loaded reversal scripts through a new deployment log tab on the current session,
    /// not on this tab's own connection. Scripts run in ascending Sequence, and null or
    /// whitespace-only scripts are skipped. IsRollbackMode defaults to true, which gives
    /// CommitMode.Rollback; switching it off gives CommitMode.Commit.
    /// </summary>
    private async Task ApplyReversalScriptsAsync()
    {
        if (!IsConnected || _connection == null || _disposed || _reversalItems.Count == 0)
            return;

        var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
        if (session is null)
        {
            _logger.LogWarning("No active database session for applying reversal scripts");
            return;
        }

        var commitMode = IsRollbackMode ? CommitMode.Rollback : CommitMode.Commit;

        // Build script items from reversal records
        var scripts = _reversalItems
            .OrderBy(r => r.Sequence)
            .Where(r => !string.IsNullOrWhiteSpace(r.Script))
            .Select(r => new ReversalScriptItem(r.Name, r.Script!))
            .Cast<Common.Models.Interfaces.IScriptItem>()
            .ToList();

        if (scripts.Count == 0)
        {
            _logger.LogWarning("No reversal scripts with content to apply");
            return;
        }

        var modeLabel = IsRollbackMode ? "ROLLBACK" : "COMMIT";
        var deploymentLogVm = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();
        // The tab opens before the run starts so its log is visible while the scripts execute.
        _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(deploymentLogVm));

        // Fire-and-forget: DeploymentLogViewModel manages its own lifecycle and logging
        _ = deploymentLogVm.RunDeploymentAsync(
            $"Reversal ({modeLabel})",
            scripts,
            commitMode,
            ReversalMode.None,
            session,
            null);  // No work item for reversal
    }

    #endregion

    #region Disconnect and Connection Management

    /// <summary>
    /// Closing the connection sets IsConnected to false, which disables every connection-bound
    /// command. The lists are then cleared, but the history grid itself stays.
    /// </summary>
    private void Disconnect()
    {
        if (!IsConnected) return;

        try
        {
            _logger.LogInformation("Disconnecting deployment history connection to {Database}", DatabaseName);
            CloseConnection();
            ClearDetails();
            _historySource.Clear();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during disconnect");
        }
    }

    /// <summary>
    /// The finally block resets the field and IsConnected even when Close or Dispose throws, so
    /// later calls see a disconnected tab.
    /// </summary>
    private void CloseConnection()
    {
        if (_connection != null)
        {
            try
            {
                if (_connection.State != ConnectionState.Closed)
                {
                    _connection.Close();
                }
                _connection.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error closing deployment history connection");
            }
            finally
            {
                _connection = null;
                IsConnected = false;
            }
        }
    }

    /// <summary>
    /// A null connection or a Broken or Closed state counts as lost; the tab then stays
    /// disconnected until it is initialized again.
    /// </summary>
    private void CheckConnectionHealth(Exception ex)
    {
        if (_connection == null || _connection.State == ConnectionState.Broken || _connection.State == ConnectionState.Closed)
        {
            _logger.LogWarning(ex, "Connection lost to {Database}", DatabaseName);
            IsConnected = false;
        }
    }

    #endregion

    #region Dispose

    /// <summary>
    /// _disposed is set first, so loads still waiting on queries see it after their awaits and stop
    /// before writing to the disposed lists. The selection handler is removed before the connection
    /// closes and the source lists are disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        _disposed = true;

        if (disposing)
        {
            if (HistoryGridSource?.RowSelection != null)
            {
                HistoryGridSource.RowSelection.SelectionChanged -= OnHistorySelectionChanged;
            }

            CloseConnection();

            _historySource.Dispose();
            _reversalSource.Dispose();
            _summarySource.Dispose();
        }

        base.Dispose(disposing);
    }

    #endregion

    /// <summary>
    /// Adapter that bridges a DeploymentReversalRecord script to IScriptItem
    /// for use with DeploymentLogViewModel.
    /// </summary>
    private sealed class ReversalScriptItem : Common.Models.Interfaces.IScriptItem
    {
        /// <summary>
        /// Holds the reversal script text that is passed to the deployment run.
        /// </summary>
        public string Script { get; set; }
        public string Context { get; set; } = string.Empty;
        public string TargetDatabaseExpression { get; set; } = string.Empty;
        public List<string> Errors { get; } = [];
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// The reversal record's name is stored as Context; the other string properties stay empty.
        /// </summary>
        public ReversalScriptItem(string name, string script)
        {
            Context = name;
            Script = script;
        }

        /// <summary>
        /// Collects each reported error message in Errors.
        /// </summary>
        public void OnError(string message)
        {
            Errors.Add(message);
        }
    }
}
