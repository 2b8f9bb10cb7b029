/*
 * Shows a Git working copy as three lists (unstaged changes, staged changes and the commits that
 * the push command sends) and runs the stage, unstage, revert, ignore, commit, push, soft-reset,
 * diff and add-to-basket actions on them. Each list starts as a DynamicData source cache, and a
 * filter and sort pipeline turns it into a read-only collection that the view binds to. Refreshes
 * come from a file system watcher on the project directory, from version control events and from
 * the end of each command. Watcher and event triggers share a 500 ms debounce timer, and a
 * one-slot semaphore keeps full refreshes from overlapping. Initialize creates the watcher and the
 * event subscription, and Close cancels and disposes them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.Git;
using EldeTia.Repository.LiteDB;
using EldeTia.VersionControl.Interfaces;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using System;
using System.IO;
using System.Threading;
using Avalonia.Threading;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Implements IHandle so the event aggregator can deliver version control events to Handle once
/// Initialize has subscribed this instance.
/// </summary>
public class VersionControlGitOutgoingViewModel
    : TabControlViewModelBase,
        IHandle<VersionControlEvent>
{
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IWorkspaceService _workspaceService;
    private readonly ILiteDbService _repositoryService;
    private readonly IBasketService _basketService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
    private readonly IVisualizerService _visualizerService;
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IActivityService _activityService;
    /// <summary>
    /// One logger shared by every instance of this view model.
    /// </summary>
    private static readonly ILogger _log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Created only by Initialize, and only when the session is a valid Git session and the project
    /// directory exists. Close sets it back to null, so every use checks for null first. Commands
    /// turn its events off while they change files and turn them back on in finally, so their own
    /// writes do not schedule a second refresh.
    /// </summary>
    private FileSystemWatcher _fileSystemWatcher;
    /// <summary>
    /// One-shot timer that starts disarmed. Each ScheduleDebouncedRefresh restarts it, so a burst
    /// of triggers collapses into one refresh 500 ms after the last trigger.
    /// </summary>
    private readonly Timer _debounceTimer;
    /// <summary>
    /// Set by stage, unstage and undo for their whole run, which makes Handle ignore events while
    /// they refresh on their own. It is volatile because Handle can read it on a different thread
    /// from the one that wrote it.
    /// </summary>
    private volatile bool _suppressEventRefresh;
    /// <summary>
    /// Quiet period the debounce timer waits after the last trigger before refreshing.
    /// </summary>
    private static readonly TimeSpan _debounceInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Only RefreshItemsAsync takes this, so two full refreshes never run at once.
    /// RefreshPendingChangesAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _updateLocker = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Cancelled in Close. Its token stops the refresh enumerations, and OnDebounceTick checks it
    /// before starting a refresh.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();

    /// <summary>
    /// Keyed by FilePath, so a path appears at most once in this cache. A file with both staged and
    /// unstaged changes appears here and in the staged cache.
    /// </summary>
    private readonly SourceCache<VersionControlStatusEntry, string> _unstagedSourceCache = new(x => x.FilePath);
    /// <summary>
    /// Filtered and sorted view of the unstaged cache, bound in the constructor. It only changes on
    /// the UI thread.
    /// </summary>
    private readonly ReadOnlyObservableCollection<VersionControlStatusEntry> _unstagedEntries;
    public ReadOnlyObservableCollection<VersionControlStatusEntry> UnstagedEntries => _unstagedEntries;

    private readonly SourceCache<VersionControlStatusEntry, string> _stagedSourceCache = new(x => x.FilePath);
    private readonly ReadOnlyObservableCollection<VersionControlStatusEntry> _stagedEntries;
    public ReadOnlyObservableCollection<VersionControlStatusEntry> StagedEntries => _stagedEntries;

    /// <summary>
    /// Keyed by CommitId. Phase 2 of RefreshItemsAsync clears and refills it on every refresh.
    /// </summary>
    private readonly SourceCache<VersionControlCommitEntry, string> _committedSourceCache = new(x => x.CommitId);
    private readonly ReadOnlyObservableCollection<VersionControlCommitEntry> _committedEntries;
    public ReadOnlyObservableCollection<VersionControlCommitEntry> CommittedEntries => _committedEntries;

    /// <summary>
    /// Filters start empty, and the predicate builders treat empty or whitespace text as match-all.
    /// </summary>
    private string _unstagedFilter = string.Empty;
    private string _stagedFilter = string.Empty;
    private string _committedFilter = string.Empty;

    /// <summary>
    /// When true, a list keeps only entries whose path maps to a component in the basket (see
    /// IsFilePathInBasket).
    /// </summary>
    private bool _unstagedShowOnlyBasketItems;
    private bool _stagedShowOnlyBasketItems;

    /// <summary>
    /// Plain property that raises no change notification. CommitAllStagedAsync reads it to hide the
    /// dialog's commit-and-push option in workflow mode.
    /// </summary>
    public bool IsWorkflowMode { get; set; }

    public string UnstagedFilter
    {
        get => _unstagedFilter;
        set => this.RaiseAndSetIfChanged(ref _unstagedFilter, value);
    }

    public string StagedFilter
    {
        get => _stagedFilter;
        set => this.RaiseAndSetIfChanged(ref _stagedFilter, value);
    }

    public string CommittedFilter
    {
        get => _committedFilter;
        set => this.RaiseAndSetIfChanged(ref _committedFilter, value);
    }

    public bool UnstagedShowOnlyBasketItems
    {
        get => _unstagedShowOnlyBasketItems;
        set => this.RaiseAndSetIfChanged(ref _unstagedShowOnlyBasketItems, value);
    }

    public bool StagedShowOnlyBasketItems
    {
        get => _stagedShowOnlyBasketItems;
        set => this.RaiseAndSetIfChanged(ref _stagedShowOnlyBasketItems, value);
    }

    private SortOption _unstagedSortOption;
    public SortOption UnstagedSortOption
    {
        get => _unstagedSortOption;
        set => this.RaiseAndSetIfChanged(ref _unstagedSortOption, value);
    }

    private SortOption _stagedSortOption;
    public SortOption StagedSortOption
    {
        get => _stagedSortOption;
        set => this.RaiseAndSetIfChanged(ref _stagedSortOption, value);
    }

    /// <summary>
    /// Every SortOption value, in enum order, for the sort pickers of both pending lists.
    /// </summary>
    public List<SortOption> SortOptions { get; } = Enum.GetValues<SortOption>().ToList();

    private VersionControlStatusEntry _selectedUnstagedEntry;
    public VersionControlStatusEntry SelectedUnstagedEntry
    {
        get => _selectedUnstagedEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedUnstagedEntry, value);
    }

    private VersionControlStatusEntry _selectedStagedEntry;
    public VersionControlStatusEntry SelectedStagedEntry
    {
        get => _selectedStagedEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedStagedEntry, value);
    }

    private VersionControlCommitEntry _selectedCommittedEntry;
    public VersionControlCommitEntry SelectedCommittedEntry
    {
        get => _selectedCommittedEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedCommittedEntry, value);
    }

    /// <summary>
    /// Sum of FileCount over the commits loaded by the last successful Phase 2 of
    /// RefreshItemsAsync.
    /// </summary>
    private int _commitFileCount;
    public int CommitFileCount
    {
        get => _commitFileCount;
        set => this.RaiseAndSetIfChanged(ref _commitFileCount, value);
    }

    /// <summary>
    /// Filled by the view for multi-selection. Code reads it through
    /// OfType&lt;VersionControlStatusEntry&gt;, so other objects are ignored. Being a plain list it
    /// raises no notifications, so command availability depends on the single selected entry
    /// instead.
    /// </summary>
    public List<object> SelectedUnstagedEntries { get; } = new();
    public List<object> SelectedStagedEntries { get; } = new();

    public ReactiveCommand<Unit, Unit> AddToIgnoreCommand { get; }
    public ReactiveCommand<Unit, Unit> StageSelectedUnstagedCommand { get; }
    public ReactiveCommand<Unit, Unit> StageAllUnstagedCommand { get; }
    public ReactiveCommand<Unit, Unit> UnstageSelectedStagedCommand { get; }
    public ReactiveCommand<Unit, Unit> UnstageAllStagedCommand { get; }
    public ReactiveCommand<Unit, Unit> CommitAllStagedCommand { get; }
    public ReactiveCommand<Unit, Unit> PushCommittedCommand { get; }
    public ReactiveCommand<Unit, Unit> ResetCommittedCommand { get; }
    public ReactiveCommand<Unit, Unit> UndoSelectedUnstagedCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewSelectedCommitCommand { get; }
    public ReactiveCommand<Unit, Unit> AddCommitToBasketCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowStagedDiffCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowUnStagedDiffCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearUnstagedFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearStagedFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearCommittedFilterCommand { get; }

    /// <summary>
    /// Builds a case-insensitive substring test by lowering both the path and the filter. Blank
    /// text gives a predicate that accepts everything.
    /// </summary>
    private Func<VersionControlStatusEntry, bool> CreateFilterPredicate(string filterText)
    {
        if (string.IsNullOrWhiteSpace(filterText))
            return _ => true;

        var filter = filterText.ToLowerInvariant();
        return entry => entry.FilePath.ToLowerInvariant().Contains(filter);
    }

    /// <summary>
    /// Returns one of four predicates: accept all, basket only, text only, or text and basket. The
    /// text is lowered once here and not on each call. Example: filter "Foo" with basket-only on
    /// keeps "components/forms/foo.json" only if the path contains "foo" and the basket holds
    /// forms/foo.json.
    /// </summary>
    private Func<VersionControlStatusEntry, bool> CreateCombinedFilterPredicate(string filterText, bool onlyBasket)
    {
        var textFilter = string.IsNullOrWhiteSpace(filterText) ? null : filterText.ToLowerInvariant();

        if (textFilter == null && !onlyBasket)
            return _ => true;

        if (textFilter == null)
            return e => IsFilePathInBasket(e.FilePath);

        if (!onlyBasket)
            return e => e.FilePath.ToLowerInvariant().Contains(textFilter);

        return e => e.FilePath.ToLowerInvariant().Contains(textFilter) && IsFilePathInBasket(e.FilePath);
    }

    /// <summary>
    /// Maps a repository-relative path to a basket category and file name. The path must have the
    /// form components/&lt;category&gt;/&lt;rest&gt;. Backslashes become slashes and the prefix is
    /// matched ignoring case.
    /// </summary>
    private bool IsFilePathInBasket(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;

        var normalized = filePath.Replace('\\', '/');
        if (!normalized.StartsWith("components/", StringComparison.OrdinalIgnoreCase))
            return false;

        // Example: "Components\Forms\a.json" becomes "Components/Forms/a.json" and leaves
        // "Forms/a.json", so firstSlash is 5, the category is "Forms" and the file name is
        // "a.json". Any deeper segments stay in the file name, so "components/x/y/z" gives "y/z".
        var afterComponents = normalized.Substring("components/".Length);
        var firstSlash = afterComponents.IndexOf('/');
        // A firstSlash of -1 (no category separator) or 0 (empty category) is rejected, and so is
        // a slash in the last position, which would leave an empty file name.
        if (firstSlash <= 0 || firstSlash >= afterComponents.Length - 1)
            return false;

        var category = afterComponents.Substring(0, firstSlash);
        var fileName = afterComponents.Substring(firstSlash + 1);
        return _basketService.IsComponentInBasket(category, fileName);
    }

    /// <summary>
    /// A commit matches when its short message, id or author contains the lowered filter text. The
    /// "== true" makes a null field count as no match instead of throwing.
    /// </summary>
    private Func<VersionControlCommitEntry, bool> CreateCommitFilterPredicate(string filterText)
    {
        if (string.IsNullOrWhiteSpace(filterText))
            return _ => true;

        var filter = filterText.ToLowerInvariant();
        return entry =>
            (entry.ShortMessage?.ToLowerInvariant().Contains(filter) == true) ||
            (entry.CommitId?.ToLowerInvariant().Contains(filter) == true) ||
            (entry.Author?.ToLowerInvariant().Contains(filter) == true);
    }

    /// <summary>
    /// Maps the chosen option to a DynamicData comparer. Any value not listed falls back to file
    /// path ascending.
    /// </summary>
    private IComparer<VersionControlStatusEntry> CreateSortComparer(SortOption sortOption)
    {
        return sortOption switch
        {
            SortOption.FilePathAsc => SortExpressionComparer<VersionControlStatusEntry>.Ascending(x => x.FilePath),
            SortOption.FilePathDesc => SortExpressionComparer<VersionControlStatusEntry>.Descending(x => x.FilePath),
            SortOption.StatusAsc => SortExpressionComparer<VersionControlStatusEntry>.Ascending(x => x.FileStatus),
            SortOption.StatusDesc => SortExpressionComparer<VersionControlStatusEntry>.Descending(x => x.FileStatus),
            _ => SortExpressionComparer<VersionControlStatusEntry>.Ascending(x => x.FilePath),
        };
    }

    /// <summary>
    /// The activity service is optional; push skips linking commits to tasks when it is absent. All
    /// the other services are required and throw on null.
    /// </summary>
    public VersionControlGitOutgoingViewModel(
        IVersionControlSessionService versionControlSessionService,
        IWorkspaceService workspaceService,
        ILiteDbService repositoryService,
        IBasketService basketService,
        IEventAggregatorService eventAggregatorService,
        IRecentlyUsedTasksService recentlyUsedTasksService,
        IVisualizerService visualizerService,
        IViewModelFactory viewModelFactory,
        IActivityService activityService = null)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(repositoryService);
        ArgumentNullException.ThrowIfNull(basketService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(recentlyUsedTasksService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        ArgumentNullException.ThrowIfNull(viewModelFactory);

        _versionControlSessionService = versionControlSessionService;
        _workspaceService = workspaceService;
        _repositoryService = repositoryService;
        _basketService = basketService;
        _eventAggregatorService = eventAggregatorService;
        _recentlyUsedTasksService = recentlyUsedTasksService;
        _visualizerService = visualizerService;
        _viewModelFactory = viewModelFactory;
        _activityService = activityService;

        // Due time and period are both Infinite, so the timer never fires until
        // ScheduleDebouncedRefresh calls Change.
        _debounceTimer = new Timer(OnDebounceTick, null, Timeout.Infinite, Timeout.Infinite);

        Title = "Git Outgoing";

        // Emits on every change to the basket collection, so basket-only filters are re-evaluated
        // when the basket changes. StartWith emits once at subscription, which gives each list a
        // predicate at once without waiting for the throttled text stream. FromEventPattern
        // attaches a separate handler for each pipeline that subscribes.
        var basketChanged = Observable
            .FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => _basketService.BasketModel.BasketCollection.CollectionChanged += h,
                h => _basketService.BasketModel.BasketCollection.CollectionChanged -= h)
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default);

        // Text changes are throttled by 300 ms so typing does not rebuild the filter on every
        // keystroke, while the checkbox and basket changes apply at once. Each emission reads both
        // current property values, so the predicate always reflects text and checkbox together,
        // whichever one fired.
        var unstagedFilterPredicate = Observable
            .Merge(
                this.WhenAnyValue(x => x.UnstagedFilter).Throttle(TimeSpan.FromMilliseconds(300)).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.UnstagedShowOnlyBasketItems).Select(_ => Unit.Default),
                basketChanged)
            .Select(_ => CreateCombinedFilterPredicate(UnstagedFilter, UnstagedShowOnlyBasketItems));

        var unstagedSortPredicate = this
            .WhenAnyValue(x => x.UnstagedSortOption)
            .Select(CreateSortComparer);

        // A new predicate makes Filter re-evaluate every item. ObserveOn comes before SortAndBind
        // so the bound collection only changes on the UI thread, and SortAndBind re-sorts whenever
        // the comparer stream emits. The returned subscription is not stored.
        _unstagedSourceCache
            .Connect()
            .Filter(unstagedFilterPredicate)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(out _unstagedEntries, unstagedSortPredicate)
            .Subscribe();

        var stagedFilterPredicate = Observable
            .Merge(
                this.WhenAnyValue(x => x.StagedFilter).Throttle(TimeSpan.FromMilliseconds(300)).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.StagedShowOnlyBasketItems).Select(_ => Unit.Default),
                basketChanged)
            .Select(_ => CreateCombinedFilterPredicate(StagedFilter, StagedShowOnlyBasketItems));

        var stagedSortPredicate = this
            .WhenAnyValue(x => x.StagedSortOption)
            .Select(CreateSortComparer);

        _stagedSourceCache
            .Connect()
            .Filter(stagedFilterPredicate)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(out _stagedEntries, stagedSortPredicate)
            .Subscribe();

        // The commit list only has a text filter, throttled like the others.
        var committedFilterPredicate = this
            .WhenAnyValue(x => x.CommittedFilter)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .Select(CreateCommitFilterPredicate);

        // Commits are always shown newest first by CommitTime; there is no user sort for this
        // list.
        _committedSourceCache
            .Connect()
            .Filter(committedFilterPredicate)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(
                out _committedEntries,
                SortExpressionComparer<VersionControlCommitEntry>.Descending(x => x.CommitTime))
            .Subscribe();

        // Several commands on the unstaged list use the same condition: enabled only while a
        // single unstaged entry is selected.
        var hasUnstagedSelection = this
            .WhenAnyValue(x => x.SelectedUnstagedEntry)
            .Select(entry => entry != null);

        AddToIgnoreCommand = ReactiveCommand.CreateFromTask(AddToIgnoreAsync, hasUnstagedSelection);

        var canStageSelected = this
            .WhenAnyValue(x => x.SelectedUnstagedEntry)
            .Select(entry => entry != null);

        StageSelectedUnstagedCommand = ReactiveCommand.CreateFromTask(() => StageUnstagedAsync(false), canStageSelected);

        // Watches Count of the filtered, bound collection and not of the cache. A filter that
        // hides every entry therefore disables stage-all even when unstaged changes exist.
        var canStageAllUnstaged = this
            .WhenAnyValue(x => x.UnstagedEntries.Count)
            .Select(count => count > 0);

        StageAllUnstagedCommand = ReactiveCommand.CreateFromTask(() => StageUnstagedAsync(true), canStageAllUnstaged);

        var canUnstageSelected = this
            .WhenAnyValue(x => x.SelectedStagedEntry)
            .Select(entry => entry != null);

        UnstageSelectedStagedCommand = ReactiveCommand.CreateFromTask(() => UnstageStagedAsync(false), canUnstageSelected);

        var canUnstageAll = this
            .WhenAnyValue(x => x.StagedEntries.Count)
            .Select(count => count > 0);

        UnstageAllStagedCommand = ReactiveCommand.CreateFromTask(() => UnstageStagedAsync(true), canUnstageAll);

        // Commit is enabled whenever the staged list shows at least one entry. The dialog it opens
        // does the actual commit.
        var canCommitAll = this
            .WhenAnyValue(x => x.StagedEntries.Count)
            .Select(count => count > 0);

        CommitAllStagedCommand = ReactiveCommand.CreateFromTask(CommitAllStagedAsync, canCommitAll);

        // Push and reset are both enabled by a non-empty commit list, which is the filtered view.
        var canPushCommitted = this
            .WhenAnyValue(x => x.CommittedEntries.Count)
            .Select(count => count > 0);

        PushCommittedCommand = ReactiveCommand.CreateFromTask(PushCommittedAsync, canPushCommitted);

        var canResetCommitted = this
            .WhenAnyValue(x => x.CommittedEntries.Count)
            .Select(count => count > 0);

        ResetCommittedCommand = ReactiveCommand.CreateFromTask(ResetCommittedAsync, canResetCommitted);

        var canUndoSelected = this
            .WhenAnyValue(x => x.SelectedUnstagedEntry)
            .Select(entry => entry != null);

        UndoSelectedUnstagedCommand = ReactiveCommand.CreateFromTask(UndoSelectedUnstagedAsync, canUndoSelected);

        var canViewSelectedCommit = this
            .WhenAnyValue(x => x.SelectedCommittedEntry)
            .Select(entry => entry != null);

        ViewSelectedCommitCommand = ReactiveCommand.CreateFromTask(ViewSelectedCommitAsync, canViewSelectedCommit);

        var canAddCommitToBasket = this
            .WhenAnyValue(x => x.SelectedCommittedEntry)
            .Select(entry => entry != null);

        AddCommitToBasketCommand = ReactiveCommand.CreateFromTask(AddCommitToBasketAsync, canAddCommitToBasket);

        var canShowStagedDiff = this
            .WhenAnyValue(x => x.SelectedStagedEntry)
            .Select(entry => entry != null);

        ShowStagedDiffCommand = ReactiveCommand.CreateFromTask(() => ShowDiffAsync(false), canShowStagedDiff);

        var canShowUnstagedDiff = this
            .WhenAnyValue(x => x.SelectedUnstagedEntry)
            .Select(entry => entry != null);

        ShowUnStagedDiffCommand = ReactiveCommand.CreateFromTask(() => ShowDiffAsync(true), canShowUnstagedDiff);

        // Clearing goes through the property setter, so for the text filters the lists update
        // after the 300 ms throttle.
        ClearUnstagedFilterCommand = ReactiveCommand.Create(() => { UnstagedFilter = string.Empty; });
        ClearStagedFilterCommand = ReactiveCommand.Create(() => { StagedFilter = string.Empty; });
        ClearCommittedFilterCommand = ReactiveCommand.Create(() => { CommittedFilter = string.Empty; });
    }

    /// <summary>
    /// The IsInitialized guard makes a second call do nothing. A busy indicator covers the whole
    /// setup, and errors are logged and not rethrown.
    /// </summary>
    public override async Task Initialize()
    {
        if (IsInitialized)
            return;

        await base.Initialize();

        try
        {
            BeginBusyOperation("Loading...");

            // Without a valid Git session no watcher is created and nothing is loaded, but the
            // event subscription below still happens.
            var versionControlSession = _versionControlSessionService?.CurrentVersionControlSession as GitVersionControlSession;
            if (versionControlSession != null && versionControlSession.IsValid)
            {
                var repoPath = _workspaceService.Current?.ProjectDirectory?.FullName;

                if (!string.IsNullOrEmpty(repoPath) && Directory.Exists(repoPath))
                {
                    // Watches file and directory names and last-write times in the whole tree,
                    // including .git. OnFileSystemChanged drops the .git paths.
                    _fileSystemWatcher = new FileSystemWatcher
                    {
                        Path = repoPath,
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                    };

                    _fileSystemWatcher.Created += OnFileSystemChanged;
                    _fileSystemWatcher.Changed += OnFileSystemChanged;
                    _fileSystemWatcher.Deleted += OnFileSystemChanged;
                    // Renames go to the same handler, which reads the new path from FullPath.
                    _fileSystemWatcher.Renamed += (sender, args) => OnFileSystemChanged(sender, args);
                    _fileSystemWatcher.EnableRaisingEvents = true;
                }

                // The first load runs after the watcher is enabled, so a change made during the
                // load schedules another refresh.
                await RefreshItemsAsync();
            }

            // Subscribing only here means events cannot trigger a debounced refresh before the
            // first load has started.
            _eventAggregatorService.Subscribe(this);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, nameof(VersionControlGitOutgoingViewModel) + "::" + nameof(Initialize), Array.Empty<object>());
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Called by the event aggregator. Only check-in, commit and push events schedule a debounced
    /// refresh; every other event type is ignored.
    /// </summary>
    public void Handle(VersionControlEvent message)
    {
        // Stage, unstage and undo set the flag while they run and refresh on their own when done.
        if (_suppressEventRefresh)
            return;

        switch (message.EventType)
        {
            case VersionControlEventType.Checkin:
            case VersionControlEventType.Commit:
            case VersionControlEventType.Push:
                ScheduleDebouncedRefresh();
                break;
        }
    }

    /// <summary>
    /// Ignores every path in the multi-selection, not just SelectedUnstagedEntry. An empty
    /// selection does nothing.
    /// </summary>
    private async Task AddToIgnoreAsync()
    {
        var session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is not GitVersionControlSession git)
            return;

        var ignoreStrings = SelectedUnstagedEntries.OfType<VersionControlStatusEntry>().Select(x => x.FilePath).ToArray();
        if (ignoreStrings.Length == 0)
            return;

        // Runs through Task.Run so the call stays off the UI thread. Only the pending lists are
        // refreshed afterwards, because ignoring files cannot change the commit list.
        await Task.Run(() => git.AddIgnore(ignoreStrings));
        await RefreshPendingChangesAsync();
    }

    /// <summary>
    /// Stages either the visible entries (all) or the multi-selection. When nothing is filtered and
    /// the choice covers the whole list, it stages the whole tree with one call instead of passing
    /// a path list.
    /// </summary>
    private async Task StageUnstagedAsync(bool all)
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession session)
            return;

        var ct = BeginBusyOperation("Staging...");
        // The event flag and the watcher are turned off before the index is touched, and finally
        // restores both even on failure or cancellation.
        _suppressEventRefresh = true;
        if (_fileSystemWatcher != null)
            _fileSystemWatcher.EnableRaisingEvents = false;
        try
        {
            var hasFilter = !string.IsNullOrWhiteSpace(UnstagedFilter) || UnstagedShowOnlyBasketItems;

            // "All" takes the filtered, visible entries and not the cache, so entries hidden by a
            // filter are never staged by stage-all.
            var selectedPaths = all
                ? UnstagedEntries.ToArray()
                : SelectedUnstagedEntries.OfType<VersionControlStatusEntry>().ToArray();

            // Example: no filter, 5 shown and 5 selected gives the whole-tree call. Filter "foo"
            // showing 2 of 10 with all selected stages only those 2 paths.
            if (!hasFilter && (all || selectedPaths.Length >= UnstagedEntries.Count))
            {
                await session.Stage(ct);
            }
            else
            {
                // With a filter active and nothing selected there is nothing to stage, but the
                // lists are still refreshed.
                if (selectedPaths.Length > 0)
                    await session.Stage(selectedPaths.Select(e => e.FilePath).ToArray(), ct);
            }

            await RefreshPendingChangesAsync();
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("Stage cancelled by user", Array.Empty<object>());
            // After a cancel the lists are refreshed, because part of the stage may already have
            // happened. A failure of that refresh is swallowed so it cannot replace the cancel
            // path.
            try { await RefreshPendingChangesAsync(); } catch { }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to stage items", Array.Empty<object>());
        }
        finally
        {
            EndBusyOperation();
            _suppressEventRefresh = false;
            if (_fileSystemWatcher != null)
                _fileSystemWatcher.EnableRaisingEvents = true;
        }
    }

    /// <summary>
    /// Mirrors StageUnstagedAsync for the staged list: it unstages all visible entries or the
    /// multi-selection, and uses the whole-index call when no filter is set and everything is
    /// chosen.
    /// </summary>
    private async Task UnstageStagedAsync(bool all)
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession session)
            return;

        var ct = BeginBusyOperation("Unstaging...");
        _suppressEventRefresh = true;
        if (_fileSystemWatcher != null)
            _fileSystemWatcher.EnableRaisingEvents = false;
        try
        {
            var hasFilter = !string.IsNullOrWhiteSpace(StagedFilter) || StagedShowOnlyBasketItems;

            var selectedPaths = all
                ? StagedEntries.ToArray()
                : SelectedStagedEntries.OfType<VersionControlStatusEntry>().ToArray();

            // Example: 3 staged entries, no filter and 3 selected unstages everything. With "only
            // basket" on, the selected paths are passed even when they are all that is shown.
            if (!hasFilter && (all || selectedPaths.Length >= StagedEntries.Count))
            {
                await session.UnStage(ct);
            }
            else
            {
                if (selectedPaths.Length > 0)
                    await session.UnStage(selectedPaths.Select(e => e.FilePath), ct);
            }

            await RefreshPendingChangesAsync();
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("UnStage cancelled by user", Array.Empty<object>());
            try { await RefreshPendingChangesAsync(); } catch { }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to unstage items", Array.Empty<object>());
        }
        finally
        {
            EndBusyOperation();
            _suppressEventRefresh = false;
            if (_fileSystemWatcher != null)
                _fileSystemWatcher.EnableRaisingEvents = true;
        }
    }

    /// <summary>
    /// The commit is made by the check-in dialog; this method opens it modally, then refreshes. An
    /// OK result reloads everything, including the commit list, and then pushes if the dialog asked
    /// for it. Cancelling reloads only the pending lists. Any failure is logged and shown in an
    /// error box.
    /// </summary>
    private async Task CommitAllStagedAsync()
    {
        try
        {
            var checkInViewModel = _viewModelFactory.CreateViewModel<VersionControlGitCheckInViewModel>();
            // In workflow mode the dialog does not offer commit-and-push.
            checkInViewModel.ShowCommitAndPush = !IsWorkflowMode;
            
            await checkInViewModel.Initialize();

            var view = new VersionControlGitCheckInView(checkInViewModel);
            await view.ShowDialog(WindowHelper.Instance.MainWindow);

            if (checkInViewModel.DialogResult == DialogResult.OK)
            {
                _log.LogInformation("Commit completed successfully", Array.Empty<object>());
                // The busy indicator covers only the refresh. Push runs after EndBusyOperation and
                // shows its own progress dialogs.
                BeginBusyOperation("Refreshing...");
                try
                {
                    await RefreshItemsAsync();
                }
                finally
                {
                    EndBusyOperation();
                }

                if (checkInViewModel.ShouldPush)
                {
                    await PushCommittedAsync();
                }
            }
            else
            {
                _log.LogInformation("Commit cancelled by user", Array.Empty<object>());
                await RefreshPendingChangesAsync();
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to show commit dialog", Array.Empty<object>());
            await MessageBoxHelper.GetErrorMessageBox("Error", "Failed to show commit dialog:\n\n" + ex.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Commits the staged changes with the given message. When both the task id and the returned
    /// SHA are non-blank it stores the pair, which push later reads to link the commit to its task.
    /// A non-Git session returns early, and finally still ends the busy state and re-enables the
    /// watcher.
    /// </summary>
    private async Task CommitWithMessage(string commitMessage, string taskId)
    {
        var ct = BeginBusyOperation("Committing...");
        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession session)
                return;

            if (_fileSystemWatcher != null)
                _fileSystemWatcher.EnableRaisingEvents = false;

            var sha = await session.Commit(commitMessage, ct);
            _log.LogInformation("Committed with SHA: {CommitSha}", sha);

            if (!string.IsNullOrWhiteSpace(taskId) && !string.IsNullOrWhiteSpace(sha))
            {
                var commitTask = new CommitTask(sha, taskId);
                _repositoryService.UpsertCommitTask(commitTask);
            }

            await RefreshItemsAsync();
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("Commit cancelled by user", Array.Empty<object>());
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to commit", Array.Empty<object>());
            // Commit errors other than cancellation are shown in the version control error dialog
            // after being logged.
            await VersionControlErrorDialog.FromErrorMessage("Commit Failed", ex.Message).ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            if (_fileSystemWatcher != null)
                _fileSystemWatcher.EnableRaisingEvents = true;
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Builds the commit details view model directly, loads it, then publishes an event that asks
    /// the tab host to open it. Errors are logged only, with no dialog.
    /// </summary>
    private async Task ViewSelectedCommitAsync()
    {
        var commit = SelectedCommittedEntry;
        if (commit == null)
            return;

        try
        {
            var viewModel = new VersionControlCommitDetailsViewModel(commit, _versionControlSessionService);
            await viewModel.Initialize();
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(viewModel));
            _log.LogInformation("Opened commit details for {CommitId}", commit.ShortCommitId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to view commit details", Array.Empty<object>());
        }
    }

    /// <summary>
    /// Links each listed commit to its task, then pushes with a progress dialog. If the remote is
    /// ahead it offers a pull and one push retry, and it refreshes everything at the end. There is
    /// no catch here, so an exception from the linking loop leaves the method after finally
    /// re-enables the watcher.
    /// </summary>
    private async Task PushCommittedAsync()
    {
        try
        {
            var session = _versionControlSessionService.CurrentVersionControlSession;
            if (session is not GitVersionControlSession git)
                return;

            if (_fileSystemWatcher != null)
                _fileSystemWatcher.EnableRaisingEvents = false;

            {
                // CommittedEntries is the filtered view, so with a commit filter only the visible
                // commits are linked and have their stored task link removed.
                var commits = CommittedEntries;
                foreach (var commitEntry in commits)
                {
                    // The task id stored at commit time is loaded when the entry does not already
                    // carry one.
                    if (string.IsNullOrWhiteSpace(commitEntry.TaskId))
                        commitEntry.TaskId = _repositoryService.GetCommitTask(commitEntry.CommitId);

                    if (!string.IsNullOrEmpty(commitEntry.TaskId))
                    {
                        var activitySession = _activityService?.ActivitySession;
                        // Linking runs only when an activity session exists and accepts the
                        // repository URL. A null URL is passed as an empty string.
                        if (activitySession != null && activitySession.CanLinkCommits(git.GitUrl ?? string.Empty))
                        {
                            try
                            {
                                await activitySession.LinkCommitAsync(commitEntry.TaskId, commitEntry.CommitId, git.GitUrl ?? string.Empty, CancellationToken.None);
                            }
                            catch (Exception ex)
                            {
                                // A failed link is logged as a warning and does not stop the push.
                                _log.LogWarning(ex, "Failed to associate commit {Commit} with task tracker", commitEntry.CommitId);
                            }
                        }
                    }

                    // The stored commit-to-task link is deleted for every listed commit before the
                    // push, whether or not it was linked.
                    _repositoryService.DeleteCommitTask(commitEntry.CommitId);
                }

                // The progress dialog holds one anonymous task. Push runs while the dialog is
                // open, and the dialog task is awaited only after TaskCompleted has been marked on
                // the UI thread.
                var progressViewModel = new ProgressViewModel("Pushing Commits")
                {
                    IsIndeterminate = true,
                    Status = "Pushing to remote..."
                };

                progressViewModel.AddAnonymousTask(1);

                var dialogTask = _visualizerService.ShowDialog(progressViewModel);

                GitPushRejectedException pushRejectedException = null;
                Exception pushException = null;

                try
                {
                    // Uses the dialog's token, so cancelling in the dialog stops the push, which
                    // is then logged and treated as no error.
                    await git.Push(progressViewModel.CancellationToken);
                }
                catch (OperationCanceledException)
                {
                    _log.LogInformation("Push operation cancelled", Array.Empty<object>());
                }
                catch (GitPushRejectedException ex)
                {
                    _log.LogWarning(ex, "Push rejected", Array.Empty<object>());
                    pushRejectedException = ex;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to push commits", Array.Empty<object>());
                    pushException = ex;
                }
                finally
                {
                    // TaskCompleted runs on the UI thread in finally, so the dialog is told the
                    // task is done whatever the push outcome.
                    await Dispatcher.UIThread.InvokeAsync(() => progressViewModel.TaskCompleted());
                }

                await dialogTask;

                // Errors are shown only after the progress dialog has finished, so two dialogs are
                // never open together.
                if (pushException != null)
                {
                    await VersionControlErrorDialog.FromErrorMessage("Push Failed", pushException.Message).ShowDialog(WindowHelper.Instance.MainWindow);
                }

                // A rejection where the remote is not ahead gets an explanation only. A rejection
                // where the remote is ahead leads to the pull-and-retry offer below.
                if (pushRejectedException != null && !pushRejectedException.IsRemoteAhead)
                {
                    await MessageBoxHelper.GetErrorMessageBox("Push Rejected", "Push was rejected by the remote server. This may be due to branch protection rules or server-side hooks. Contact your repository administrator if this is unexpected.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                }
                else if (pushRejectedException != null && pushRejectedException.IsRemoteAhead)
                {
                    var result = await MessageBoxHelper.GetQuestionMessageBox(
                        "Push Rejected",
                        "The remote branch has changes that you don't have locally.\n\n" +
                        "Would you like to pull the latest changes and try pushing again?").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);

                    // The message box returns the chosen button as text; any answer other than
                    // "Yes" skips the pull.
                    if (result == "Yes")
                    {
                        var pullProgressViewModel = new ProgressViewModel("Pulling Changes")
                        {
                            IsIndeterminate = true,
                            Status = "Pulling from remote..."
                        };

                        pullProgressViewModel.AddAnonymousTask(1);

                        var pullDialogTask = _visualizerService.ShowDialog(pullProgressViewModel);

                        var pullSucceeded = false;
                        var hasConflicts = false;
                        Exception pullException = null;

                        try
                        {
                            // Pull uses its own progress dialog and token. Its outcome is kept in
                            // three variables and reported only after the dialog task has
                            // finished.
                            await git.Pull(pullProgressViewModel.CancellationToken);
                            pullSucceeded = true;
                        }
                        catch (OperationCanceledException)
                        {
                            _log.LogInformation("Pull operation cancelled", Array.Empty<object>());
                        }
                        catch (GitMergeConflictException ex)
                        {
                            _log.LogWarning(ex, "Pull resulted in merge conflicts", Array.Empty<object>());
                            hasConflicts = true;
                        }
                        catch (Exception ex)
                        {
                            _log.LogError(ex, "Failed to pull before retry push", Array.Empty<object>());
                            pullException = ex;
                        }
                        finally
                        {
                            await Dispatcher.UIThread.InvokeAsync(() => pullProgressViewModel.TaskCompleted());
                        }

                        await pullDialogTask;

                        // Merge conflicts get a message pointing to the Incoming view and no push
                        // retry, because pullSucceeded stays false.
                        if (hasConflicts)
                        {
                            await MessageBoxHelper.GetErrorMessageBox(
                                "Merge Conflicts",
                                "The pull succeeded but there are merge conflicts that need to be resolved.\n\n" +
                                "Open the Incoming view to resolve the conflicts, then push again.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                        }
                        else if (pullException != null)
                        {
                            await VersionControlErrorDialog.FromErrorMessage("Pull Failed", pullException.Message).ShowDialog(WindowHelper.Instance.MainWindow);
                        }

                        // After a clean pull the push is retried exactly once. A second rejection
                        // goes to the general catch and is shown as a push failure.
                        if (pullSucceeded)
                        {
                            var retryProgressViewModel = new ProgressViewModel("Pushing Commits")
                            {
                                IsIndeterminate = true,
                                Status = "Pushing to remote..."
                            };

                            retryProgressViewModel.AddAnonymousTask(1);

                            var retryDialogTask = _visualizerService.ShowDialog(retryProgressViewModel);

                            Exception retryException = null;

                            try
                            {
                                await git.Push(retryProgressViewModel.CancellationToken);
                                _log.LogInformation("Push succeeded after pull", Array.Empty<object>());
                            }
                            catch (OperationCanceledException)
                            {
                                _log.LogInformation("Retry push operation cancelled", Array.Empty<object>());
                            }
                            catch (Exception ex)
                            {
                                _log.LogError(ex, "Failed to push after pull", Array.Empty<object>());
                                retryException = ex;
                            }
                            finally
                            {
                                await Dispatcher.UIThread.InvokeAsync(() => retryProgressViewModel.TaskCompleted());
                            }

                            await retryDialogTask;

                            if (retryException != null)
                            {
                                await VersionControlErrorDialog.FromErrorMessage("Push Failed", retryException.Message).ShowDialog(WindowHelper.Instance.MainWindow);
                            }
                        }
                    }
                }

                // Runs for every push and pull outcome, so the commit list and pending lists match
                // the repository afterwards.
                await RefreshItemsAsync();
            }
        }
        finally
        {
            if (_fileSystemWatcher != null)
                _fileSystemWatcher.EnableRaisingEvents = true;
        }
    }

    /// <summary>
    /// Calls SoftReset without asking for confirmation, then reloads everything. Failures are
    /// logged only.
    /// </summary>
    private async Task ResetCommittedAsync()
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession session)
            return;

        try
        {
            await session.SoftReset();
            await RefreshItemsAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to reset commits", Array.Empty<object>());
        }
    }

    /// <summary>
    /// Reverts the multi-selected unstaged entries: tracked files are restored and new or added
    /// files are removed. Both the single selection and the multi-selection must be present.
    /// </summary>
    private async Task UndoSelectedUnstagedAsync()
    {
        try
        {
            if (SelectedUnstagedEntry == null)
                return;

            if (SelectedUnstagedEntries.Count == 0)
                return;

            var session = _versionControlSessionService.CurrentVersionControlSession;
            if (session is not GitVersionControlSession git)
                return;

            // The watcher is read into a local once, and a watcher that Close has already disposed
            // is tolerated.
            _suppressEventRefresh = true;
            var watcher = _fileSystemWatcher;
            if (watcher != null)
            {
                try { watcher.EnableRaisingEvents = false; }
                catch (ObjectDisposedException) { }
            }

            var ct = BeginBusyOperation("Reverting changes...");

            // Revert files that are not new
            var restorePaths = SelectedUnstagedEntries
                .OfType<VersionControlStatusEntry>()
                .Where(x => x.FileStatus is not (VersionControlFileStatus.New or VersionControlFileStatus.FileAdded))
                .Select(s => s.FilePath)
                .ToArray();

            // Remove untracked files from the working tree
            var cleanPaths = SelectedUnstagedEntries
                .OfType<VersionControlStatusEntry>()
                .Where(x => x.FileStatus is VersionControlFileStatus.New or VersionControlFileStatus.FileAdded)
                .Select(s => s.FilePath)
                .ToArray();

            // The flag is true when the multi-selection is as large as the visible unstaged list.
            // Example: selecting a.txt (modified) and b.txt (new) restores [a.txt] and cleans
            // [b.txt].
            if (restorePaths.Length > 0)
                await git.Restore(restorePaths, SelectedUnstagedEntries.Count == UnstagedEntries.Count, ct);

            if (cleanPaths.Length > 0)
                await git.Clean(cleanPaths, ct);

            await RefreshPendingChangesAsync();
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("Undo operation cancelled by user", Array.Empty<object>());
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to undo unstaged items", Array.Empty<object>());
        }
        finally
        {
            EndBusyOperation();
            _suppressEventRefresh = false;
            // The watcher is re-read because Close may have cleared the field while the undo ran.
            // Re-enabling a disposed watcher, or one whose directory is gone, is ignored.
            var watcherAfter = _fileSystemWatcher;
            if (watcherAfter != null)
            {
                try { watcherAfter.EnableRaisingEvents = true; }
                catch (ObjectDisposedException) { }
                catch (ArgumentException) { }
            }
        }
    }

    /// <summary>
    /// For each file in the selected commit, takes the path segment after the first "components"
    /// segment as the category and the last segment as the file name, and adds that pair to the
    /// basket. Files without that shape are skipped. The count added is shown in an info box.
    /// </summary>
    private async Task AddCommitToBasketAsync()
    {
        var commit = SelectedCommittedEntry;
        if (commit == null)
            return;

        var ct = BeginBusyOperation("Adding commit to basket...");

        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession session)
                return;

            var itemsAdded = 0;
            await foreach (var entry in session.GetEntriesForCommit(commit.CommitId, ct).WithCancellation(ct))
            {
                // Example: "src/Components/Forms/sub/x.json" splits into [src, Components, Forms,
                // sub, x.json]. The match is at index 1, so the category is "Forms" and the file
                // name is "x.json".
                var pathSegments = entry.FilePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

                string componentType = string.Empty;
                var fileName = Path.GetFileName(entry.FilePath);

                var componentsIndex = Array.FindIndex(pathSegments, p => p.Equals("components", StringComparison.OrdinalIgnoreCase));
                if (componentsIndex >= 0 && componentsIndex < pathSegments.Length - 1)
                    componentType = pathSegments[componentsIndex + 1];

                if (!string.IsNullOrWhiteSpace(componentType) && !string.IsNullOrWhiteSpace(fileName))
                {
                    _basketService.AddComponent(componentType, fileName);
                    itemsAdded++;
                    _log.LogDebug("Added to basket: {Category}/{FileName}", componentType, fileName);
                }
                else
                {
                    _log.LogDebug("Skipped non-component file: {FilePath}", entry.FilePath);
                }
            }

            _log.LogInformation("Added {Count} items from commit {CommitId} to basket", itemsAdded, commit.ShortCommitId);

            await MessageBoxHelper.GetInformationMessageBox(
                "Basket Updated",
                $"Added {itemsAdded} item(s) from commit {commit.ShortCommitId} to the basket.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("AddCommitToBasket cancelled by user", Array.Empty<object>());
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to add commit to basket", Array.Empty<object>());
            await MessageBoxHelper.GetErrorMessageBox("Error", "Failed to add commit to basket:\n\n" + ex.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Unstaged diffs call Diff with the path and true; staged diffs compare HEAD with that one
    /// path. An empty diff shows an info box and opens no tab. Otherwise a tab named like
    /// "Foo.cs.diff (Staged)" is opened through the event aggregator.
    /// </summary>
    private async Task ShowDiffAsync(bool unstaged)
    {
        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession session)
                return;

            var selectedEntry = unstaged ? SelectedUnstagedEntry : SelectedStagedEntry;
            if (selectedEntry == null)
                return;

            _log.LogInformation("Showing diff for {FileType} file: {FilePath}", unstaged ? "unstaged" : "staged", selectedEntry.FilePath);

            var ct = BeginBusyOperation("Loading diff...");
            try
            {
                string diff;
                if (unstaged)
                {
                    diff = await session.Diff(selectedEntry.FilePath, true, ct);
                }
                else
                {
                    diff = await session.Diff("HEAD", new[] { selectedEntry.FilePath }, ct);
                }

                if (string.IsNullOrWhiteSpace(diff))
                {
                    _log.LogInformation("No differences found for {FileType} file: {FilePath}", unstaged ? "unstaged" : "staged", selectedEntry.FilePath);
                    await MessageBoxHelper.GetInformationMessageBox("No Changes", "No differences found for:\n\n" + selectedEntry.FilePath).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    // Returning here still runs the inner finally, which ends the busy state.
                    return;
                }

                var tabName = Path.GetFileName(selectedEntry.FilePath) + ".diff (" + (unstaged ? "Unstaged" : "Staged") + ")";
                var diffViewModel = new VersionControlDiffViewModel(diff, tabName);

                _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffViewModel));
                _log.LogInformation("Opened diff tab for {FileType} file: {FilePath}", unstaged ? "unstaged" : "staged", selectedEntry.FilePath);
            }
            catch (OperationCanceledException)
            {
                _log.LogInformation("ShowDiff cancelled by user", Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to show diff for {FileType} file", unstaged ? "unstaged" : "staged");
                await MessageBoxHelper.GetErrorMessageBox("Error", "Failed to show diff:\n\n" + ex.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "ShowDiffAsync failed", Array.Empty<object>());
            // Last-resort path for failures outside the inner try; it clears the busy flag
            // directly.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs on a watcher thread. Paths inside the .git folder, or the .git entry itself, are
    /// dropped and checked with both separator characters. Example: "C:\repo\.git\index" is ignored
    /// and "C:\repo\src\a.cs" schedules a refresh.
    /// </summary>
    private void OnFileSystemChanged(object sender, FileSystemEventArgs args)
    {
        var path = args.FullPath;
        if (string.IsNullOrEmpty(path))
            return;

        if (path.Contains($"{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}") ||
            path.Contains($"{Path.AltDirectorySeparatorChar}.git{Path.AltDirectorySeparatorChar}") ||
            path.EndsWith($"{Path.DirectorySeparatorChar}.git") ||
            path.EndsWith($"{Path.AltDirectorySeparatorChar}.git"))
            return;

        ScheduleDebouncedRefresh();
    }

    private void ScheduleDebouncedRefresh()
    {
        // Restarts the one-shot countdown at 500 ms with no period, which pushes back a refresh
        // that is already pending.
        _debounceTimer.Change(_debounceInterval, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Runs on a timer thread. It skips the refresh once Close has cancelled, and starts
    /// RefreshItemsAsync without awaiting it; that method logs its own failures.
    /// </summary>
    private void OnDebounceTick(object state)
    {
        if (_lifetimeCts.IsCancellationRequested)
            return;

        _ = RefreshItemsAsync();
    }

    /// <summary>
    /// Reloads only the staged and unstaged lists, without taking the refresh semaphore. The
    /// reading runs on the thread pool, and the caches are updated on the UI thread. Cancellation
    /// ends it silently and other errors are logged.
    /// </summary>
    private async Task RefreshPendingChangesAsync()
    {
        var session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is not GitVersionControlSession git)
            return;

        try
        {
            var stagedList = new List<VersionControlStatusEntry>();
            var unstagedList = new List<VersionControlStatusEntry>();

            var ct = _lifetimeCts.Token;
            await Task.Run(async () =>
            {
                await foreach (var entry in git.GetPendingChanges(ct).WithCancellation(ct))
                {
                    // An entry flagged as both staged and unstaged goes into both lists.
                    if (entry.IsStaged)
                        stagedList.Add(entry);
                    if (entry.IsUnStaged)
                        unstagedList.Add(entry);
                }
            }, ct).ConfigureAwait(false);

            // ConfigureAwait(false) leaves the method on a pool thread, so the cache edits are
            // sent back to the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ReplaceCacheContents(_unstagedSourceCache, unstagedList);
                ReplaceCacheContents(_stagedSourceCache, stagedList);
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "RefreshPendingChangesAsync failed", Array.Empty<object>());
        }
    }

    /// <summary>
    /// Updates the cache in one Edit, so subscribers receive a single change set. It removes keys
    /// missing from the new list and adds or updates the rest, which keeps unchanged rows in place
    /// instead of clearing the list. Keys compare ordinally, so paths differing only in case are
    /// distinct. An empty list removes everything.
    /// </summary>
    private static void ReplaceCacheContents(SourceCache<VersionControlStatusEntry, string> cache, List<VersionControlStatusEntry> newItems)
    {
        cache.Edit(updater =>
        {
            var newKeys = new HashSet<string>(newItems.Select(x => x.FilePath), StringComparer.Ordinal);
            var toRemove = updater.Keys.Where(k => !newKeys.Contains(k)).ToList();
            if (toRemove.Count > 0)
                updater.Remove(toRemove);
            updater.AddOrUpdate(newItems);
        });
    }

    /// <summary>
    /// Full reload in two phases, serialized by the semaphore; a caller that cannot get it within
    /// 60 seconds logs and skips. A failure in phase 1 is logged and phase 2 still runs.
    /// Cancellation in either phase returns at once, and finally always releases the semaphore.
    /// </summary>
    private async Task RefreshItemsAsync()
    {
        var session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is not GitVersionControlSession git)
            return;

        if (!await _updateLocker.WaitAsync(TimeSpan.FromSeconds(60)))
        {
            _log.LogWarning("RefreshItemsAsync: timed out (60s) waiting for previous refresh to release — skipping");
            return;
        }
        try
        {
            var ct = _lifetimeCts.Token;

            // ---- Phase 1: pending changes (staged + unstaged) ----
            try
            {
                var unstagedList = new List<VersionControlStatusEntry>();
                var stagedList = new List<VersionControlStatusEntry>();

                await Task.Run(async () =>
                {
                    await foreach (var entry in git.GetPendingChanges(ct).WithCancellation(ct))
                    {
                        if (entry.IsStaged)
                            stagedList.Add(entry);
                        if (entry.IsUnStaged)
                            unstagedList.Add(entry);
                    }
                }, ct).ConfigureAwait(false);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ReplaceCacheContents(_unstagedSourceCache, unstagedList);
                    ReplaceCacheContents(_stagedSourceCache, stagedList);
                });
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RefreshItemsAsync Phase 1 (pending changes) failed", Array.Empty<object>());
            }

            // ---- Phase 2: committed changes ----
            try
            {
                // The commits and the file count are built off the UI thread and applied together
                // on it, so CommitFileCount always matches the loaded list.
                var committedList = new List<VersionControlCommitEntry>();
                var commitFileCount = 0;

                await Task.Run(async () =>
                {
                    await foreach (var commit in git.GetCommittedChanges(ct).WithCancellation(ct))
                    {
                        // Missing task ids are filled from the stored commit-to-task links, so the
                        // list shows the task a commit was made for.
                        if (string.IsNullOrWhiteSpace(commit?.TaskId))
                            commit.TaskId = _repositoryService.GetCommitTask(commit!.CommitId);
                        committedList.Add(commit);
                        commitFileCount += commit.FileCount;
                    }
                }, ct).ConfigureAwait(false);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _committedSourceCache.Edit(updater =>
                    {
                        // Unlike the pending lists, the commit cache is cleared and refilled, so
                        // its change set removes and re-adds every commit.
                        updater.Clear();
                        updater.AddOrUpdate(committedList);
                    });

                    CommitFileCount = commitFileCount;
                });
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RefreshItemsAsync Phase 2 (committed changes) failed", Array.Empty<object>());
            }
        }
        finally
        {
            _updateLocker.Release();
        }
    }

    /// <summary>
    /// Tears down in order: stop receiving events, cancel pending work, stop the timer and watcher,
    /// then dispose the caches, the semaphore and the token source. Any exception is logged, and
    /// base.Close still runs.
    /// </summary>
    public override async Task Close(bool interaction = true)
    {
        try
        {
            _eventAggregatorService.Unsubscribe(this);

            // Cancelled before the timer and caches are disposed, so a timer tick arriving now
            // sees the cancellation and starts no refresh.
            try { _lifetimeCts.Cancel(); } catch (ObjectDisposedException) { }
            _debounceTimer.Dispose();

            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = false;
                _fileSystemWatcher.Dispose();
                // Clearing the field makes the null checks in the commands skip the disposed
                // watcher.
                _fileSystemWatcher = null;
            }

            _unstagedSourceCache.Dispose();
            _stagedSourceCache.Dispose();
            _committedSourceCache.Dispose();

            _updateLocker.Dispose();
            _lifetimeCts.Dispose();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error disposing file system watcher", Array.Empty<object>());
        }

        await base.Close(interaction);
    }
}
