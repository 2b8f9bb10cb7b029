/*
 * Drives a Git "incoming changes" tab that lists the commits waiting on the remote and any merge
 * conflicts in the working tree, and offers fetch, pull, conflict resolution and merge completion
 * or abort. Two DynamicData source caches hold the raw commits and conflicts, and the constructor
 * wires each one through a throttled text filter and a sort comparer into read-only collections
 * the view binds to. UpdateItemsAsync is the single refresh path. It reads merge state, conflicts
 * and incoming commits from the current Git session, and a one-slot semaphore makes sure only one
 * refresh runs at a time. Commands, Initialize and the two event-aggregator handlers all end by
 * calling it. Close unsubscribes, cancels the lifetime token and disposes the caches, after which
 * refreshes and handlers return early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ChangeType = DiffPlex.DiffBuilder.Model.ChangeType;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Both Handle methods start refreshes on the thread pool without awaiting them, so every change to
/// the bound state inside a refresh is marshalled to the UI thread. Commands are enabled or
/// disabled by observables over IsTrackingBranch, the current selections, HasMergePending and
/// HasConflicts.
/// </summary>
[SuppressMessage("ReSharper", "AsyncVoidMethod")]
public class VersionControlGitIncomingViewModel : TabControlViewModelBase,
    IHandle<VersionControlEvent>,
    IHandle<VersionControlBranchEvent>
{
    #region Fields

    /// <summary>
    /// One static logger is shared by every instance of this tab.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Has a single slot so only one UpdateItemsAsync runs at a time. A caller that cannot get the
    /// slot within five seconds skips its refresh instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _updateLocker = new(1, 1);
    /// <summary>
    /// Cancelled in Close. UpdateItemsAsync and both event handlers check it before doing any work,
    /// and its token stops the incoming-commit enumeration.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Set to false only when Initialize reaches the end of its try block. If loading throws or is
    /// cancelled, the flag stays true and the next Initialize call tries the full load again.
    /// </summary>
    private bool _isInitialLoad = true;
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IVisualizerService _visualizerService;

    #endregion

    #region Collections

    /// <summary>
    /// Keyed by CommitId, so adding a commit whose id is already present replaces the existing
    /// entry instead of adding a second row.
    /// </summary>
    private readonly SourceCache<VersionControlCommitEntry, string> _incomingSourceCache = new(x => x.CommitId);
    /// <summary>
    /// Keyed by FilePath, so each file holds at most one conflict entry.
    /// </summary>
    private readonly SourceCache<VersionControlConflict, string> _conflictSourceCache = new(x => x.FilePath);

    /// <summary>
    /// Output of the filter, sort and bind pipeline built in the constructor. It is only changed on
    /// the main-thread scheduler.
    /// </summary>
    private readonly ReadOnlyObservableCollection<VersionControlCommitEntry> _incomingEntries;
    public ReadOnlyObservableCollection<VersionControlCommitEntry> IncomingEntries => _incomingEntries;

    private readonly ReadOnlyObservableCollection<VersionControlConflict> _conflictEntries;
    public ReadOnlyObservableCollection<VersionControlConflict> ConflictEntries => _conflictEntries;

    #endregion

    #region Observable Members

    /// <summary>
    /// An empty or whitespace value shows every commit. Changes take effect only after typing
    /// pauses for 300 ms.
    /// </summary>
    private string _incomingFilter = string.Empty;
    public string IncomingFilter
    {
        get => _incomingFilter;
        set => this.RaiseAndSetIfChanged(ref _incomingFilter, value);
    }

    /// <summary>
    /// Matched against conflict file paths only, with the same 300 ms pause as the incoming filter.
    /// </summary>
    private string _conflictFilter = string.Empty;
    public string ConflictFilter
    {
        get => _conflictFilter;
        set => this.RaiseAndSetIfChanged(ref _conflictFilter, value);
    }

    /// <summary>
    /// Each change picks a new comparer through CreateIncomingSortComparer, and the bound list is
    /// sorted again.
    /// </summary>
    private IncomingSortOption _incomingSortOption;
    public IncomingSortOption IncomingSortOption
    {
        get => _incomingSortOption;
        set => this.RaiseAndSetIfChanged(ref _incomingSortOption, value);
    }

    /// <summary>
    /// Holds every member of IncomingSortOption, in the order returned by Enum.GetValues, for the
    /// sort picker.
    /// </summary>
    public List<IncomingSortOption> SortOptions { get; }

    private VersionControlCommitEntry? _selectedIncomingEntry;
    public VersionControlCommitEntry? SelectedIncomingEntry
    {
        get => _selectedIncomingEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedIncomingEntry, value);
    }

    private VersionControlConflict? _selectedConflictEntry;
    public VersionControlConflict? SelectedConflictEntry
    {
        get => _selectedConflictEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedConflictEntry, value);
    }

    /// <summary>
    /// Typed as object so a multi-select list can bind to it directly.
    /// </summary>
    public ObservableCollection<object> SelectedIncomingEntries { get; }
    /// <summary>
    /// When it holds anything, GetSelectedConflicts uses it instead of SelectedConflictEntry, so
    /// the keep-theirs and keep-ours commands act on the whole selection.
    /// </summary>
    public ObservableCollection<VersionControlConflict> SelectedConflictEntries { get; }

    /// <summary>
    /// Sum of FileCount over the commits loaded by the last refresh. It is set together with the
    /// incoming cache, on the UI thread.
    /// </summary>
    private int _incomingFileCount;
    public int IncomingFileCount
    {
        get => _incomingFileCount;
        set => this.RaiseAndSetIfChanged(ref _incomingFileCount, value);
    }

    /// <summary>
    /// Driven by the conflict cache's total count, not by the filtered view, so conflicts hidden by
    /// the filter still block CompleteMergeCommand.
    /// </summary>
    private bool _hasConflicts;
    public bool HasConflicts
    {
        get => _hasConflicts;
        set => this.RaiseAndSetIfChanged(ref _hasConflicts, value);
    }

    /// <summary>
    /// Set at the start of every refresh. While it is true, incoming commits are not loaded, and it
    /// enables the complete-merge and abort-merge commands.
    /// </summary>
    private bool _hasMergePending;
    public bool HasMergePending
    {
        get => _hasMergePending;
        set => this.RaiseAndSetIfChanged(ref _hasMergePending, value);
    }

    /// <summary>
    /// Copied from the Git session during Initialize and at the end of each refresh. FetchCommand
    /// and PullCommand are enabled only while it is true.
    /// </summary>
    private bool _isTrackingBranch;
    public bool IsTrackingBranch
    {
        get => _isTrackingBranch;
        set => this.RaiseAndSetIfChanged(ref _isTrackingBranch, value);
    }

    private bool _isRefreshing;
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set => this.RaiseAndSetIfChanged(ref _isRefreshing, value);
    }

    #endregion

    #region Commands

    public ReactiveCommand<Unit, Unit> FetchCommand { get; }
    public ReactiveCommand<Unit, Unit> PullCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewSelectedCommitCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowDiffCommand { get; }
    public ReactiveCommand<Unit, Unit> KeepTheirsCommand { get; }
    public ReactiveCommand<Unit, Unit> KeepOursCommand { get; }
    public ReactiveCommand<Unit, Unit> CompleteMergeCommand { get; }
    public ReactiveCommand<Unit, Unit> AbortMergeCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearIncomingFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearConflictFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewConflictDiffCommand { get; }
    public ReactiveCommand<Unit, Unit> MergeConflictCommand { get; }

    #endregion

    #region Methods

    /// <summary>
    /// All three services are required and are checked for null before any field is assigned. The
    /// cache pipelines are built before the commands, and the aggregator subscription is made last,
    /// so an event that arrives right away finds the caches and commands already in place.
    /// </summary>
    public VersionControlGitIncomingViewModel(IVersionControlSessionService versionControlSessionService,
        IEventAggregatorService eventAggregatorService,
        IVisualizerService visualizerService)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService, nameof(versionControlSessionService));
        ArgumentNullException.ThrowIfNull(eventAggregatorService, nameof(eventAggregatorService));
        ArgumentNullException.ThrowIfNull(visualizerService, nameof(visualizerService));

        _versionControlSessionService = versionControlSessionService;
        _eventAggregatorService = eventAggregatorService;
        _visualizerService = visualizerService;

        Title = "Git Incoming";

        SortOptions = Enum.GetValues<IncomingSortOption>().ToList();
        SelectedIncomingEntries = new ObservableCollection<object>();
        SelectedConflictEntries = new ObservableCollection<VersionControlConflict>();
        // Raises a property change for the collection property itself whenever items are added or
        // removed, so bindings that watch the property see selection changes.
        SelectedIncomingEntries.CollectionChanged += (s, e) => this.RaisePropertyChanged(nameof(SelectedIncomingEntries));

        // Throttle emits on a background scheduler. That is why each cache pipeline moves to
        // RxApp.MainThreadScheduler before SortAndBind touches the bound collection.
        var incomingFilterPredicate = this.WhenAnyValue(x => x.IncomingFilter)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .Select(CreateIncomingFilterPredicate);

        var incomingSortComparer = this.WhenAnyValue(x => x.IncomingSortOption)
            .Select(CreateIncomingSortComparer);

        // Each new predicate makes Filter check every cached commit again. Cache edits flow
        // through the same chain, so the bound list always reflects the latest filter and sort
        // together.
        _incomingSourceCache.Connect()
            .Filter(incomingFilterPredicate)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(out _incomingEntries, incomingSortComparer)
            .Subscribe();

        var conflictFilterPredicate = this.WhenAnyValue(x => x.ConflictFilter)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .Select(CreateConflictFilterPredicate);

        // Conflicts have no sort option. They are always listed by file path in ascending order.
        _conflictSourceCache.Connect()
            .Filter(conflictFilterPredicate)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(out _conflictEntries, SortExpressionComparer<VersionControlConflict>.Ascending(x => x.FilePath))
            .Subscribe();

        // For example, two conflicts in the cache make HasConflicts true. After they are resolved,
        // the next refresh clears the cache, the count falls to 0 and HasConflicts turns false.
        _conflictSourceCache.CountChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(count => HasConflicts = count > 0);

        // The name says session, but the gate is only IsTrackingBranch, so fetch and pull stay
        // disabled on branches that have no upstream.
        var sessionReady = this.WhenAnyValue(x => x.IsTrackingBranch);
        FetchCommand = ReactiveCommand.CreateFromTask(FetchAsync, sessionReady);
        PullCommand = ReactiveCommand.CreateFromTask(PullAsync, sessionReady);

        var hasIncomingSelection = this.WhenAnyValue(x => x.SelectedIncomingEntry)
            .Select(entry => entry != null);
        ViewSelectedCommitCommand = ReactiveCommand.CreateFromTask(ViewSelectedCommitAsync, hasIncomingSelection);
        ShowDiffCommand = ReactiveCommand.CreateFromTask(ShowDiffAsync, hasIncomingSelection);

        var hasConflictSelection = this.WhenAnyValue(x => x.SelectedConflictEntry)
            .Select(entry => entry != null);
        KeepTheirsCommand = ReactiveCommand.CreateFromTask(KeepTheirsAsync, hasConflictSelection);
        KeepOursCommand = ReactiveCommand.CreateFromTask(KeepOursAsync, hasConflictSelection);
        ViewConflictDiffCommand = ReactiveCommand.CreateFromTask(ViewConflictDiffAsync, hasConflictSelection);
        MergeConflictCommand = ReactiveCommand.CreateFromTask(MergeConflictAsync, hasConflictSelection);

        // Completing is allowed only when a merge is pending and no conflicts remain. For example,
        // pending with 2 conflicts gives false, and pending with 0 conflicts gives true.
        var canCompleteMerge = this.WhenAnyValue(x => x.HasMergePending, x => x.HasConflicts,
                (mergePending, hasConflicts) => mergePending && !hasConflicts)
            .ObserveOn(RxApp.MainThreadScheduler);
        CompleteMergeCommand = ReactiveCommand.CreateFromTask(CompleteMergeAsync, canCompleteMerge);

        var canAbortMerge = this.WhenAnyValue(x => x.HasMergePending)
            .ObserveOn(RxApp.MainThreadScheduler);
        AbortMergeCommand = ReactiveCommand.CreateFromTask(AbortMergeAsync, canAbortMerge);

        ClearIncomingFilterCommand = ReactiveCommand.Create(() => { IncomingFilter = string.Empty; });
        ClearConflictFilterCommand = ReactiveCommand.Create(() => { ConflictFilter = string.Empty; });

        // Registers both Handle methods with the aggregator. Close removes the registration.
        _eventAggregatorService.Subscribe(this);
    }

    /// <summary>
    /// Lowercases both the filter and each field, which makes the match case-insensitive. A null
    /// field counts as no match. For example, the filter "ABC" matches the message "fix abc parser"
    /// or a commit id containing "abc".
    /// </summary>
    private Func<VersionControlCommitEntry, bool> CreateIncomingFilterPredicate(string filterText)
    {
        if (string.IsNullOrWhiteSpace(filterText))
            return _ => true;

        var filter = filterText.ToLowerInvariant();
        return entry =>
            (entry.ShortMessage?.ToLowerInvariant().Contains(filter) ?? false)
            || (entry.CommitId?.ToLowerInvariant().Contains(filter) ?? false)
            || (entry.Author?.ToLowerInvariant().Contains(filter) ?? false);
    }

    /// <summary>
    /// Same pattern as the incoming filter, applied only to FilePath. A null path never matches a
    /// non-empty filter.
    /// </summary>
    private Func<VersionControlConflict, bool> CreateConflictFilterPredicate(string filterText)
    {
        if (string.IsNullOrWhiteSpace(filterText))
            return _ => true;

        var filter = filterText.ToLowerInvariant();
        return entry => entry.FilePath?.ToLowerInvariant().Contains(filter) ?? false;
    }

    /// <summary>
    /// Author sorts treat a null author as an empty string, so those entries come first in
    /// ascending order. Any value not listed falls back to newest first.
    /// </summary>
    private IComparer<VersionControlCommitEntry> CreateIncomingSortComparer(IncomingSortOption sortOption) =>
        sortOption switch
        {
            IncomingSortOption.DateDesc => SortExpressionComparer<VersionControlCommitEntry>.Descending(x => x.CommitTime),
            IncomingSortOption.DateAsc => SortExpressionComparer<VersionControlCommitEntry>.Ascending(x => x.CommitTime),
            IncomingSortOption.AuthorAsc => SortExpressionComparer<VersionControlCommitEntry>.Ascending(x => x.Author ?? string.Empty),
            IncomingSortOption.AuthorDesc => SortExpressionComparer<VersionControlCommitEntry>.Descending(x => x.Author ?? string.Empty),
            _ => SortExpressionComparer<VersionControlCommitEntry>.Descending(x => x.CommitTime)
        };

    /// <summary>
    /// The base Initialize always runs. The load below runs only until one pass finishes without an
    /// exception.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();

        if (!_isInitialLoad)
            return;

        var ct = BeginBusyOperation("Loading incoming changes...");
        try
        {
            // Without a valid Git session nothing is loaded, yet the flag below is still cleared,
            // so a session that becomes valid later is picked up through events or commands, not
            // through another Initialize.
            if (_versionControlSessionService?.CurrentVersionControlSession is GitVersionControlSession gitSession
                && gitSession.IsValid)
            {
                IsTrackingBranch = gitSession.IsTrackingBranch;

                // Fetching first means the incoming list reflects the remote as it is now rather
                // than the last known remote refs.
                if (IsTrackingBranch)
                {
                    BusyMessage = "Fetching from remote...";
                    await gitSession.Fetch(ct);
                }

                BusyMessage = "Loading incoming changes...";
                await UpdateItemsAsync();
            }

            _isInitialLoad = false;
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("Initial incoming load cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, nameof(VersionControlGitIncomingViewModel) + "::" + nameof(Initialize));
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Returns quietly when the current session is not Git. Otherwise it fetches and then
    /// refreshes. Cancellation is only logged, while any other error is logged and shown in a
    /// dialog over the main window.
    /// </summary>
    private async Task FetchAsync()
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession gitSession)
            return;

        var ct = BeginBusyOperation("Fetching from remote...");
        try
        {
            await gitSession.Fetch(ct);
            BusyMessage = "Updating...";
            await UpdateItemsAsync();

            _log.LogInformation("Fetch completed successfully");
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("Fetch cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to fetch");
            await VersionControlErrorDialog.FromErrorMessage("Fetch Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Pulls and refreshes. The two failure branches also refresh before showing their dialogs, so
    /// a pull that stopped partway still updates the merge-pending flag and the conflict list.
    /// </summary>
    private async Task PullAsync()
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession gitSession)
            return;

        var ct = BeginBusyOperation("Pulling from remote...");
        try
        {
            await gitSession.Pull(ct);
            BusyMessage = "Updating...";
            await UpdateItemsAsync();

            _log.LogInformation("Pull completed successfully");
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("Pull cancelled by user");
        }
        // catch merge conflict
        catch (GitMergeConflictException mergeConflictEx)
        {
            _log.LogWarning(mergeConflictEx, "Pull resulted in merge conflicts");

            // Nested so that a failed refresh is only logged and the user still sees the conflict
            // warning.
            try
            {
                BusyMessage = "Checking for conflicts...";
                await UpdateItemsAsync();
            }
            catch (Exception updateEx)
            {
                _log.LogError(updateEx, "Failed to update items after merge conflict");
            }

            await MessageBoxHelper.GetWarningMessageBox(
                    "Merge Conflicts",
                    "There are merge conflicts that need to be resolved before the merge can be completed.\n\nResolve the conflicts below, then complete the merge.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to pull");

            // A pull that fails may still leave the repository mid-merge, so the lists are
            // refreshed before the error dialog is shown.
            try
            {
                BusyMessage = "Checking for conflicts...";
                await UpdateItemsAsync();
            }
            catch (Exception updateEx)
            {
                _log.LogError(updateEx, "Failed to update items after pull failure");
            }

            await VersionControlErrorDialog.FromErrorMessage("Pull Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Reads the selection once at the start so a selection change during the awaits cannot change
    /// which commit opens. Failures are only logged here, with no dialog.
    /// </summary>
    private async Task ViewSelectedCommitAsync()
    {
        var commit = SelectedIncomingEntry;
        if (commit == null)
            return;

        try
        {
            // Initialized before the tab-open event is published, so the new tab is already
            // populated when it appears.
            var commitDetailsViewModel = new VersionControlCommitDetailsViewModel(commit, _versionControlSessionService);

            await commitDetailsViewModel.Initialize();

            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(commitDetailsViewModel));
            _log.LogInformation("Opened commit details for {CommitId}", commit.ShortCommitId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to view commit details");
        }
    }

    /// <summary>
    /// Builds a unified diff text for the files of the selected incoming commit and opens it in a
    /// new tab. An empty diff shows an information box instead of opening a tab.
    /// </summary>
    private async Task ShowDiffAsync()
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession git)
            return;

        var entry = SelectedIncomingEntry;
        if (entry == null)
            return;

        var ct = BeginBusyOperation("Loading diff...");
        try
        {
            var entries = git.GetEntriesForCommit(entry.CommitId, ct);
            var paths = new List<string>();
            var count = 0;
            await foreach (var e in entries.WithCancellation(ct))
            {
                // The check runs before each add, so at most 21 paths are collected. The count
                // passes 20 only when a 21st entry was read, and the warning below depends on
                // that.
                if (count > 20) break;
                count += 1;
                paths.Add(e.FilePath);
            }

            // Only the collected paths are passed, which limits the size of the diff text for
            // large commits.
            var diff = new StringBuilder(await git.Diff(entry.CommitId, paths.ToArray(), ct));
            if (count > 20)
            {
                diff.AppendLine();
                diff.Append("WARNING: DIFF TRUNCATED TO A MAXIMUM OF 20 FILES");
            }

            // When the warning has been appended the text is never empty, so this box appears only
            // when fewer than 21 files produced no diff text.
            if (string.IsNullOrWhiteSpace(diff.ToString()))
            {
                await MessageBoxHelper.GetInformationMessageBox(
                        "No Changes",
                        $"No differences found for commit:\n\n{entry.ShortCommitId}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            var fileName = $"Commit {entry.ShortCommitId}.diff";
            var diffViewModel = new VersionControlDiffViewModel(diff.ToString(), fileName);
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffViewModel));
            _log.LogInformation("Opened diff for incoming commit: {CommitId}", entry.ShortCommitId);
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("ShowDiff cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to show diff for incoming commit");
            await MessageBoxHelper.GetErrorMessageBox(
                    "Error",
                    $"Failed to show diff:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// The multi-selection takes priority. Otherwise it falls back to the single selected conflict,
    /// and with neither it returns an empty list.
    /// </summary>
    private List<VersionControlConflict> GetSelectedConflicts()
    {
        if (SelectedConflictEntries.Count > 0)
            return SelectedConflictEntries.ToList();
        var single = SelectedConflictEntry;
        return single != null ? [single] : [];
    }

    /// <summary>
    /// Resolves each selected conflict in turn. A failure on one file is recorded and the loop
    /// continues with the next. Cancellation stops the whole loop, skips the refresh and is only
    /// logged. The error dialog is shown after the busy state ends, and it also reports failures
    /// recorded before a cancellation.
    /// </summary>
    private async Task KeepTheirsAsync()
    {
        var conflicts = GetSelectedConflicts();
        if (conflicts.Count == 0)
            return;

        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession git)
            return;

        var ct = BeginBusyOperation(conflicts.Count == 1
            ? "Resolving conflict..."
            : $"Resolving {conflicts.Count} conflicts...");
        var failed = new List<(string FilePath, string Error)>();
        try
        {
            foreach (var conflict in conflicts)
            {
                // Checked before each file, so a cancel takes effect between files rather than
                // only at the next awaited call.
                ct.ThrowIfCancellationRequested();
                try
                {
                    // With no theirs entry, nothing is written and the file is simply marked
                    // resolved with whatever is already on disk.
                    if (conflict.TheirsIndexEntry != null)
                    {
                        await git.ApplyVersionControlIndexEntry(conflict.TheirsIndexEntry, ct);
                    }
                    await git.ResolveConflict(conflict, ct);
                    _log.LogInformation("Resolved conflict for {FilePath} by keeping theirs", conflict.FilePath);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the per-file catch below does not swallow a cancel and keep
                    // looping.
                    throw;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to resolve conflict for {FilePath} (keep theirs)", conflict.FilePath);
                    failed.Add((conflict.FilePath, ex.Message));
                }
            }

            // Runs after the loop even if some files failed, so the conflict list drops every file
            // that was resolved.
            await UpdateItemsAsync();
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("KeepTheirs cancelled by user");
        }
        finally
        {
            EndBusyOperation();
        }

        if (failed.Count > 0)
        {
            // For example, 1 failure out of 3 shows that file and its error, while 2 out of 3
            // gives "Failed to resolve 2 of 3 files".
            var message = failed.Count == 1
                ? $"Failed to resolve {failed[0].FilePath}: {failed[0].Error}"
                : $"Failed to resolve {failed.Count} of {conflicts.Count} files. See log for details.";
            await VersionControlErrorDialog.FromErrorMessage("Resolve Conflict Failed", message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Same flow as KeepTheirsAsync, except that the ours index entry is applied before each
    /// conflict is marked resolved.
    /// </summary>
    private async Task KeepOursAsync()
    {
        var conflicts = GetSelectedConflicts();
        if (conflicts.Count == 0)
            return;

        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession git)
            return;

        var ct = BeginBusyOperation(conflicts.Count == 1
            ? "Resolving conflict..."
            : $"Resolving {conflicts.Count} conflicts...");
        var failed = new List<(string FilePath, string Error)>();
        try
        {
            foreach (var conflict in conflicts)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // With no ours entry, the file on disk is marked resolved as it is.
                    if (conflict.OursIndexEntry != null)
                    {
                        await git.ApplyVersionControlIndexEntry(conflict.OursIndexEntry, ct);
                    }
                    await git.ResolveConflict(conflict, ct);
                    _log.LogInformation("Resolved conflict for {FilePath} by keeping ours", conflict.FilePath);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to resolve conflict for {FilePath} (keep ours)", conflict.FilePath);
                    failed.Add((conflict.FilePath, ex.Message));
                }
            }

            await UpdateItemsAsync();
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("KeepOurs cancelled by user");
        }
        finally
        {
            EndBusyOperation();
        }

        if (failed.Count > 0)
        {
            var message = failed.Count == 1
                ? $"Failed to resolve {failed[0].FilePath}: {failed[0].Error}"
                : $"Failed to resolve {failed.Count} of {conflicts.Count} files. See log for details.";
            await VersionControlErrorDialog.FromErrorMessage("Resolve Conflict Failed", message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Aborts the pending merge and refreshes. The refresh clears HasMergePending, which disables
    /// both merge commands.
    /// </summary>
    private async Task AbortMergeAsync()
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession gitSession)
            return;

        var ct = BeginBusyOperation("Aborting merge...");
        try
        {
            await gitSession.AbortMerge(ct);
            await UpdateItemsAsync();
            _log.LogInformation("Merge aborted successfully");
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("AbortMerge cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to abort merge");
            await VersionControlErrorDialog.FromErrorMessage("Abort Merge Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Commits with the fixed message "Merge completed". The command gate allows this only while a
    /// merge is pending and no conflicts remain.
    /// </summary>
    private async Task CompleteMergeAsync()
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession gitSession)
            return;

        var ct = BeginBusyOperation("Completing merge...");
        try
        {
            await gitSession.Commit("Merge completed", ct);
            await UpdateItemsAsync();
            _log.LogInformation("Merge completed successfully");

            await MessageBoxHelper.GetInformationMessageBox(
                    "Merge Complete",
                    "The merge has been completed successfully.\n\nDon't forget to push your changes.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("CompleteMerge cancelled by user");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to complete merge");
            await VersionControlErrorDialog.FromErrorMessage("Complete Merge Failed", ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Sets IsBusy directly and passes no cancellation token, so this diff cannot be cancelled. The
    /// finally block clears IsBusy even on the early return taken when there is no Git session.
    /// </summary>
    private async Task ViewConflictDiffAsync()
    {
        var conflict = SelectedConflictEntry;
        if (conflict == null)
            return;

        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession git)
                return;

            BusyMessage = "Loading conflict diff...";
            IsBusy = true;

            // Writes the side files for the conflict, and the paths below are built to find them.
            // For example, conflict "src/App.cs" in workspace W gives W/src/App.ours.cs and
            // W/src/App.theirs.cs.
            await git.WriteVersionControlConflictFiles(conflict);

            var localPath = Path.Combine(git.LocalWorkspacePath, conflict.FilePath);
            var directory = Path.GetDirectoryName(localPath)!;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(localPath);
            var extension = Path.GetExtension(localPath);

            var oursPath = Path.Combine(directory, $"{fileNameWithoutExt}.ours{extension}");
            var theirsPath = Path.Combine(directory, $"{fileNameWithoutExt}.theirs{extension}");

            // A missing side file reads as empty. For example, with no ours file every theirs line
            // appears with a "+" prefix.
            var oursContent = File.Exists(oursPath) ? await File.ReadAllTextAsync(oursPath) : string.Empty;
            var theirsContent = File.Exists(theirsPath) ? await File.ReadAllTextAsync(theirsPath) : string.Empty;

            // Builds a line-based diff from ours to theirs, so removed lines belong to ours and
            // added lines to theirs.
            var differ = new InlineDiffBuilder(new Differ());
            var diff = differ.BuildDiffModel(oursContent, theirsContent);

            var sb = new StringBuilder();
            sb.AppendLine($"--- (ours) {conflict.FilePath}");
            sb.AppendLine($"+++ (theirs) {conflict.FilePath}");
            sb.AppendLine();

            foreach (var line in diff.Lines)
            {
                switch (line.Type)
                {
                    case ChangeType.Deleted:
                        sb.AppendLine($"-{line.Text}");
                        break;
                    case ChangeType.Inserted:
                        sb.AppendLine($"+{line.Text}");
                        break;
                    // Any change type other than deleted or inserted, such as unchanged lines,
                    // gets a leading space, as context lines do in unified diff text.
                    default:
                        sb.AppendLine($" {line.Text}");
                        break;
                }
            }

            var fileName = $"Conflict: {Path.GetFileName(conflict.FilePath)}";
            var diffViewModel = new VersionControlDiffViewModel(sb.ToString(), fileName);
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffViewModel));
            _log.LogInformation("Opened conflict diff for {FilePath}", conflict.FilePath);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to view conflict diff");
            await MessageBoxHelper.GetErrorMessageBox(
                    "Error",
                    $"Failed to show conflict diff:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens a modal editor with the ours and theirs text of the selected conflict. The file is
    /// written and marked resolved only when the user accepts the result.
    /// </summary>
    private async Task MergeConflictAsync()
    {
        var conflict = SelectedConflictEntry;
        if (conflict == null)
            return;

        var ct = BeginBusyOperation("Preparing merge view...");
        try
        {
            try
            {
                // Returns inside the inner try, so the outer finally still ends the busy state
                // that was started above.
                if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession git)
                    return;

                await git.WriteVersionControlConflictFiles(conflict);

                var localPath = Path.Combine(git.LocalWorkspacePath, conflict.FilePath);
                var directory = Path.GetDirectoryName(localPath)!;
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(localPath);
                var extension = Path.GetExtension(localPath);

                var oursPath = Path.Combine(directory, $"{fileNameWithoutExt}.ours{extension}");
                var theirsPath = Path.Combine(directory, $"{fileNameWithoutExt}.theirs{extension}");

                // Same side-file naming and empty-on-missing rule as ViewConflictDiffAsync, but
                // these reads can be cancelled.
                var oursContent = File.Exists(oursPath) ? await File.ReadAllTextAsync(oursPath, ct) : string.Empty;
                var theirsContent = File.Exists(theirsPath) ? await File.ReadAllTextAsync(theirsPath, ct) : string.Empty;

                var fileName = Path.GetFileName(conflict.FilePath);
                var mergeViewModel = new ConflictMergeViewModel(oursContent, theirsContent, fileName);

                // The busy state ends before the modal dialog opens, so the tab is not shown as
                // busy while the user edits.
                EndBusyOperation();
                var mergeWindow = new ConflictMergeWindow { DataContext = mergeViewModel };
                await mergeWindow.ShowDialog(WindowHelper.Instance.MainWindow);

                // Closing the window without accepting leaves the working file and the conflict as
                // they were.
                if (mergeViewModel.Accepted)
                {
                    // A new busy operation and token cover the write and resolve, because the
                    // first one has already ended.
                    var resolveCt = BeginBusyOperation("Resolving conflict...");
                    // The merged text overwrites the working-tree file before the conflict is
                    // marked resolved, so the resolved state matches what was written.
                    await File.WriteAllTextAsync(localPath, mergeViewModel.MergedText, resolveCt);
                    await git.ResolveConflict(conflict, resolveCt);
                    await UpdateItemsAsync();
                    _log.LogInformation("Accepted merge for {FilePath}", conflict.FilePath);
                }

                // Cleanup runs whether or not the merge was accepted, and it also removes a .base
                // side file. Cleanup errors are logged at debug level only. An exception earlier
                // in this block skips cleanup, and the side files stay on disk.
                try
                {
                    var basePath = Path.Combine(directory, $"{fileNameWithoutExt}.base{extension}");
                    if (File.Exists(theirsPath)) File.Delete(theirsPath);
                    if (File.Exists(basePath)) File.Delete(basePath);
                    if(File.Exists(oursPath)) File.Delete(oursPath);
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "Failed to clean up temp conflict files");
                }
            }
            catch (OperationCanceledException)
            {
                _log.LogInformation("Merge conflict operation cancelled by user");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to merge conflict");
                await MessageBoxHelper.GetErrorMessageBox(
                        "Error",
                        $"Failed to open merge view:\n\n{ex.Message}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
        }
        finally
        {
            // Covers the early return and exception paths that never reach the EndBusyOperation
            // call before the dialog.
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Reads merge state, conflicts and incoming commits from the Git session and replaces the
    /// contents of both caches. Every property change is marshalled to the UI thread, because this
    /// method runs from commands and from Task.Run. Errors are logged and never rethrown.
    /// </summary>
    private async Task UpdateItemsAsync()
    {
        if (_lifetimeCts.IsCancellationRequested)
            return;

        if (_versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession git)
            return;

        // Returns before the try, so Release in the finally is reached only when the slot was
        // actually taken. A timed-out call simply skips its refresh.
        if (!await _updateLocker.WaitAsync(TimeSpan.FromSeconds(5)))
            return;

        try
        {
            // check for merge pending
            var mergePending = await git.HasMergePending();
            // Awaited, so HasMergePending already holds the new value when the incoming-commit
            // check below reads it.
            await Dispatcher.UIThread.InvokeAsync(() => { HasMergePending = mergePending; });

            // get conflicts
            var conflicts = await git.GetConflicts();

            // replace the cached conflicts (clear if empty)
            if (conflicts != null)
            {
                // A null result leaves the cache as it was, while an empty list clears it. Clear
                // and AddOrUpdate sit in one Edit, so subscribers get a single change set rather
                // than a brief empty list.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _conflictSourceCache.Edit(updater =>
                    {
                        updater.Clear();
                        updater.AddOrUpdate(conflicts);
                    });
                });
            }

            // get incoming entries (skip if in merge state - can't fetch incoming during merge)
            var incomingList = new List<VersionControlCommitEntry>();
            var totalFileCount = 0;

            // Incoming commits are not read while a merge is pending, so the replace below empties
            // the incoming list during a merge.
            if (!HasMergePending)
            {
                try
                {
                    // Cancelled by Close through the lifetime token. If enumeration fails partway,
                    // the commits read so far are kept and still pushed to the cache.
                    await foreach (var entry in git.GetIncomingEntries(_lifetimeCts.Token)
                                       .WithCancellation(_lifetimeCts.Token))
                    {
                        incomingList.Add(entry);
                        totalFileCount += entry.FileCount;
                    }
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "Could not get incoming entries (may be in merge state)");
                }
            }

            // Always update the cache with incoming entries (clear if empty) - this handles merge state changes
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The cache and the file count are updated in one UI-thread call, so they always
                // come from the same refresh.
                _incomingSourceCache.Edit(updater =>
                {
                    updater.Clear();
                    updater.AddOrUpdate(incomingList);
                });
                IncomingFileCount = totalFileCount;
            });

            // Read on the current thread and then assigned on the UI thread, like the other bound
            // properties.
            var trackingBranch = git.IsTrackingBranch;
            await Dispatcher.UIThread.InvokeAsync(() => { IsTrackingBranch = trackingBranch; });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, nameof(VersionControlGitIncomingViewModel) + "::" + nameof(UpdateItemsAsync));
        }
        finally
        {
            _updateLocker.Release();
        }
    }

    /// <summary>
    /// Committed and Reverted events are ignored. Updated, Added, Deleted and Renamed events start
    /// a background refresh unless their Context is "CheckoutFailed". Every other event type is
    /// ignored.
    /// </summary>
    public void Handle(VersionControlEvent message)
    {
        if (_lifetimeCts.IsCancellationRequested)
            return;

        // only respond to events that change the state of incoming and conflicts
        if (message.EventType == VersionControlEventType.Committed
            || message.EventType == VersionControlEventType.Reverted)
            return;

        if (message.EventType == VersionControlEventType.Updated
            || message.EventType == VersionControlEventType.Added
            || message.EventType == VersionControlEventType.Deleted
            || message.EventType == VersionControlEventType.Renamed)
        {
            // Skip updates on checkout failure
            if (string.Equals(message.Context, "CheckoutFailed", StringComparison.Ordinal))
                return;
            
            // Fire-and-forget. Overlapping events are serialized by the semaphore inside
            // UpdateItemsAsync, and a refresh that waits more than five seconds is dropped.
            _ = Task.Run(async () => await UpdateItemsAsync());
        }
    }

    /// <summary>
    /// Every branch event starts a refresh, because a branch change can change the upstream, the
    /// incoming commits and the tracking state.
    /// </summary>
    public void Handle(VersionControlBranchEvent message)
    {
        if (_lifetimeCts.IsCancellationRequested)
            return;

        _ = Task.Run(async () => await UpdateItemsAsync());
    }

    public override async Task Close(bool interaction = true)
    {
        try
        {
            // Unsubscribing first stops new events from starting refreshes while the caches are
            // being disposed.
            _eventAggregatorService.Unsubscribe(this);

            // Cancel lifetime operations
            try
            {
                // Cancelling makes later UpdateItemsAsync calls and handler calls return early,
                // and it stops any incoming-commit enumeration in progress.
                _lifetimeCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // CTS was already disposed - ignore
            }

            // Dispose caches and the lifetime token source
            _incomingSourceCache.Dispose();
            _conflictSourceCache.Dispose();
            _lifetimeCts.Dispose();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error disposing resources");
        }

        // Runs even if disposal throws, because that exception is caught and logged above.
        await base.Close(interaction);
    }

    #endregion
}
