using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Avalonia.Threading;
using EldeTia.Azure;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Avalonia.Controls;
using EldeTia.Client.Events;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Version control history viewer for TFS projects.
/// Displays changeset history with iterative server-side loading via "Load More".
/// </summary>
public class VersionControlTfsHistoryViewModel : TabControlViewModelBase,
    IHandle<VersionControlEvent>
{
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private static readonly ILogger Log = Common.Logging.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Number of changesets to fetch per server request.
    /// </summary>
    private const int PageSize = 200;

    #region Data Sources

    /// <summary>
    /// Public read-only collection of changeset entries for UI binding
    /// </summary>
    public ReadOnlyObservableCollection<VersionControlCommitEntry> ChangesetEntries => _changesetEntries;

    private readonly SourceCache<VersionControlCommitEntry, string> _changesetSourceCache = new(x => x.CommitId);
    private readonly ReadOnlyObservableCollection<VersionControlCommitEntry> _changesetEntries;
    public ObservableCollection<RevisionDetail> ChangesetFiles { get; } = new();

    /// <summary>
    /// Cache for changeset files to avoid repeated server calls.
    /// </summary>
    private readonly Dictionary<string, List<RevisionDetail>> _changesetFilesCache = new();

    private CancellationTokenSource? _historyCts;

    /// <summary>
    /// Total changesets loaded so far via server-side pagination.
    /// </summary>
    private int _totalLoaded = 0;

    /// <summary>
    /// True if the last fetch returned a full page (i.e., more may be available on the server).
    /// </summary>
    private bool _hasMoreOnServer = false;

    /// <summary>
    /// Tracks which changeset's files are currently loaded in ChangesetFiles.
    /// Used by the ShowFilesCommand CanExecute to avoid re-loading the same data.
    /// </summary>
    private string? _filesLoadedForChangeset;

    /// <summary>
    /// The commit ID whose files are currently displayed, or null if none loaded.
    /// </summary>
    public string? FilesLoadedForChangeset
    {
        get => _filesLoadedForChangeset;
        private set => this.RaiseAndSetIfChanged(ref _filesLoadedForChangeset, value);
    }

    #endregion

    #region Filter Properties

    private string _filterText = string.Empty;

    /// <summary>
    /// Local text filter applied over the loaded changeset data (comment / ID / author).
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set => this.RaiseAndSetIfChanged(ref _filterText, value);
    }

    private DateTimeOffset? _startDate;

    /// <summary>
    /// Start date filter. When set, only changesets created on or after this date are loaded.
    /// Drives the server-side date range query.
    /// </summary>
    public DateTimeOffset? StartDate
    {
        get => _startDate;
        set => this.RaiseAndSetIfChanged(ref _startDate, value);
    }

    private DateTimeOffset? _endDate;

    /// <summary>
    /// End date filter. When set, only changesets created on or before this date are loaded.
    /// Drives the server-side date range query.
    /// </summary>
    public DateTimeOffset? EndDate
    {
        get => _endDate;
        set => this.RaiseAndSetIfChanged(ref _endDate, value);
    }

    private string _authorFilter = string.Empty;

    /// <summary>
    /// Author filter — forwarded to the TFS server as a UserName search criterion.
    /// </summary>
    public string AuthorFilter
    {
        get => _authorFilter;
        set => this.RaiseAndSetIfChanged(ref _authorFilter, value);
    }

    private string _activeDatePreset = string.Empty;

    /// <summary>
    /// Currently active date preset label (e.g., "7d", "30d", "Today").
    /// </summary>
    public string ActiveDatePreset
    {
        get => _activeDatePreset;
        set => this.RaiseAndSetIfChanged(ref _activeDatePreset, value);
    }

    private VersionControlCommitEntry? _selectedChangeset;

    /// <summary>
    /// Selected changeset entry from the left panel.
    /// </summary>
    public VersionControlCommitEntry? SelectedChangeset
    {
        get => _selectedChangeset;
        set => this.RaiseAndSetIfChanged(ref _selectedChangeset, value);
    }

    private RevisionDetail? _selectedChangesetFile;

    /// <summary>
    /// Selected file within the currently displayed changeset.
    /// Drives the ViewDiffCommand CanExecute.
    /// </summary>
    public RevisionDetail? SelectedChangesetFile
    {
        get => _selectedChangesetFile;
        set => this.RaiseAndSetIfChanged(ref _selectedChangesetFile, value);
    }

    private string _statusText = string.Empty;

    /// <summary>
    /// Status text showing loaded counts and filter indicators.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    private bool _canLoadMore;

    /// <summary>
    /// True when the server reported more results are available beyond what is currently loaded
    /// (i.e., the last fetched page was full).
    /// Used to show/hide the "Load More" button.
    /// </summary>
    public bool CanLoadMore
    {
        get => _canLoadMore;
        set => this.RaiseAndSetIfChanged(ref _canLoadMore, value);
    }

    #endregion

    #region Commands

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewDiffCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenInBrowserCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowFilesCommand { get; }
    public ReactiveCommand<Unit, Unit> LoadMoreCommand { get; }
    public ReactiveCommand<string, Unit> DatePresetCommand { get; }

    #endregion

    #region Constructor

    public VersionControlTfsHistoryViewModel(IVersionControlSessionService versionControlSessionService,
                                               IEventAggregatorService eventAggregatorService)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);

        _versionControlSessionService = versionControlSessionService;
        _eventAggregatorService = eventAggregatorService;
        Title = "TFS History";

        // changesetEntries: local filter (comment / id / author text box)
        var localFilterPredicate = this
            .WhenAnyValue(x => x.FilterText)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .Select(_ => CreateFilterPredicate());

        // The cache is keyed by CommitId; results are filtered locally, then sorted newest first,
        // with entries lacking a time placed last.
        _changesetSourceCache.Connect()
            .Filter(localFilterPredicate)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(out _changesetEntries, SortExpressionComparer<VersionControlCommitEntry>.Descending(x => x.CommitTime))
            .Subscribe();

        // Commands — RefreshCommand re-loads from the server
        RefreshCommand = ReactiveCommand.CreateFromTask(LoadHistoryAsync);

        // Load data when server-side date or author filters change; the initial values are loaded
        // by Initialize.
        this.WhenAnyValue(
                x => x.StartDate,
                x => x.EndDate,
                x => x.AuthorFilter)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(500))
            .ObserveOn(RxApp.TaskpoolScheduler)
            .Select(_ => Unit.Default)
            .InvokeCommand(this, x => x.RefreshCommand);

        // When the selected changeset changes, reload its file list or clear it.
        // Done here (not inside ShowFilesCommand) so that clearing happens for every
        // selection change, including cache hits that never invoke the command.
        this.WhenAnyValue(x => x.SelectedChangeset)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(entry =>
            {
                ChangesetFiles.Clear();
                FilesLoadedForChangeset = null;
                // A cache hit fills the list straight away, so the command stays disabled for
                // changesets already viewed.
                if (entry != null && _changesetFilesCache.TryGetValue(entry.CommitId, out var cached))
                {
                    foreach (var file in cached)
                        ChangesetFiles.Add(file);
                    FilesLoadedForChangeset = entry.CommitId;
                }
            });

        // Load More — available whenever the last page was full
        var canLoadMore = this
            .WhenAnyValue(x => x.CanLoadMore, x => x.IsBusy, (more, busy) => more && !busy);
        LoadMoreCommand = ReactiveCommand.CreateFromTask(LoadMoreAsync, canLoadMore);

        // Show Files is disabled once the selected changeset's files are shown, so the same list
        // is not fetched twice.
        var canViewFiles = this
            .WhenAnyValue(x => x.SelectedChangeset, x => x.FilesLoadedForChangeset,
                          (sel, loaded) => sel != null && loaded != sel.CommitId);

        ShowFilesCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (SelectedChangeset is not null)
                await LoadChangesetFilesAsync(SelectedChangeset);
        }, canViewFiles);

        var canViewDiff = this
            .WhenAnyValue(x => x.SelectedChangesetFile)
            .Select(x => x != null);

        ViewDiffCommand = ReactiveCommand.CreateFromTask(ViewFileDiffAsync, canViewDiff);

        var canOpenInBrowser = this
            .WhenAnyValue(x => x.SelectedChangeset)
            .Select(x => x != null);

        OpenInBrowserCommand = ReactiveCommand.CreateFromTask(OpenInBrowserAsync, canOpenInBrowser);

        ClearFilterCommand = ReactiveCommand.Create(() =>
        {
            FilterText = string.Empty;
            AuthorFilter = string.Empty;
            StartDate = null;
            EndDate = null;
            ActiveDatePreset = string.Empty;
        });

        DatePresetCommand = ReactiveCommand.Create<string>(ApplyDatePreset);

        _eventAggregatorService.Subscribe(this);
    }

    private Func<VersionControlCommitEntry, bool> CreateFilterPredicate()
    {
        // The text is lowered once when the predicate is built; each entry is then compared
        // case-insensitively against its message, ID and author.
        var filterText = FilterText?.ToLowerInvariant();

        return (VersionControlCommitEntry entry) =>
        {
            // Empty or whitespace-only text matches every entry.
            if (string.IsNullOrWhiteSpace(filterText))
                return true;

            return (entry.ShortMessage?.ToLowerInvariant().Contains(filterText) ?? false)
                || (entry.CommitId?.ToLowerInvariant().Contains(filterText) ?? false)
                || (entry.Author?.ToLowerInvariant().Contains(filterText) ?? false);
        };
    }

    public override async Task Initialize()
    {
        // Initialization runs the first load only once per tab.
        if (IsInitialized) return;
        await base.Initialize();
        await LoadHistoryAsync();
    }

    #endregion

    #region Data Loading

    /// <summary>
    /// Initial load: fetches the first page from the TFS server, applying any active
    /// date and author filters. Subsequent pages are fetched by <see cref="LoadMoreAsync"/>.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        // Cancelling the previous token stops an earlier reload still enumerating, so an older,
        // slower request cannot overwrite the list after a newer filter has been applied.
        _historyCts?.Cancel();
        _historyCts?.Dispose();
        _historyCts = new CancellationTokenSource();
        var ct = _historyCts.Token;

        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfsSession)
                return;

            BusyMessage = "Loading changeset history...";
            IsBusy = true;
            // Cached file lists are dropped on every reload because a refreshed history may carry
            // different changesets under the same IDs' view.
            _changesetFilesCache.Clear();
            _totalLoaded = 0;

            var tfsPath = tfsSession.GetRemoteItemForLocalItem(tfsSession.LocalWorkspacePath);
            var items = new List<VersionControlCommitEntry>();

            var fromDate = StartDate?.DateTime;
            // The end date is made exclusive at midnight of the following day so the whole
            // selected day is included; an EndDate of 5 March at 14:00 becomes 6 March 00:00.
            var toDate = EndDate?.DateTime.Date.AddDays(1);
            var author = string.IsNullOrWhiteSpace(AuthorFilter) ? null : AuthorFilter.Trim();

            await foreach (var c in tfsSession.GetHistory(tfsPath, fromDate, toDate, author, 0, PageSize, ct))
            {
                ct.ThrowIfCancellationRequested();
                items.Add(new VersionControlCommitEntry(c.CommitId, VersionControlSystem.Tfs)
                {
                    Author = c.UserName,
                    ShortMessage = c.Comments,
                    CommitTime = c.CheckinDateTime,
                    FileCount = 0
                });
            }

            // Reset here to the fresh page size, since a reload starts pagination over.
            _totalLoaded = items.Count;
            // A short page means the server has nothing further; a page of exactly 200 still
            // reports more, so the next Load More may return zero items and then clears the flag.
            _hasMoreOnServer = items.Count >= PageSize;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Clear and add happen inside one Edit so bound views see a single change set
                // instead of an empty list followed by a refill.
                _changesetSourceCache.Edit(updater =>
                {
                    updater.Clear();
                    updater.AddOrUpdate(items);
                });

                UpdateStatus();
            });

            Log.LogInformation("Loaded {Count} changesets", items.Count);
        }
        catch (OperationCanceledException)
        {
            // History reload was cancelled by a subsequent refresh or disposal — not an error.
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to load TFS history");
            await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to load history:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Fetches the next page of changesets and appends them to the current collection.
    /// </summary>
    private async Task LoadMoreAsync()
    {
        // Guards against a stale invocation after the flag was cleared by a reload.
        if (!_hasMoreOnServer) return;

        // Load More shares the same token source as a full reload, so starting either one cancels
        // whichever of the two is running.
        _historyCts?.Cancel();
        _historyCts?.Dispose();
        _historyCts = new CancellationTokenSource();
        var ct = _historyCts.Token;

        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfsSession)
                return;

            BusyMessage = "Loading more changesets...";
            IsBusy = true;

            var tfsPath = tfsSession.GetRemoteItemForLocalItem(tfsSession.LocalWorkspacePath);
            var items = new List<VersionControlCommitEntry>();

            var fromDate = StartDate?.DateTime;
            var toDate = EndDate?.DateTime.Date.AddDays(1);
            var author = string.IsNullOrWhiteSpace(AuthorFilter) ? null : AuthorFilter.Trim();

            // The skip offset is the count already loaded, so page three starts at 400 after two
            // full pages of 200.
            await foreach (var c in tfsSession.GetHistory(tfsPath, fromDate, toDate, author, _totalLoaded, PageSize, ct))
            {
                ct.ThrowIfCancellationRequested();
                items.Add(new VersionControlCommitEntry(c.CommitId, VersionControlSystem.Tfs)
                {
                    Author = c.UserName,
                    ShortMessage = c.Comments,
                    CommitTime = c.CheckinDateTime,
                    FileCount = 0
                });
            }

            _totalLoaded += items.Count;
            _hasMoreOnServer = items.Count >= PageSize;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // AddOrUpdate is keyed by CommitId, so a changeset that shifts across the page
                // boundary between requests replaces its earlier copy rather than appearing twice.
                _changesetSourceCache.Edit(updater => updater.AddOrUpdate(items));

                UpdateStatus();
            });

            Log.LogInformation("Loaded {Count} more changesets (total: {Total})", items.Count, _totalLoaded);
        }
        catch (OperationCanceledException)
        {
            // History reload was cancelled by a subsequent refresh or disposal — not an error.
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to load more TFS history");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateStatus()
    {
        // The Load More button follows the server flag, not the count of visible rows, so the
        // local text filter does not hide it.
        CanLoadMore = _hasMoreOnServer;

        StatusText = _hasMoreOnServer
            ? $"Showing {_totalLoaded} changesets (more available)"
            : $"{_totalLoaded} changesets";
    }

    #endregion

    #region Detail Loading

    /// <summary>
    /// Loads the file changes for the selected changeset and populates ChangesetFiles.
    /// </summary>
    private async Task LoadChangesetFilesAsync(VersionControlCommitEntry entry)
    {
        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession session)
                return;

            // TFS changeset IDs are numeric; a non-numeric CommitId is ignored rather than sent to
            // the server.
            if (!int.TryParse(entry.CommitId, out int changesetId))
                return;

            // Checked again here because the command can run for a changeset whose files were
            // cached after the selection handler ran.
            if (_changesetFilesCache.TryGetValue(entry.CommitId, out var cached))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ChangesetFiles.Clear();
                    foreach (var file in cached)
                        ChangesetFiles.Add(file);
                    FilesLoadedForChangeset = entry.CommitId;
                });
                return;
            }

            var ct = BeginBusyOperation($"Loading files for changeset {changesetId}...");
            try
            {
                var files = await session.GetChangesetFilesAsync(changesetId, ct);
                // The list is stored before display, so reselecting this changeset later is served
                // from memory.
                _changesetFilesCache[entry.CommitId] = files;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (SelectedChangeset?.CommitId != entry.CommitId)
                        return;
                    ChangesetFiles.Clear();
                    foreach (var file in files)
                        ChangesetFiles.Add(file);
                    FilesLoadedForChangeset = entry.CommitId;
                });
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the busy operation quietly; failures are only logged, leaving the
            // file list empty.
            Log.LogInformation("LoadChangesetFiles cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to load files for changeset {ChangesetId}", entry.CommitId);
        }
    }

    #endregion

    #region Diff Loading

    /// <summary>
    /// Loads the diff for the currently selected file and changeset, then publishes a
    /// new diff tab via the event aggregator.
    /// </summary>
    private async Task ViewFileDiffAsync()
    {
        var file = SelectedChangesetFile;
        if (file == null) return;

        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession session)
                return;

            // Prefer the file's revision; fall back to the selected changeset's CommitId.
            if (!int.TryParse(file.Revision, out int changesetId))
            {
                if (SelectedChangeset == null || !int.TryParse(SelectedChangeset.CommitId, out changesetId))
                    return;
            }

            var fileName = System.IO.Path.GetFileName(file.Path);
            var ct = BeginBusyOperation($"Loading diff for {fileName}...");
            try
            {
                string diff = await session.DiffChangesetFileAsync(file.Path, changesetId, ct);

                // An empty diff is reported to the user instead of opening an empty tab.
                if (string.IsNullOrWhiteSpace(diff))
                {
                    await MessageBoxHelper.GetInformationMessageBox("No Changes",
                            $"No differences found for:\n{file.Path}")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }

                var viewModel = new VersionControlDiffViewModel(diff, $"{fileName} (CS {changesetId}).diff");
                // The diff opens as a separate tab, published synchronously on the calling thread.
                _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(viewModel));
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("ViewFileDiff cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to show diff for {Path}", file.Path);
            await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to show diff:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }

    #endregion

    #region Other Operations

    private async Task OpenInBrowserAsync()
    {
        if (SelectedChangeset == null) return;

        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfsSession)
                return;

            // Nothing opens when the session returns no URL for this changeset.
            var url = tfsSession.GetCommitUrl(SelectedChangeset.CommitId);
            if (!string.IsNullOrEmpty(url))
            {
                // UseShellExecute hands the URL to the system's default handler so a browser opens
                // it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to open changeset in browser");
            await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to open browser:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }

    public void Handle(VersionControlEvent message)
    {
        // Only check-ins and undos reload history, since those can change what the server lists.
        if (message.EventType == VersionControlEventType.CheckinCompleted ||
            message.EventType == VersionControlEventType.UndoCompleted)
        {
            // The reload is started without waiting so the event publisher is not held up.
            _ = Task.Run(async () => await LoadHistoryAsync());
        }
    }

    /// <summary>
    /// Maps a date preset label to a <see cref="StartDate"/> value.
    /// </summary>
    private void ApplyDatePreset(string preset)
    {
        // Picking the active preset again switches it off and clears both dates.
        if (preset == ActiveDatePreset)
        {
            StartDate = null;
            EndDate = null;
            ActiveDatePreset = string.Empty;
            return;
        }

        // EndDate is set before StartDate, and both changes fall within the 500 ms throttle, so
        // the server sees one combined query.
        EndDate = DateTimeOffset.Now;
        ActiveDatePreset = preset;

        StartDate = preset switch
        {
            "Today" => DateTimeOffset.Now.Date,
            "7d" => DateTimeOffset.Now.AddDays(-7),
            "30d" => DateTimeOffset.Now.AddDays(-30),
            "90d" => DateTimeOffset.Now.AddDays(-90),
            "Year" => DateTimeOffset.Now.AddYears(-1),
            _ => null
        };

        // An unknown preset label leaves no date range and no active preset.
        if (StartDate == null)
        {
            EndDate = null;
            ActiveDatePreset = string.Empty;
        }
    }

    public override async Task Close(bool interaction = true)
    {
        try
        {
            // Cancelling stops any running history load before the cache it writes to is disposed.
            _historyCts?.Cancel();
            _historyCts?.Dispose();

            // Unsubscribing keeps later check-in events from reloading a closed tab.
            _eventAggregatorService.Unsubscribe(this);
            _changesetSourceCache.Dispose();
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Error disposing resources");
        }

        await base.Close(interaction);
    }

    #endregion
}
