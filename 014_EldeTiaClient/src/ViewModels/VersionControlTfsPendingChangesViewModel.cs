/*
 * Backs a tab that lists a TFS workspace's pending changes in two lists, unstaged and staged, and
 * lets the user include, exclude, undo, mask, diff and check in files. RefreshPendingChangesAsync
 * is the loader for both lists: it streams file statuses from the session on a background thread,
 * splits them on the staged flag, and replaces the contents of two keyed source caches on the UI
 * thread. DynamicData pipelines built in the constructor then filter, sort and bind those caches
 * to the read-only collections. Commands refresh directly when they finish, while version control
 * events and file system changes go through a 500 ms one-shot timer so bursts collapse into one
 * reload. Commands that touch the workspace set a shared volatile flag and pause the watcher so
 * their own writes don't queue extra reloads, and Close cancels the lifetime token and tears the
 * timer, watcher and caches down.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Threading;
using EldeTia.Azure;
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
using EldeTia.VersionControl;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CS4014

namespace EldeTia.Client.ViewModels
{
    /// <summary>
    /// Implements IHandle&lt;VersionControlEvent&gt; so the event aggregator can call Handle once
    /// Initialize has subscribed this instance; Close unsubscribes it again.
    /// </summary>
    public class VersionControlTfsPendingChangesViewModel : TabControlViewModelBase, IHandle<VersionControlEvent>
    {
        private static readonly ILogger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Quiet period for the debounce timer. Every new trigger restarts the wait, so twenty file
        /// changes 100 ms apart produce a single refresh about 500 ms after the last one.
        /// </summary>
        private static readonly TimeSpan _debounceInterval = TimeSpan.FromMilliseconds(500);

        private readonly IVersionControlSessionService _versionControlSessionService;
        private readonly IWorkspaceService _workspaceService;
        private readonly IEventAggregatorService _eventAggregatorService;
        private readonly IVisualizerService _visualizerService;
        private readonly IViewModelFactory _viewModelFactory;
        private readonly IBasketService _basketService;
        /// <summary>
        /// The two optional services may be null when the constructor's default arguments are used.
        /// </summary>
        private readonly IActivityService? _activityService;
        private readonly IRecentlyUsedTasksService? _recentlyUsedTasksService;

        /// <summary>
        /// Null until SetupFileSystemWatcher succeeds, and null again after Close or a failed
        /// setup; every use checks for null first.
        /// </summary>
        private FileSystemWatcher? _fileSystemWatcher;
        /// <summary>
        /// Created stopped in the constructor with infinite due time and period;
        /// ScheduleDebouncedRefresh arms it as a one-shot.
        /// </summary>
        private readonly Timer _debounceTimer;
        /// <summary>
        /// Volatile because it is read from the timer callback on a thread-pool thread while
        /// commands set and clear it through Begin/EndInAppOperation.
        /// </summary>
        private volatile bool _suppressEventRefresh;

        /// <summary>
        /// Keyed by FilePath, so AddOrUpdate keeps at most one entry per path; a second status for
        /// the same path replaces the first.
        /// </summary>
        private readonly SourceCache<VersionControlStatusEntry, string> _unstagedSourceCache = new(x => x.FilePath);
        /// <summary>
        /// Assigned through the out parameter of SortAndBind in the constructor and changed only on
        /// the main thread scheduler, because views bind to it.
        /// </summary>
        private readonly ReadOnlyObservableCollection<VersionControlStatusEntry> _unstagedEntries;
        public ReadOnlyObservableCollection<VersionControlStatusEntry> UnstagedEntries => _unstagedEntries;

        private readonly SourceCache<VersionControlStatusEntry, string> _stagedSourceCache = new(x => x.FilePath);
        private readonly ReadOnlyObservableCollection<VersionControlStatusEntry> _stagedEntries;
        public ReadOnlyObservableCollection<VersionControlStatusEntry> StagedEntries => _stagedEntries;

        /// <summary>
        /// Cancelled in Close to stop a status enumeration that is still running and to turn later
        /// debounce scheduling and timer ticks into no-ops.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();

        private string _unstagedFilter = string.Empty;
        /// <summary>
        /// Case-insensitive substring filter on FilePath; changes are throttled by 300 ms before
        /// the predicate is rebuilt.
        /// </summary>
        public string UnstagedFilter
        {
            get => _unstagedFilter;
            set => this.RaiseAndSetIfChanged(ref _unstagedFilter, value);
        }

        private string _stagedFilter = string.Empty;
        public string StagedFilter
        {
            get => _stagedFilter;
            set => this.RaiseAndSetIfChanged(ref _stagedFilter, value);
        }

        private bool _unstagedShowOnlyBasketItems;
        /// <summary>
        /// When true, only entries whose path resolves to a component in the basket pass the
        /// filter; see IsFilePathInBasket.
        /// </summary>
        public bool UnstagedShowOnlyBasketItems
        {
            get => _unstagedShowOnlyBasketItems;
            set => this.RaiseAndSetIfChanged(ref _unstagedShowOnlyBasketItems, value);
        }

        private bool _stagedShowOnlyBasketItems;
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
        /// Every SortOption value, for the sort pickers of both lists.
        /// </summary>
        public List<SortOption> SortOptions { get; } = Enum.GetValues<SortOption>().ToList();

        private string _prePopulatedTaskId = string.Empty;
        /// <summary>
        /// When not blank, CheckInAsync copies this into the check-in dialog's TaskId.
        /// </summary>
        public string PrePopulatedTaskId
        {
            get => _prePopulatedTaskId;
            set => this.RaiseAndSetIfChanged(ref _prePopulatedTaskId, value);
        }

        private VersionControlStatusEntry? _selectedUnstagedEntry;
        /// <summary>
        /// Gates the include, undo, mask and diff commands, but include, undo and mask act on
        /// SelectedUnstagedEntries, the multi-selection list.
        /// </summary>
        public VersionControlStatusEntry? SelectedUnstagedEntry
        {
            get => _selectedUnstagedEntry;
            set => this.RaiseAndSetIfChanged(ref _selectedUnstagedEntry, value);
        }
        private VersionControlStatusEntry? _selectedStagedEntry;
        public VersionControlStatusEntry? SelectedStagedEntry
        {
            get => _selectedStagedEntry;
            set => this.RaiseAndSetIfChanged(ref _selectedStagedEntry, value);
        }
        /// <summary>
        /// Plain lists filled by the view with the current multi-selection. Readers keep only
        /// VersionControlStatusEntry items through OfType. Changes here raise no notifications, so
        /// command availability follows the single-selection properties instead.
        /// </summary>
        public List<object> SelectedUnstagedEntries { get; } = [];
        public List<object> SelectedStagedEntries { get; } = [];

        public ReactiveCommand<Unit, Unit> IncludeSelectedCommand { get; }
        public ReactiveCommand<Unit, Unit> IncludeAllCommand { get; }
        public ReactiveCommand<Unit, Unit> ExcludeSelectedCommand { get; }
        public ReactiveCommand<Unit, Unit> ExcludeAllCommand { get; }
        public ReactiveCommand<Unit, Unit> CheckInCommand { get; }
        public ReactiveCommand<Unit, Unit> UndoSelectedUnstagedCommand { get; }
        public ReactiveCommand<Unit, Unit> MaskSelectedCommand { get; }
        public ReactiveCommand<Unit, Unit> ViewDiffCommand { get; }
        public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
        public ReactiveCommand<Unit, Unit> ClearUnstagedFilterCommand { get; }
        public ReactiveCommand<Unit, Unit> ClearStagedFilterCommand { get; }

        /// <summary>
        /// Stores the services, builds one filter/sort/bind pipeline per cache, creates the
        /// commands with their can-execute observables, and creates the stopped debounce timer. It
        /// does no loading; the first Initialize call does that.
        /// </summary>
        public VersionControlTfsPendingChangesViewModel(
            IVersionControlSessionService versionControlSessionService,
            IWorkspaceService workspaceService,
            IEventAggregatorService eventAggregatorService,
            IVisualizerService visualizerService,
            IViewModelFactory viewModelFactory,
            IBasketService basketService,
            IRecentlyUsedTasksService? recentlyUsedTasksService = null,
            IActivityService? activityService = null) : base()
        {
            // The six required services throw on null; the recently-used-tasks and activity
            // services may stay null.
            ArgumentNullException.ThrowIfNull(versionControlSessionService);
            ArgumentNullException.ThrowIfNull(workspaceService);
            ArgumentNullException.ThrowIfNull(eventAggregatorService);
            ArgumentNullException.ThrowIfNull(visualizerService);
            ArgumentNullException.ThrowIfNull(viewModelFactory);
            ArgumentNullException.ThrowIfNull(basketService);

            _versionControlSessionService = versionControlSessionService;
            _workspaceService = workspaceService;
            _eventAggregatorService = eventAggregatorService;
            _visualizerService = visualizerService;
            _viewModelFactory = viewModelFactory;
            _basketService = basketService;
            _recentlyUsedTasksService = recentlyUsedTasksService;
            _activityService = activityService;

            Title = "TFS Pending Changes";

            // Turns basket collection changes into Unit signals. StartWith emits once at
            // subscription, so each filter observable produces a predicate straight away instead
            // of waiting for the first basket change. Each of the two filter pipelines subscribes
            // separately and attaches its own handler.
            var basketChanged = Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => _basketService.BasketModel.BasketCollection.CollectionChanged += h,
                h => _basketService.BasketModel.BasketCollection.CollectionChanged -= h)
                .Select(_ => Unit.Default)
                .StartWith(Unit.Default);

            // Any of the three triggers rebuilds the predicate from the current property values,
            // so the result always reflects both the text and the basket checkbox. Typing "src/a"
            // quickly rebuilds it once, 300 ms after the last keystroke.
            var unstagedFilterWhen = Observable.Merge(
                this.WhenAnyValue(x => x.UnstagedFilter).Throttle(TimeSpan.FromMilliseconds(300)).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.UnstagedShowOnlyBasketItems).Select(_ => Unit.Default),
                basketChanged)
                .Select(_ => CreateCombinedFilterPredicate(UnstagedFilter, UnstagedShowOnlyBasketItems));

            // A new comparer is built on each change of the sort option, and SortAndBind re-sorts
            // the bound list with it.
            var sortObservable = this.WhenAnyValue(x => x.UnstagedSortOption)
                .Select(CreateSortComparer);

            // Filter re-evaluates every cached item whenever a new predicate arrives. ObserveOn
            // moves the changes to the main thread before SortAndBind touches the bound
            // collection.
            _unstagedSourceCache.Connect()
                .Filter(unstagedFilterWhen)
                .ObserveOn(RxApp.MainThreadScheduler)
                .SortAndBind(out _unstagedEntries, sortObservable)
                .Subscribe();

            // Mirrors the unstaged pipeline for the staged list, with its own filter text, basket
            // checkbox and sort option.
            var stagedFilterWhen = Observable.Merge(
                this.WhenAnyValue(x => x.StagedFilter).Throttle(TimeSpan.FromMilliseconds(300)).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.StagedShowOnlyBasketItems).Select(_ => Unit.Default),
                basketChanged)
                .Select(_ => CreateCombinedFilterPredicate(StagedFilter, StagedShowOnlyBasketItems));

            var stagedSortObservable = this.WhenAnyValue(x => x.StagedSortOption)
                .Select(CreateSortComparer);

            _stagedSourceCache.Connect()
                .Filter(stagedFilterWhen)
                .ObserveOn(RxApp.MainThreadScheduler)
                .SortAndBind(out _stagedEntries, stagedSortObservable)
                .Subscribe();

            // Command can execute if SelectedUnstagedEntry is not null
            var canIncludeSelected = this.WhenAnyValue(x => x.SelectedUnstagedEntry)
                .Select(entry => entry is not null);

            // false makes IncludeAsync act on the multi-selection rather than on every visible
            // entry.
            IncludeSelectedCommand = ReactiveCommand.CreateFromTask(() => IncludeAsync(false), canIncludeSelected);

            // Command can execute if there are unstaged entries
            var canIncludeAll = this.WhenAnyValue(x => x.UnstagedEntries.Count, count => count > 0);

            // Because UnstagedEntries is filtered, a filter that hides every entry disables
            // Include All even when unstaged changes exist.
            IncludeAllCommand = ReactiveCommand.CreateFromTask(() => IncludeAsync(true), canIncludeAll);

            // Command can execute if SelectedStagedEntry is not null
            var canExcludeSelected = this.WhenAnyValue(x => x.SelectedStagedEntry)
                .Select(entry => entry is not null);

            ExcludeSelectedCommand = ReactiveCommand.CreateFromTask(() => ExcludeAsync(false), canExcludeSelected);

            // Command can execute if there are staged entries
            var canExcludeAll = this.WhenAnyValue(x => x.StagedEntries.Count, count => count > 0);

            ExcludeAllCommand = ReactiveCommand.CreateFromTask(() => ExcludeAsync(true), canExcludeAll);

            // Command can execute if there are staged entries
            var canCheckIn = this.WhenAnyValue(x => x.StagedEntries.Count, count => count > 0);

            // Check-in is gated on the filtered staged count, so a staged filter that matches
            // nothing also disables it.
            CheckInCommand = ReactiveCommand.CreateFromTask(CheckInAsync, canCheckIn);

            // Command can execute if SelectedUnstagedEntry is not null
            var canUndoSelectedUnstaged = this.WhenAnyValue(x => x.SelectedUnstagedEntry)
                .Select(entry => entry is not null);

            UndoSelectedUnstagedCommand = ReactiveCommand.CreateFromTask(UndoSelectedUnstagedAsync, canUndoSelectedUnstaged);

            // Mask can execute if the selected item is not .tfignore
            var canMaskSelected = this.WhenAnyValue(x => x.SelectedUnstagedEntry)
                .Select(entry => entry is not null && !entry.FilePath.Equals(".tfignore", StringComparison.OrdinalIgnoreCase));

            // Masking writes .tfignore, so selecting .tfignore itself disables the command.
            MaskSelectedCommand = ReactiveCommand.CreateFromTask(MaskSelectedAsync, canMaskSelected);

            // Command can execute if SelectedUnstagedEntry or SelectedStagedEntry is not null
            var canViewDiff = this
                .WhenAnyValue(
                    x => x.SelectedStagedEntry,
                    x => x.SelectedUnstagedEntry)
                .Select(tuple => tuple.Item1 is not null || tuple.Item2 is not null);

            // Enabled when either list has a selection; ViewDiffAsync prefers the staged one.
            ViewDiffCommand = ReactiveCommand.CreateFromTask(ViewDiffAsync, canViewDiff);

            // No can-execute gate; RefreshPendingChangesAsync returns at once when there is no TFS
            // session.
            RefreshCommand = ReactiveCommand.CreateFromTask(RefreshPendingChangesAsync);

            ClearUnstagedFilterCommand = ReactiveCommand.Create(() => { UnstagedFilter = string.Empty; });
            ClearStagedFilterCommand = ReactiveCommand.Create(() => { StagedFilter = string.Empty; });

            // Due time and period are both infinite, so the callback never fires until
            // ScheduleDebouncedRefresh sets a due time.
            _debounceTimer = new Timer(OnDebounceTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Builds a text-only predicate. Blank or whitespace text matches everything, and both
        /// sides are lowercased, so "SRC" matches "src/App.cs".
        /// </summary>
        private Func<VersionControlStatusEntry, bool> CreateFilterPredicate(string? filterText)
        {
            if (string.IsNullOrWhiteSpace(filterText))
            {
                return _ => true;
            }

            var filter = filterText.ToLowerInvariant();
            return entry => entry.FilePath.ToLowerInvariant().Contains(filter);
        }

        /// <summary>
        /// Picks one of four predicates so unused checks cost nothing. With no text and no basket
        /// flag everything passes; with text "app" and the flag set, "components/Foo/App.cs" passes
        /// only if Foo holds App.cs in the basket.
        /// </summary>
        private Func<VersionControlStatusEntry, bool> CreateCombinedFilterPredicate(string? filterText, bool onlyBasket)
        {
            var textFilter = string.IsNullOrWhiteSpace(filterText) ? null : filterText.ToLowerInvariant();

            if (textFilter is null && !onlyBasket)
            {
                return _ => true;
            }

            if (textFilter is null)
            {
                return e => IsFilePathInBasket(e.FilePath);
            }

            if (!onlyBasket)
            {
                return e => e.FilePath.ToLowerInvariant().Contains(textFilter);
            }

            return e => e.FilePath.ToLowerInvariant().Contains(textFilter) && IsFilePathInBasket(e.FilePath);
        }

        /// <summary>
        /// Maps a workspace-relative path to a component name and the rest of the path. For
        /// example, "components\Foo\bar.cs" is normalized to "components/Foo/bar.cs", which leaves
        /// "Foo/bar.cs", so the slash index is 3, the name is "Foo" and the rest is "bar.cs".
        /// Anything outside components/ is not in the basket.
        /// </summary>
        private bool IsFilePathInBasket(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            var normalized = filePath.Replace('\\', '/');

            if (!normalized.StartsWith("components/", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Deeper paths keep their inner slashes: "components/Foo/sub/a.cs" yields the name
            // "Foo" and "sub/a.cs".
            var afterComponents = normalized["components/".Length..];
            var slashIdx = afterComponents.IndexOf('/');
            // Rejects an empty component name ("components//a.cs", index 0), a missing slash (-1)
            // and a trailing slash with no file ("components/Foo/").
            if (slashIdx <= 0 || slashIdx >= afterComponents.Length - 1)
            {
                return false;
            }

            var name = afterComponents[..slashIdx];
            var fileNameOnly = afterComponents[(slashIdx + 1)..];

            return _basketService.IsComponentInBasket(name, fileNameOnly);
        }

        /// <summary>
        /// Sorts by path or by FileStatus in either direction; status sorting follows the enum's
        /// ordering, and any unlisted option falls back to path ascending.
        /// </summary>
        private IComparer<VersionControlStatusEntry> CreateSortComparer(SortOption sortOption)
        {
            return sortOption switch
            {
                SortOption.FilePathAsc => SortExpressionComparer<VersionControlStatusEntry>.Ascending(x => x.FilePath),
                SortOption.FilePathDesc => SortExpressionComparer<VersionControlStatusEntry>.Descending(x => x.FilePath),
                SortOption.StatusAsc => SortExpressionComparer<VersionControlStatusEntry>.Ascending(x => x.FileStatus),
                SortOption.StatusDesc => SortExpressionComparer<VersionControlStatusEntry>.Descending(x => x.FileStatus),
                _ => SortExpressionComparer<VersionControlStatusEntry>.Ascending(x => x.FilePath)
            };
        }

        /// <summary>
        /// The first call runs base initialization, shows a busy overlay, starts the watcher and
        /// loads the lists when a valid TFS session exists, and always subscribes to events. Later
        /// calls only refresh. The watcher is created only on the first call, so a session that
        /// becomes valid later gets event-driven and re-activation refreshes but no watcher.
        /// </summary>
        public override async Task Initialize()
        {
            if (IsInitialized)
            {
                // Re-activation path: the user returned to the tab. Pending changes is a
                // point-in-time snapshot, so if we're still connected, refresh it to reflect
                // any in-app or FS-watcher-suppressed work that happened while we were away.
                try
                {
                    if (_versionControlSessionService?.CurrentVersionControlSession is TfsVersionControlSession tfs && tfs.IsValid)
                    {
                        await RefreshPendingChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "VersionControlTfsPendingChangesViewModel::Initialize re-activation refresh");
                }

                return;
            }

            // Runs only on the first call; IsInitialized short-circuits every later one above.
            await base.Initialize();

            try
            {
                BeginBusyOperation("Loading...");

                if (_versionControlSessionService?.CurrentVersionControlSession is TfsVersionControlSession tfs && tfs.IsValid)
                {
                    SetupFileSystemWatcher();
                    await RefreshPendingChangesAsync();
                }

                // Subscribes even without a session, so version control events can still trigger
                // refreshes later.
                _eventAggregatorService.Subscribe(this);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "VersionControlTfsPendingChangesViewModel::Initialize");
            }
            finally
            {
                // Ends the busy overlay even when setup or loading throws.
                EndBusyOperation();
            }
        }

        /// <summary>
        /// Only these three event types schedule a refresh; all others are ignored. While a command
        /// is running, events are dropped rather than queued, because the command refreshes itself
        /// when it finishes.
        /// </summary>
        public void Handle(VersionControlEvent message)
        {
            if (_suppressEventRefresh) return;

            switch (message.EventType)
            {
                case VersionControlEventType.PendingChangesUpdated:
                case VersionControlEventType.ChangesetUpdated:
                case VersionControlEventType.WorkspaceMapped:
                    ScheduleDebouncedRefresh();
                    break;
            }
        }

        /// <summary>
        /// Pends the chosen unstaged entries into the TFS session under a modal progress dialog,
        /// then refreshes the lists. Cancellation ends quietly with no refresh. A failure shows the
        /// whole exception chain and skips the refresh. Anything else that escapes is logged by the
        /// outer catch.
        /// </summary>
        private async Task IncludeAsync(bool all)
        {
            try
            {
                IVersionControlSession? currentSession = _versionControlSessionService.CurrentVersionControlSession;
                if (currentSession is not TfsVersionControlSession tfs)
                {
                    _log.LogWarning("IncludeAsync: CurrentVersionControlSession is not TfsVersionControlSession, returning");
                    return;
                }

                // all=true takes the visible, filtered UnstagedEntries, not every unstaged change
                // in the workspace; all=false takes the multi-selection.
                var entriesToInclude = all
                    ? UnstagedEntries.ToList()
                    : SelectedUnstagedEntries.OfType<VersionControlStatusEntry>().ToList();

                _log.LogInformation("User clicked Include button for {FileCount} files (all={All})", entriesToInclude.Count, all);

                if (entriesToInclude.Count > 0)
                {
                    // Indeterminate progress with one anonymous task; TaskCompleted later marks
                    // that task done.
                    var progress = new ProgressViewModel("Including Changes")
                    {
                        IsIndeterminate = true,
                        Status = $"Including {entriesToInclude.Count} file(s)...",
                    };
                    progress.AddAnonymousTask(1);
                    BeginInAppOperation();
                    // Not awaited yet, so the pend runs while the dialog is open and the dialog
                    // can cancel it through progress.CancellationToken.
                    var dialogTask = _visualizerService.ShowDialog(progress);

                    Exception? pendException = null;
                    bool cancelled = false;
                    try
                    {
                        // Each relative path is joined onto the workspace root, so "src/a.cs"
                        // under the workspace root becomes an absolute path, and each file's
                        // status chooses the operation string.
                        var requests = entriesToInclude
                            .Select(item => new TfsVersionControlSession.PendChangeRequest(
                                Path.Combine(tfs.LocalWorkspacePath, item.FilePath),
                                MapFileStatusToOperation(item.FileStatus)))
                            .ToArray();

                        await tfs.PendChanges(requests, progress.CancellationToken);
                        _log.LogInformation("PendChanges completed, refreshing pending changes list");
                    }
                    catch (OperationCanceledException)
                    {
                        _log.LogInformation("Include cancelled by user");
                        cancelled = true;
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "Failed to pend changes in TFS");
                        pendException = ex;
                    }
                    finally
                    {
                        // TaskCompleted runs on the UI thread. It sits in finally together with
                        // EndInAppOperation so that an error or a cancellation leaves neither the
                        // progress task open nor refreshes suppressed.
                        await Dispatcher.UIThread.InvokeAsync(() => progress.TaskCompleted());
                        EndInAppOperation();
                    }

                    // Waits for the dialog to finish before showing errors or refreshing, so the
                    // two dialogs never overlap.
                    await dialogTask;

                    if (cancelled)
                    {
                        return;
                    }

                    if (pendException is not null)
                    {
                        // Inner exceptions often carry the real server error, so the whole chain
                        // is shown instead of the top message alone.
                        var message = BuildDetailedExceptionMessage(pendException);
                        await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to pend changes:\n\n{message}")
                            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    }
                    else
                    {
                        // Refresh to show updated pending changes (outside progress dialog)
                        await RefreshPendingChangesAsync();
                    }
                }
                else
                {
                    _log.LogWarning("IncludeAsync: No items to include (count=0)");
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the pend itself, such as showing the dialogs or
                // refreshing, so the command never faults.
                _log.LogError(ex, "Failed to include items (outer catch)");
            }
        }

        /// <summary>
        /// Add, Edit and Delete map to their own names; every other status, including Branch,
        /// Rename and any staged variant, becomes "edit".
        /// </summary>
        private static string MapFileStatusToOperation(VersionControlFileStatus status)
        {
            // VCFS_Add(128) - Add
            // VCFS_Edit(256) - Edit
            // VCFS_Delete(512) - Delete
            // VCFS_Rename(1024) - Edit
            // VCFS_Branch(2048) - Edit (branches are like edits)

            return status switch
            {
                VersionControlFileStatus.Add => "add",
                VersionControlFileStatus.Edit => "edit",
                VersionControlFileStatus.Delete => "delete",
                VersionControlFileStatus.Branch => "edit",
                VersionControlFileStatus.Rename => "edit",
                _ => "edit"
            };
        }

        /// <summary>
        /// Undoes the pending changes of the chosen staged entries under a progress dialog,
        /// following the same order as IncludeAsync. On failure it shows only the top-level
        /// exception message.
        /// </summary>
        private async Task ExcludeAsync(bool all)
        {
            try
            {
                IVersionControlSession? currentSession = _versionControlSessionService.CurrentVersionControlSession;
                if (currentSession is not TfsVersionControlSession tfs)
                {
                    return;
                }

                // all=true takes only the visible, filtered staged entries; all=false takes the
                // multi-selection.
                var entriesToExclude = all
                    ? StagedEntries.ToList()
                    : SelectedStagedEntries.OfType<VersionControlStatusEntry>().ToList();

                if (entriesToExclude.Count > 0)
                {
                    // Convert relative paths to absolute paths
                    var filePaths = entriesToExclude
                        .Select(item => Path.Combine(tfs.LocalWorkspacePath, item.FilePath))
                        .ToArray();

                    var progress = new ProgressViewModel("Excluding Changes")
                    {
                        IsIndeterminate = true,
                        Status = $"Excluding {entriesToExclude.Count} file(s)...",
                    };
                    progress.AddAnonymousTask(1);
                    BeginInAppOperation();
                    var dialogTask = _visualizerService.ShowDialog(progress);

                    Exception? undoException = null;
                    bool cancelled = false;
                    try
                    {
                        // Receives absolute paths built the same way as in IncludeAsync; the
                        // dialog's token allows cancellation.
                        await tfs.UndoPendingChanges(filePaths, progress.CancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        _log.LogInformation("Exclude cancelled by user");
                        cancelled = true;
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "Failed to undo pending changes in TFS");
                        undoException = ex;
                    }
                    finally
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => progress.TaskCompleted());
                        EndInAppOperation();
                    }

                    // Runs after TaskCompleted and EndInAppOperation so the progress dialog has
                    // finished before any error box or refresh.
                    await dialogTask;

                    if (cancelled)
                    {
                        return;
                    }

                    if (undoException is not null)
                    {
                        await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to undo pending changes:\n\n{undoException.Message}")
                            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    }
                    else
                    {
                        // Refresh to show updated pending changes (outside progress dialog)
                        await RefreshPendingChangesAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to exclude items");
            }
        }

        /// <summary>
        /// Opens the modal check-in dialog with refreshes suppressed for its whole lifetime, then
        /// reloads the lists whether or not the user committed. Exceptions from creating or
        /// initializing the dialog's view model are not caught here; only the finally runs, and
        /// they reach the command.
        /// </summary>
        private async Task CheckInAsync()
        {
            BeginInAppOperation();
            try
            {
            // Create a new check-in dialog ViewModel
            var checkInViewModel = _viewModelFactory.CreateViewModel<VersionControlTfsCheckInViewModel>();

            // Initialize it
            await checkInViewModel.Initialize();

            // Pre-populate TaskId if available
            if (!string.IsNullOrWhiteSpace(PrePopulatedTaskId))
            {
                // Overrides whatever TaskId the dialog's Initialize set; it is skipped when blank
                // so an empty value never clears it.
                checkInViewModel.TaskId = PrePopulatedTaskId;
            }

            // Show the dialog
            try
            {
                // The view wraps the view model, and DialogResult is read from that view model
                // after the modal closes.
                var dialog = new VersionControlTfsCheckInView(checkInViewModel);
                await dialog.ShowDialog(WindowHelper.Instance.MainWindow);

                // Check if the user actually committed
                if (checkInViewModel.DialogResult == DialogResult.OK)
                {
                    _log.LogInformation("Check-in completed successfully");
                    // Refresh pending changes only if the user committed
                    IsBusy = true;
                    try
                    {
                        await RefreshPendingChangesAsync();
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
                else
                {
                    _log.LogInformation("Check-in cancelled by user");
                    // Still refresh to ensure UI is up to date with current state
                    await RefreshPendingChangesAsync();
                }
            }
            catch (Exception ex)
            {
                // Failures while showing the dialog or refreshing are reported in a message box
                // and are not rethrown.
                _log.LogError(ex, "Failed to show check-in dialog");
                await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to show check-in dialog:\n\n{ex.Message}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            }
            finally
            {
                EndInAppOperation();
            }
        }

        /// <summary>
        /// Splits the selection by status. Entries other than Add are reverted in the session. Add
        /// entries are local-only, so the user is asked whether to delete them or add them to
        /// .tfignore. For example, a selection of "a.cs" (Edit) and "new.txt" (Add) reverts a.cs
        /// and asks about new.txt. Cancellation skips the final refresh.
        /// </summary>
        private async Task UndoSelectedUnstagedAsync()
        {
            BeginInAppOperation();
            try
            {
            // Requires both a single selection and a non-empty multi-selection; the can-execute
            // gate checks only the first.
            if (SelectedUnstagedEntry is null || SelectedUnstagedEntries.Count == 0)
            {
                return;
            }

            var currentSession = _versionControlSessionService.CurrentVersionControlSession;
            if (currentSession is not TfsVersionControlSession tfs)
            {
                return;
            }

            var entries = SelectedUnstagedEntries.OfType<VersionControlStatusEntry>().ToList();

            // Everything except Add exists on the server, so its local copy can be restored.
            string[] serverTrackedFiles = entries
                .Where(e => e.FileStatus != VersionControlFileStatus.Add)
                .Select(s => Path.Combine(tfs.LocalWorkspacePath, s.FilePath))
                .ToArray();

            var untrackedFiles = entries
                .Where(e => e.FileStatus == VersionControlFileStatus.Add)
                .ToList();

            // The token from the busy overlay lets the user cancel the revert.
            var cancellationToken = BeginBusyOperation("Undoing changes...");

            if (serverTrackedFiles.Length > 0)
            {
                try
                {
                    await tfs.RevertFileChanges(serverTrackedFiles, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer catch logs it as a cancellation and the final refresh
                    // is skipped.
                    throw;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to undo/restore {Count} files", serverTrackedFiles.Length);
                    // A revert failure is shown but does not stop handling of the untracked files.
                    await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to undo changes:\n\n{ex.Message}")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                }
            }

            if (untrackedFiles.Count > 0)
            {
                // Ends the busy overlay before the modal dialog so the overlay doesn't sit over
                // the user's choice.
                EndBusyOperation();

                var untrackedFilePaths = untrackedFiles.Select(f => f.FilePath).ToList();
                var dialog = new UntrackedFilesDialog(untrackedFilePaths);
                await dialog.ShowDialog(WindowHelper.Instance.MainWindow);

                cancellationToken = BeginBusyOperation("Processing untracked files...");

                // Only the results "Delete" and "Mask" act; any other result leaves the untracked
                // files untouched.
                if (dialog.Result == "Delete")
                {
                    foreach (var entry in untrackedFiles)
                    {
                        // Each file has its own try, so one locked file doesn't stop the others,
                        // and files that are already gone are skipped.
                        try
                        {
                            var fullPath = Path.Combine(tfs.LocalWorkspacePath, entry.FilePath);
                            if (File.Exists(fullPath))
                            {
                                File.Delete(fullPath);
                                _log.LogInformation("Deleted untracked file: {FilePath}", entry.FilePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.LogError(ex, "Failed to delete untracked file: {FilePath}", entry.FilePath);
                        }
                    }
                }
                else if (dialog.Result == "Mask")
                {
                    await AddToTfIgnoreAsync(tfs, untrackedFiles);
                }

            }

            // Ends the second busy operation before the reload; the finally also ends it on the
            // paths that skip this.
            EndBusyOperation();

            // Reloads so reverted, deleted or newly ignored files leave the lists.
            await RefreshPendingChangesAsync();

            }
            catch (OperationCanceledException)
            {
                _log.LogInformation("Undo unstaged cancelled by user");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to undo unstaged items");
            }
            finally
            {
                // Runs on every exit, including the early returns, so refresh suppression is
                // always lifted.
                EndBusyOperation();
                EndInAppOperation();
            }
        }

        /// <summary>
        /// Offers the entries' paths as new .tfignore lines in an editor dialog and writes the file
        /// only when the user saves. Paths use forward slashes, and blanks and .tfignore itself are
        /// dropped. Lines already in the file are not offered again. Errors are shown in a message
        /// box rather than thrown.
        /// </summary>
        private static async Task AddToTfIgnoreAsync(TfsVersionControlSession tfs, List<VersionControlStatusEntry> entries)
        {
            try
            {
                var tfIgnorePath = Path.Combine(tfs.LocalWorkspacePath, ".tfignore");
                var linesToAdd = entries
                    .Select(e => e.FilePath.Replace("\\", "/"))
                    .Where(p => !string.IsNullOrWhiteSpace(p) && !p.Equals(".tfignore", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Nothing left to add, for example when the only selected path was .tfignore, so
                // no dialog opens.
                if (linesToAdd.Count == 0)
                {
                    return;
                }

                // Read existing content to pre-fill the editor
                string existingContent = File.Exists(tfIgnorePath)
                    ? await File.ReadAllTextAsync(tfIgnorePath)
                    : string.Empty;

                // Filter out lines that already exist (case-insensitive, trimmed comparison)
                var existingLines = new HashSet<string>(
                    existingContent.Split('\n').Select(l => l.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                var newLines = linesToAdd.Where(l => !existingLines.Contains(l)).ToList();

                if (newLines.Count == 0)
                {
                    _log.LogInformation("All selected files are already in .tfignore");
                    return;
                }

                // The editor receives the existing text and the new lines separately; what it
                // finally saves is its own Content.
                var dialog = new TfIgnoreEditorDialog(existingContent, newLines);
                await dialog.ShowDialog(WindowHelper.Instance.MainWindow);

                if (dialog.Saved)
                {
                    // Overwrites the whole file with the edited text, so removals the user makes
                    // in the editor also take effect.
                    await File.WriteAllTextAsync(tfIgnorePath, dialog.Content);
                    _log.LogInformation("Saved .tfignore with user edits");
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to update .tfignore");
                await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to update .tfignore:\n\n{ex.Message}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
        }

        /// <summary>
        /// Adds the selected unstaged entries to .tfignore through the editor dialog, then reloads
        /// the lists. .tfignore itself is never offered, and an empty remainder returns without
        /// opening the dialog.
        /// </summary>
        private async Task MaskSelectedAsync()
        {
            BeginInAppOperation();
            try
            {
            if (SelectedUnstagedEntry is null || SelectedUnstagedEntries.Count == 0)
            {
                return;
            }

            var currentSession = _versionControlSessionService.CurrentVersionControlSession;
            if (currentSession is not TfsVersionControlSession tfs)
            {
                return;
            }

            var entries = SelectedUnstagedEntries.OfType<VersionControlStatusEntry>()
                .Where(e => !e.FilePath.Equals(".tfignore", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (entries.Count == 0)
            {
                return;
            }

            // Set only after the early returns have passed; the finally clears it on every exit.
            IsBusy = true;
            await AddToTfIgnoreAsync(tfs, entries);
            // Reloads even when the user didn't save, since the editor result isn't surfaced here.
            await RefreshPendingChangesAsync();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to mask files");
            }
            finally
            {
                IsBusy = false;
                EndInAppOperation();
            }
        }

        /// <summary>
        /// Asks the session for a diff of the selected file and opens the text in a new tab. An
        /// empty or whitespace-only diff shows an information box instead. Cancelling the busy
        /// operation ends quietly, and other errors are shown in a message box.
        /// </summary>
        private async Task ViewDiffAsync()
        {
            try
            {
                var currentSession = _versionControlSessionService.CurrentVersionControlSession;
                if (currentSession is not TfsVersionControlSession tfs)
                {
                    return;
                }

                // Prefer showing diff from staged (pending), then unstaged selection
                var selectedEntry = SelectedStagedEntry ?? SelectedUnstagedEntry;
                if (selectedEntry is null)
                {
                    return;
                }

                _log.LogInformation("Showing diff for file: {FilePath}", selectedEntry.FilePath);

                var cancellationToken = BeginBusyOperation("Loading diff...");
                try
                {
                    // Passes the relative FilePath as stored in the entry, unlike the commands
                    // that build absolute paths.
                    var diff = await tfs.Diff(selectedEntry.FilePath, true, cancellationToken);

                    if (string.IsNullOrWhiteSpace(diff))
                    {
                        _log.LogInformation("No differences found for file: {FilePath}", selectedEntry.FilePath);
                        await MessageBoxHelper.GetInformationMessageBox("No Changes", $"No differences found for:\n\n{selectedEntry.FilePath}")
                            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                        return;
                    }

                    // Create a viewer for the diff
                    var fileName = Path.GetFileName(selectedEntry.FilePath) + ".diff";
                    var diffViewModel = new VersionControlDiffViewModel(
                        diff,
                        fileName);

                    // Open in a new tab
                    _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffViewModel));
                    _log.LogInformation("Opened diff tab for file: {FilePath}", selectedEntry.FilePath);
                }
                catch (OperationCanceledException)
                {
                    _log.LogInformation("ViewDiff cancelled by user");
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to show diff for file");
                    await MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to show diff:\n\n{ex.Message}")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                }
                finally
                {
                    EndBusyOperation();
                }
            }
            catch (Exception ex)
            {
                // Logs anything the inner handlers let through, so the command never faults.
                _log.LogError(ex, "ViewDiffAsync failed");
                EndBusyOperation();
            }
        }

        /// <summary>
        /// Watches the workspace service's project directory, not the session's LocalWorkspacePath,
        /// recursively for name, directory and last-write changes. If the directory is missing it
        /// returns with the watcher still null. If setup throws, the partly built watcher is
        /// disposed and the field is left null, so every later null check skips it.
        /// </summary>
        private void SetupFileSystemWatcher()
        {
            var workspacePath = _workspaceService.Current?.ProjectDirectory?.FullName;
            if (string.IsNullOrEmpty(workspacePath) || !Directory.Exists(workspacePath))
            {
                _log.LogWarning("Skipping FileSystemWatcher setup: workspace directory not available");
                return;
            }

            try
            {
                _fileSystemWatcher = new FileSystemWatcher
                {
                    Path = workspacePath,
                    // Subdirectories are watched but the event handler skips $tf/ paths.
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                };

                _fileSystemWatcher.Created += OnFileSystemChanged;
                _fileSystemWatcher.Changed += OnFileSystemChanged;
                _fileSystemWatcher.Deleted += OnFileSystemChanged;
                _fileSystemWatcher.Renamed += OnFileSystemChanged;

                // Enabled last, after all four handlers are attached, so no early event is missed.
                _fileSystemWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to start FileSystemWatcher on {Path}", workspacePath);
                _fileSystemWatcher?.Dispose();
                _fileSystemWatcher = null;
            }
        }
        /// <summary>
        /// Ignores changes inside or naming a $tf folder under either separator, and schedules a
        /// debounced refresh for anything else. Runs on watcher threads. For a rename only the new
        /// path is checked.
        /// </summary>
        private void OnFileSystemChanged(object sender, FileSystemEventArgs args)
        {
            var fullPath = args.FullPath;
            if (string.IsNullOrEmpty(fullPath)) return;

            // Skip paths inside or naming a $tf directory
            if (fullPath.Contains($"{Path.DirectorySeparatorChar}$tf{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || fullPath.Contains($"{Path.AltDirectorySeparatorChar}$tf{Path.AltDirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || fullPath.EndsWith($"{Path.DirectorySeparatorChar}$tf", StringComparison.OrdinalIgnoreCase)
                || fullPath.EndsWith($"{Path.AltDirectorySeparatorChar}$tf", StringComparison.OrdinalIgnoreCase)) return;

            ScheduleDebouncedRefresh();
        }

        /// <summary>
        /// Each call moves the due time 500 ms ahead with no period, so the timer fires once after
        /// the last call in a burst.
        /// </summary>
        private void ScheduleDebouncedRefresh()
        {
            // After Close has cancelled the lifetime token, the timer is disposed, so scheduling
            // stops here.
            if (_lifetimeCts.IsCancellationRequested) return;
            _debounceTimer.Change(_debounceInterval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It checks both shutdown and suppression again, since
        /// either may have changed during the 500 ms wait.
        /// </summary>
        private void OnDebounceTick(object? state)
        {
            if (_lifetimeCts.IsCancellationRequested) return;
            if (_suppressEventRefresh) return;
            // Fire-and-forget; errors inside the reload are logged by RefreshPendingChangesAsync
            // itself.
            _ = RefreshPendingChangesAsync();
        }

        /// <summary>
        /// Suppression is a single bool rather than a count, so with overlapping operations the
        /// first EndInAppOperation to run turns refreshes back on.
        /// </summary>
        private void BeginInAppOperation()
        {
            _suppressEventRefresh = true;
            if (_fileSystemWatcher != null)
            {
                // Disabling the watcher discards the command's own file writes instead of
                // buffering them.
                _fileSystemWatcher.EnableRaisingEvents = false;
            }
        }

        /// <summary>
        /// Changes made while suppressed are not replayed, so each command calls
        /// RefreshPendingChangesAsync itself afterwards.
        /// </summary>
        private void EndInAppOperation()
        {
            _suppressEventRefresh = false;
            if (_fileSystemWatcher != null)
            {
                try
                {
                    _fileSystemWatcher.EnableRaisingEvents = true;
                }
                catch (ObjectDisposedException)
                {
                    // Close() ran concurrently; watcher already disposed
                }
            }
        }

        /// <summary>
        /// Replaces both lists with a fresh snapshot from the TFS session and does nothing when
        /// there isn't one. Each call builds its own local lists, so overlapping refreshes don't
        /// share state; the last one to reach the UI thread wins. Cancellation through the lifetime
        /// token or any failure is logged and leaves the lists as they were.
        /// </summary>
        private async Task RefreshPendingChangesAsync()
        {
            var session = _versionControlSessionService.CurrentVersionControlSession;

            if (session is not TfsVersionControlSession tfs)
            {
                return;
            }

            try
            {
                // Filled on the background task and read on the UI thread only after that task has
                // completed.
                var unstagedList = new List<VersionControlStatusEntry>();
                var stagedList = new List<VersionControlStatusEntry>();

                // Query pending changes on a background thread
                await Task.Run(async () =>
                {
                    await foreach (var (changePath, changeType) in tfs.GetFileStatus(
                        [],  // Empty means all pending changes
                        _lifetimeCts.Token).WithCancellation(_lifetimeCts.Token))
                    {
                        // Only the five Staged values count as staged; plain Add, Edit, Delete and
                        // every other status go to the unstaged list. For example, StagedEdit goes
                        // to the staged list and Edit to the unstaged one.
                        var hasStagedFlag = 
                            changeType == VersionControlFileStatus.StagedAdd ||      // ChangeType.Add
                            changeType == VersionControlFileStatus.StagedEdit ||     // ChangeType.Edit
                            changeType == VersionControlFileStatus.StagedDelete ||   // ChangeType.Delete
                            changeType == VersionControlFileStatus.StagedBranch ||   // ChangeType.Branch
                            changeType == VersionControlFileStatus.StagedRename;    // ChangeType.Rename

                        // IsStaged and IsUnStaged are always set as opposites.
                        var entry = new VersionControlStatusEntry(changePath)
                        {
                            FileStatus = changeType,
                            IsStaged = hasStagedFlag,
                            IsUnStaged = !hasStagedFlag
                        };

                        if (hasStagedFlag)
                        {
                            stagedList.Add(entry);
                        }
                        else
                        {
                            unstagedList.Add(entry);
                        }
                    }
                }).ConfigureAwait(false);
                // Update the cache on the UI thread with both collections
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Clear and AddOrUpdate inside one Edit publish a single change set. Without
                    // the Clear, files that stopped being pending would stay in the list.
                    _unstagedSourceCache.Edit(updater =>
                    {
                        updater.Clear();
                        updater.AddOrUpdate(unstagedList);
                    });
                    _stagedSourceCache.Edit(updater =>
                    {
                        updater.Clear();
                        updater.AddOrUpdate(stagedList);
                    });
                });
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RefreshPendingChangesAsync failed");
            }
        }

        /// <summary>
        /// Joins the message of each exception down the InnerException chain. For example, an outer
        /// "A" with inner "B" gives "A\n\n--- Inner Exception ---\nB"; a single exception gives
        /// just its own message.
        /// </summary>
        private static string BuildDetailedExceptionMessage(Exception ex)
        {
            var messages = new List<string>();
            var current = ex;

            while (current is not null)
            {
                messages.Add(current.Message);
                current = current.InnerException;
            }

            return string.Join("\n\n--- Inner Exception ---\n", messages);
        }

        /// <summary>
        /// Tears down in an order that stops new work first: unsubscribe from events, cancel the
        /// lifetime token, dispose the timer, detach and dispose the watcher, then dispose the
        /// caches and the token source. Any error is logged, and base.Close always runs.
        /// </summary>
        public override async Task Close(bool interaction = true)
        {
            try
            {
                _eventAggregatorService.Unsubscribe(this);

                // On a second Close the token source is already disposed, and this catch keeps the
                // teardown going.
                try { _lifetimeCts.Cancel(); } catch (ObjectDisposedException) { }

                _debounceTimer.Dispose();

                if (_fileSystemWatcher != null)
                {
                    // Events are disabled and handlers detached before disposal so that no change
                    // arrives mid-teardown.
                    _fileSystemWatcher.EnableRaisingEvents = false;
                    _fileSystemWatcher.Created -= OnFileSystemChanged;
                    _fileSystemWatcher.Changed -= OnFileSystemChanged;
                    _fileSystemWatcher.Deleted -= OnFileSystemChanged;
                    _fileSystemWatcher.Renamed -= OnFileSystemChanged;
                    _fileSystemWatcher.Dispose();
                    _fileSystemWatcher = null;
                }

                _unstagedSourceCache.Dispose();
                _stagedSourceCache.Dispose();
                // Disposed last, after everything that reads its token has been stopped.
                _lifetimeCts.Dispose();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error disposing resources");
            }

            await base.Close(interaction);
        }
    }
}
