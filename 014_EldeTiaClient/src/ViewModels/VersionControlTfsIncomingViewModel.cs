/*
 * Shows the changesets waiting on the server for the current TFS session and the conflicts in its
 * local workspace. It lets the user fetch, get latest, open a changeset or its diff, and resolve
 * conflicts by keeping theirs, keeping ours or merging by hand. Two DynamicData source caches hold
 * the raw data, and throttled filter text and a sort choice feed reactive pipelines that bind
 * read-only collections on the main thread. Actions that change the workspace end in
 * UpdateItemsAsync, which reloads both caches under a semaphore and replaces their contents on the
 * UI thread. Version control events trigger the same reload, and Close unsubscribes, cancels the
 * lifetime token and disposes the caches.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using Avalonia.Threading;
using EldeTia.Azure;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using DiffPlex.DiffBuilder;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Tab view model that also receives VersionControlEvent messages through IHandle; Handle reacts
/// only to fetch, get-latest and commit completion.
/// </summary>
public class VersionControlTfsIncomingViewModel : TabControlViewModelBase, IHandle<VersionControlEvent>
{
	private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IVisualizerService _visualizerService;
    /// <summary>
    /// Single-slot semaphore that serializes UpdateItemsAsync, so reloads started by commands and
    /// by events never interleave their cache edits; a caller that cannot get it within five
    /// seconds skips its reload.
    /// </summary>
    private readonly SemaphoreSlim _updateLocker = new(1, 1);
    /// <summary>
    /// Paths of conflicts resolved from this view, compared case-insensitively so "Src/A.cs" and
    /// "src/a.cs" count as one path; UpdateItemsAsync hides matching conflicts and FetchAsync
    /// empties the set.
    /// </summary>
    private readonly HashSet<string> _resolvedConflictPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by CommitId, so adding two entries with the same id leaves only one in the cache.
    /// </summary>
    private readonly SourceCache<VersionControlCommitEntry, string> _incomingSourceCache = new(x => x.CommitId);
    /// <summary>
    /// Keyed by FilePath; the resolve methods remove a conflict from the cache through this key.
    /// </summary>
    private readonly SourceCache<VersionControlConflict, string> _conflictSourceCache = new(x => x.FilePath);
    /// <summary>
    /// Token given to GetIncomingChangesetsAsync in UpdateItemsAsync; Close cancels it so a pending
    /// incoming-changeset request stops when the tab closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();

    // Incoming (fetched) items
    private readonly ReadOnlyObservableCollection<VersionControlCommitEntry> _incomingEntries;
    /// <summary>
    /// Assigned only through the SortAndBind out parameter in the constructor, so it always
    /// reflects the cache after the current filter and sort.
    /// </summary>
    public ReadOnlyObservableCollection<VersionControlCommitEntry> IncomingEntries => _incomingEntries;

    /// <summary>
    /// Each change waits 300 ms of quiet in the constructor pipeline before the incoming list is
    /// filtered again.
    /// </summary>
    private string _incomingFilter = string.Empty;
    public string IncomingFilter
    {
        get => _incomingFilter;
        set => this.RaiseAndSetIfChanged(ref _incomingFilter, value);
    }

    private TfsIncomingSortOption _sortOption = TfsIncomingSortOption.DateDesc;
    public TfsIncomingSortOption SortOption
    {
        get => _sortOption;
        set => this.RaiseAndSetIfChanged(ref _sortOption, value);
    }

    /// <summary>
    /// Every TfsIncomingSortOption value in declaration order, for a sort picker bound to
    /// SortOption.
    /// </summary>
    public List<TfsIncomingSortOption> SortOptions { get; } =
        Enum.GetValues<TfsIncomingSortOption>().ToList();

    private VersionControlCommitEntry? _selectedIncomingEntry;
    public VersionControlCommitEntry? SelectedIncomingEntry
    {
        get => _selectedIncomingEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedIncomingEntry, value);
    }

    // Conflicts
    private readonly ReadOnlyObservableCollection<VersionControlConflict> _conflictEntries;
    /// <summary>
    /// Bound from _conflictSourceCache, filtered by ConflictFilter and always sorted by path
    /// ascending.
    /// </summary>
    public ReadOnlyObservableCollection<VersionControlConflict> ConflictEntries => _conflictEntries;

    private VersionControlConflict? _selectedConflictEntry;
    public VersionControlConflict? SelectedConflictEntry
    {
        get => _selectedConflictEntry;
        set => this.RaiseAndSetIfChanged(ref _selectedConflictEntry, value);
    }

    // Properties
    private int _incomingCount;
    /// <summary>
    /// Set from the full reloaded list, not the filtered view, so it counts all incoming changesets
    /// even while a filter hides some.
    /// </summary>
    public int IncomingCount
    {
        get => _incomingCount;
        set => this.RaiseAndSetIfChanged(ref _incomingCount, value);
    }

    private bool _hasConflicts;
    /// <summary>
    /// Recomputed from the conflict cache after each single removal and after each full reload.
    /// </summary>
    public bool HasConflicts
    {
        get => _hasConflicts;
        set => this.RaiseAndSetIfChanged(ref _hasConflicts, value);
    }

    private string _conflictFilter = string.Empty;
    public string ConflictFilter
    {
        get => _conflictFilter;
        set => this.RaiseAndSetIfChanged(ref _conflictFilter, value);
    }

    // Commands
    public ReactiveCommand<Unit, Unit> FetchCommand { get; }
    public ReactiveCommand<Unit, Unit> GetLatestCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewChangesetCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowDiffCommand { get; }
    public ReactiveCommand<Unit, Unit> KeepTheirsCommand { get; }
    public ReactiveCommand<Unit, Unit> KeepOursCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewConflictDiffCommand { get; }
    public ReactiveCommand<Unit, Unit> MergeConflictCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearConflictFilterCommand { get; }

    /// <summary>
    /// Wires both reactive pipelines and all commands; any null service throws before a field is
    /// set.
    /// </summary>
    public VersionControlTfsIncomingViewModel(
        IVersionControlSessionService versionControlSessionService,
        IEventAggregatorService eventAggregatorService,
        IVisualizerService visualizerService)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        _versionControlSessionService = versionControlSessionService;
        _eventAggregatorService = eventAggregatorService;
        _visualizerService = visualizerService;

        Title = "TFS Incoming";

        // Incoming pipeline: filter and sort
        var incomingFilter = this.WhenAnyValue(x => x.IncomingFilter)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .Select(CreateFilterPredicate);
        // Each SortOption change emits a new comparer, and SortAndBind re-sorts the bound list
        // without reloading the cache.
        var incomingSort = this.WhenAnyValue(x => x.SortOption)
            .Select(CreateSortComparer);

        // Cache changes pass through the latest filter predicate and are moved to the main
        // scheduler before SortAndBind changes the bound collection the view reads; the
        // subscription handle is not kept.
        _incomingSourceCache.Connect()
            .Filter(incomingFilter)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(out _incomingEntries, incomingSort)
            .Subscribe();

        // Conflict pipeline: filter and sort by path
        var conflictFilter = this.WhenAnyValue(x => x.ConflictFilter)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .Select(CreateConflictFilterPredicate);

        // The conflict list has no sort option; it is filtered on path text only and kept in
        // ascending path order.
        _conflictSourceCache.Connect()
            .Filter(conflictFilter)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(out _conflictEntries, SortExpressionComparer<VersionControlConflict>.Ascending(x => x.FilePath))
            .Subscribe();

        // Fetch and Get Latest have no selection condition; like any ReactiveCommand, each reports
        // itself unable to execute while a run of it is in progress.
        FetchCommand = ReactiveCommand.CreateFromTask(FetchAsync);
        GetLatestCommand = ReactiveCommand.CreateFromTask(GetLatestAsync);

        // The changeset and diff commands are enabled only while an incoming entry is selected;
        // the methods still read the selection again, because it can change before they run.
        var hasIncomingSelection = this.WhenAnyValue(x => x.SelectedIncomingEntry)
            .Select(e => e != null);
        ViewChangesetCommand = ReactiveCommand.CreateFromTask(ViewChangesetAsync, hasIncomingSelection);
        ShowDiffCommand = ReactiveCommand.CreateFromTask(ShowDiffAsync, hasIncomingSelection);

        // The four conflict commands are enabled only while a conflict is selected, and each
        // method checks again for null.
        var hasConflictSelection = this.WhenAnyValue(x => x.SelectedConflictEntry)
            .Select(e => e != null);
        KeepTheirsCommand = ReactiveCommand.CreateFromTask(KeepTheirsAsync, hasConflictSelection);
        KeepOursCommand = ReactiveCommand.CreateFromTask(KeepOursAsync, hasConflictSelection);
        ViewConflictDiffCommand = ReactiveCommand.CreateFromTask(ViewConflictDiffAsync, hasConflictSelection);
        MergeConflictCommand = ReactiveCommand.CreateFromTask(MergeConflictAsync, hasConflictSelection);

        // A cleared filter still goes through the 300 ms throttle before the full list is shown.
        ClearFilterCommand = ReactiveCommand.Create(() => { IncomingFilter = string.Empty; });
        ClearConflictFilterCommand = ReactiveCommand.Create(() => { ConflictFilter = string.Empty; });
    }

    /// <summary>
    /// Empty or whitespace text yields a match-all predicate. Otherwise the text is lower-cased and
    /// an entry matches if its message, commit id or author contains it, and null fields never
    /// match. For example, "Fix" becomes "fix" and matches the message "Fixed build" but not the
    /// author "ann".
    /// </summary>
    private Func<VersionControlCommitEntry, bool> CreateFilterPredicate(string? filterText)
    {
        if (string.IsNullOrWhiteSpace(filterText))
            return _ => true;

        // Filter and fields are both lower-cased with the invariant culture, so matching does not
        // depend on the user's culture settings.
        var filter = filterText.ToLowerInvariant();
        return entry =>
            (entry.ShortMessage?.ToLowerInvariant().Contains(filter) ?? false) ||
            (entry.CommitId?.ToLowerInvariant().Contains(filter) ?? false) ||
            (entry.Author?.ToLowerInvariant().Contains(filter) ?? false);
    }

    /// <summary>
    /// A null author sorts as an empty string, so it comes first when ascending and last when
    /// descending. Any value outside the four named options falls back to newest first.
    /// </summary>
    private IComparer<VersionControlCommitEntry> CreateSortComparer(TfsIncomingSortOption sortOption)
    {
        return sortOption switch
        {
            TfsIncomingSortOption.DateDesc => SortExpressionComparer<VersionControlCommitEntry>.Descending(_ => _.CommitTime),
            TfsIncomingSortOption.DateAsc => SortExpressionComparer<VersionControlCommitEntry>.Ascending(_ => _.CommitTime),
            TfsIncomingSortOption.AuthorAsc => SortExpressionComparer<VersionControlCommitEntry>.Ascending(_ => _.Author ?? string.Empty),
            TfsIncomingSortOption.AuthorDesc => SortExpressionComparer<VersionControlCommitEntry>.Descending(_ => _.Author ?? string.Empty),
            _ => SortExpressionComparer<VersionControlCommitEntry>.Descending(_ => _.CommitTime)
        };
    }
    
    /// <summary>
    /// Conflicts are matched on file path only, with the same lower-casing, and with match-all for
    /// empty or whitespace text.
    /// </summary>
    private Func<VersionControlConflict, bool> CreateConflictFilterPredicate(string? filterText)
    {
        if (string.IsNullOrWhiteSpace(filterText))
            return _ => true;

        var filter = filterText.ToLowerInvariant();
        return entry =>
            (entry.FilePath?.ToLowerInvariant().Contains(filter) ?? false);
    }

    /// <summary>
    /// Runs once per instance. It fetches from the server and reloads both lists only for a valid
    /// TFS session, under a busy operation that the finally block always ends. Cancellation is
    /// logged at information level, and other errors are only logged, with no dialog.
    /// </summary>
    public override async Task Initialize()
    {
        if (IsInitialized) return;
        
        await base.Initialize();
        
        // The busy token reaches the server fetch only; UpdateItemsAsync takes no token.
        var ct = BeginBusyOperation("Fetching incoming changes...");
        try
        {
            // Requires a TFS session with IsValid set to true; returning here still runs the
            // finally block and ends the busy state.
            if (_versionControlSessionService?.CurrentVersionControlSession is not TfsVersionControlSession { IsValid: true } tfs)
            {
                return;
            }
            
            BusyMessage = "Checking server for updates...";
            await tfs.Fetch(ct);
            
            BusyMessage = "Loading incoming changes...";
            await UpdateItemsAsync();
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("Initial TFS incoming load cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "VersionControlTfsIncomingViewModel::Initialize");
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Checks only that the session is a TFS session and then fetches and reloads. Errors are
    /// logged and shown in a modal box, and busy state lasts until the box closes because
    /// EndBusyOperation runs after that await.
    /// </summary>
    private async Task FetchAsync()
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfs)
        {
            return;
        }

        var ct = BeginBusyOperation("Fetching from server...");
        try
        {
            // Emptying the resolved set before the fetch lets conflicts that the workspace still
            // reports appear again after the reload.
            _resolvedConflictPaths.Clear();
            await tfs.Fetch(ct);
            BusyMessage = "Updating...";
            await UpdateItemsAsync();
            Log.LogInformation("TFS Fetch completed successfully");
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("TFS Fetch cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to fetch from TFS");
            // The message includes the exception text after a blank line.
            var box = MessageBoxHelper.GetErrorMessageBox("Fetch Failed", $"Failed to fetch from server:\n\n{ex.Message}");
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Pulls from the server, pauses 500 ms and reloads conflicts and incoming changesets. On
    /// failure it still pauses and reloads before it shows the error.
    /// </summary>
    private async Task GetLatestAsync()
    {
        if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfs)
        {
            return;
        }

        var ct = BeginBusyOperation("Getting latest from server...");
        try
        {
            // The busy token lets the user cancel the pull, which the OperationCanceledException
            // handler below logs.
            await tfs.Pull(ct);
            
            // Give the OS a moment to release file handles
            await Task.Delay(500);
            
            // The message shown during the reload that follows a successful pull.
            BusyMessage = "Checking for conflicts...";
            await UpdateItemsAsync();
            Log.LogInformation("TFS Get Latest completed successfully");
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("TFS Get Latest cancelled by user");
        }
        catch (Exception ex)
        {
            // A failed pull can still leave conflicts in the workspace, so the handler below
            // reloads anyway.
            Log.LogError(ex, "Failed to get latest from TFS");
            // Still update items in case we have partial conflicts
            try
            {
                // The same 500 ms pause as on the success path runs before the workspace is read
                // again.
                await Task.Delay(500);
                BusyMessage = "Checking for conflicts...";
                await UpdateItemsAsync();
            }
            catch (Exception updateEx)
            {
                // A reload failure is only logged, so the dialog that follows still reports the
                // original pull error.
                Log.LogError(updateEx, "Failed to update items after get latest failure");
            }

            var box = MessageBoxHelper.GetErrorMessageBox("Get Latest Failed", $"Failed to get latest from server:\n\n{ex.Message}");
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Reads the selection once so a later change does not affect this run. It asks the session for
    /// a web URL for the commit id and opens it with the system handler. No URL means nothing
    /// opens, but the log line still runs. This method starts no busy operation.
    /// </summary>
    private async Task ViewChangesetAsync()
    {
        var entry = SelectedIncomingEntry;
        if (entry == null) return;

        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfs)
            {
                return;
            }

            var url = tfs.GetCommitUrl(entry.CommitId);
            if (!string.IsNullOrEmpty(url))
            {
                // UseShellExecute set to true makes the OS open the URL with its default handler
                // instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            Log.LogInformation("Opened changeset {ChangesetId} in browser", entry.CommitId);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to view changeset details");
            var box = MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to open changeset:\n\n{ex.Message}");
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }

    /// <summary>
    /// Collects at most 20 item paths from the changeset's revision details under the workspace's
    /// server path, diffs each one and joins the results into a single diff tab. The outer catch
    /// logs any exception that escapes the inner handlers and ends the busy operation.
    /// </summary>
    private async Task ShowDiffAsync()
    {
        try
        {
            var session = _versionControlSessionService.CurrentVersionControlSession;
            if (session is not TfsVersionControlSession tfs)
            {
                return;
            }

            var entry = SelectedIncomingEntry;
            if (entry == null)
                return;

            // Show visual feedback that diff is loading
            BusyMessage = "Loading diff...";
            
            // This token controls the revision listing and every per-file diff.
            var ct = BeginBusyOperation("Loading changeset diff...");
            try
            {
                // Parse commit ID as changeset ID if it's numeric
                var versionSpec = new VersionSpec
                {
                    ChangesetId = int.TryParse(entry.CommitId, out var csId) ? csId : null,
                    Option = VersionOption.CHANGESET
                };

                // Get changed items in this changeset
                var parentPath = tfs.GetRemoteItemForLocalItem(tfs.LocalWorkspacePath);
                // Server paths of the changed items, which are diffed one by one below.
                var remotePaths = new List<string>();
                // Counts items seen and ends above 20 only when a 21st item exists. With 25 items,
                // the first 20 are added, the 21st raises count to 21 and breaks the loop, and the
                // warning is added. With exactly 20 items, count stays at 20 and no warning is
                // added.
                var count = 0;
                // The token goes both to GetRevisionDetails and to WithCancellation, so cancelling
                // stops the enumeration itself.
                await foreach (var item in tfs.GetRevisionDetails([parentPath], versionSpec, ct).WithCancellation(ct))
                {
                    if (count >= 20)
                    {
                        count++;
                        break;
                    }
                    count++;
                    remotePaths.Add(item.Path);
                }

                var builder = new StringBuilder();
                // Diffs whose text is empty or whitespace are skipped, and each kept diff is
                // followed by a blank line.
                foreach (var path in remotePaths)
                {
                    try
                    {
                        var diff = await tfs.Diff(path, true, ct);
                        if (!string.IsNullOrWhiteSpace(diff))
                        {
                            builder.AppendLine(diff);
                            builder.AppendLine();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it reaches the outer handler instead of
                        // being written as a per-file error line.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failure for one file becomes an error line in the output, so the rest
                        // of the changeset is still diffed.
                        Log.LogWarning(ex, "Failed to get diff for file: {Path}", path);
                        builder.AppendLine($"--- Error getting diff for {path}: {ex.Message}");
                        builder.AppendLine();
                    }
                }
                
                // Only a listing that had more than 20 items adds the warning, which goes after
                // all diffs.
                if (count > 20)
                {
                    builder.AppendLine();
                    builder.Append("WARNING: DIFF TRUNCATED TO A MAXIMUM OF 20 FILES");
                }

                // With more than 20 items the warning makes the builder non-empty, so a tab opens
                // even if every diff was blank.
                if (builder.Length == 0)
                {
                    var noDiffBox = MessageBoxHelper.GetInformationMessageBox("No Changes", $"No differences found for changeset:\n\n{entry.CommitId}");
                    await noDiffBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }
                
                // Open a diff view
                var diffFileName = $"Changeset {entry.CommitId}.diff";
                // The diff text and a title built from the commit id go to a new diff view model.
                var diffViewModel = new VersionControlDiffViewModel(builder.ToString(), diffFileName);
                
                // The tab opens through the event aggregator, on the current thread.
                _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffViewModel));
                Log.LogInformation("Opened diff for changeset: {ChangesetId}", entry.CommitId);
            }
            catch (OperationCanceledException)
            {
                Log.LogInformation("ShowDiff cancelled by user");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Failed to show diff for changeset");
                var box = MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to show diff:\n\n{ex.Message}");
                await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "ShowDiffAsync failed");
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Resolves the selected conflict with AcceptTheirs, records its path, removes it from the
    /// cache at once and then reloads. Any failure is logged and shown in a modal box.
    /// </summary>
    private async Task KeepTheirsAsync()
    {
        var conflict = SelectedConflictEntry;
        if (conflict == null) return;

        var ct = BeginBusyOperation("Resolving conflict (keep theirs)...");
        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfs)
            {
                return;
            }

            await tfs.ResolveConflict(conflict, ConflictResolution.AcceptTheirs, ct);
            // Recording the path before the reload hides the conflict even if the workspace still
            // reports it.
            _resolvedConflictPaths.Add(conflict.FilePath);
            // Removal and the HasConflicts update run on the UI thread, so the row disappears and
            // the flag changes there before the slower reload starts.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _conflictSourceCache.Remove(conflict);
                HasConflicts = _conflictSourceCache.Count > 0;
            });
            // The reload refreshes both the conflict and incoming lists after the resolution.
            await UpdateItemsAsync();
            Log.LogInformation("Resolved conflict for {FilePath} by keeping theirs", conflict.FilePath);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("KeepTheirs cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to resolve conflict (keep theirs)");
            var box = MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to resolve conflict:\n\n{ex.Message}");
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Same flow as KeepTheirsAsync, with AcceptYours as the resolution.
    /// </summary>
    private async Task KeepOursAsync()
    {
        var conflict = SelectedConflictEntry;
        if (conflict == null) return;

        var ct = BeginBusyOperation("Resolving conflict (keep ours)...");
        try
        {
            if (_versionControlSessionService.CurrentVersionControlSession is not TfsVersionControlSession tfs)
            {
                return;
            }

            await tfs.ResolveConflict(conflict, ConflictResolution.AcceptYours, ct);
            // Recorded before the reload so a stale conflict from the workspace does not come
            // back.
            _resolvedConflictPaths.Add(conflict.FilePath);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _conflictSourceCache.Remove(conflict);
                HasConflicts = _conflictSourceCache.Count > 0;
            });
            // The reload replaces both caches after the resolution.
            await UpdateItemsAsync();
            Log.LogInformation("Resolved conflict for {FilePath} by keeping ours", conflict.FilePath);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("KeepOurs cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to resolve conflict (keep ours)");
            var box = MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to resolve conflict:\n\n{ex.Message}");
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Has the session write the conflict side files, reads the .ours and .theirs copies beside the
    /// workspace file and shows a line diff of them in a new tab. A missing side file reads as
    /// empty, so every line of the other side shows as inserted or deleted.
    /// </summary>
    private async Task ViewConflictDiffAsync()
    {
        var conflict = SelectedConflictEntry;
        if (conflict == null) return;

        var ct = BeginBusyOperation("Loading conflict diff...");
        try
        {
            var session = _versionControlSessionService.CurrentVersionControlSession;
            if (session is not TfsVersionControlSession tfs)
            {
                return;
            }

            // The side files must be written before the reads below, or the diff compares empty
            // texts.
            await tfs.WriteVersionControlConflictFiles(conflict);
            
            // Build the local workspace path for the conflicted file
            var localPath = Path.Combine(tfs.LocalWorkspacePath, conflict.FilePath);
            
            // With workspace root W and FilePath "src/App.cs", the side files come out as
            // W/src/App.ours.cs and W/src/App.theirs.cs.
            var directory = Path.GetDirectoryName(localPath);
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(localPath);
            var extension = Path.GetExtension(localPath);
            var oursPath = Path.Combine(directory!, $"{fileNameWithoutExt}.ours{extension}");
            var theirsPath = Path.Combine(directory!, $"{fileNameWithoutExt}.theirs{extension}");
            
            // A missing file gives an empty string instead of throwing.
            var oursContent = File.Exists(oursPath) ? await File.ReadAllTextAsync(oursPath, ct) : string.Empty;
            var theirsContent = File.Exists(theirsPath) ? await File.ReadAllTextAsync(theirsPath, ct) : string.Empty;
            
            // DiffPlex compares line by line, with ours as the old text and theirs as the new.
            var diffBuilder = new InlineDiffBuilder(new DiffPlex.Differ());
            var diff = diffBuilder.BuildDiffModel(oursContent, theirsContent);
            
            var sb = new StringBuilder();
            sb.AppendLine($"--- (ours) {conflict.FilePath}");
            sb.AppendLine($"+++ (theirs) {conflict.FilePath}");
            sb.AppendLine();
            
            // A line found only in ours gets "-", a line found only in theirs gets "+", and every
            // other change type gets a leading space.
            foreach (var line in diff.Lines)
            {
                switch (line.Type)
                {
                    case DiffPlex.DiffBuilder.Model.ChangeType.Deleted:
                        sb.AppendLine($"-{line.Text}");
                        break;
                    case DiffPlex.DiffBuilder.Model.ChangeType.Inserted:
                        sb.AppendLine($"+{line.Text}");
                        break;
                    default:
                        sb.AppendLine($" {line.Text}");
                        break;
                }
            }
            
            // The tab title uses only the file name, not its folder.
            var fileName = $"Conflict: {Path.GetFileName(conflict.FilePath)}";
            var diffViewModel = new VersionControlDiffViewModel(sb.ToString(), fileName);
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(diffViewModel));
            Log.LogInformation("Opened conflict diff for {FilePath}", conflict.FilePath);
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("ViewConflictDiff cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to view conflict diff");
            var box = MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to show conflict diff:\n\n{ex.Message}");
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Writes the side files and uses the workspace file as ours and the .theirs copy as theirs in
    /// a modal merge window. When the user accepts, it writes the merged text over the workspace
    /// file, resolves with Merge, records the path, removes the conflict from the cache and
    /// reloads. Afterward it deletes the .base, .theirs and .ours copies, whether or not the merge
    /// was accepted.
    /// </summary>
    private async Task MergeConflictAsync()
    {
        var conflict = SelectedConflictEntry;
        if (conflict == null) return;

        var mergeCt = BeginBusyOperation("Preparing merge view...");
        try
        {
            var session = _versionControlSessionService.CurrentVersionControlSession;
            if (session is not TfsVersionControlSession tfs)
            {
                return;
            }

            // Write conflict files to workspace
            await tfs.WriteVersionControlConflictFiles(conflict);
            
            // Build paths
            var localPath = Path.Combine(tfs.LocalWorkspacePath, conflict.FilePath);
            var directory = Path.GetDirectoryName(localPath);
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(localPath);
            var extension = Path.GetExtension(localPath);
            var theirsPath = Path.Combine(directory!, $"{fileNameWithoutExt}.theirs{extension}");
            
            // Ours comes from the workspace file itself here, not from the .ours copy that
            // ViewConflictDiffAsync reads.
            var oursContent = File.Exists(localPath) ? await File.ReadAllTextAsync(localPath, mergeCt) : string.Empty;
            var theirsContent = File.Exists(theirsPath) ? await File.ReadAllTextAsync(theirsPath, mergeCt) : string.Empty;
            
            var fileName = Path.GetFileName(conflict.FilePath);
            
            // Create and show the merge window
            var mergeViewModel = new ConflictMergeViewModel(oursContent, theirsContent, fileName);
            
            // End busy operation before showing modal
            EndBusyOperation();
            
            // After ShowDialog returns, Accepted and MergedText are read from this same view model
            // instance.
            var mergeWindow = new ConflictMergeWindow
            {
                DataContext = mergeViewModel
            };
            
            // Show as dialog and wait for result
            await mergeWindow.ShowDialog(WindowHelper.Instance.MainWindow);
            
            // Check if user accepted the merge
            if (mergeViewModel.Accepted)
            {
                // A new busy operation supplies its own token for the file write and the resolve.
                var resolveCt = BeginBusyOperation("Resolving conflict...");
                // Write merged content to the local file
                await File.WriteAllTextAsync(localPath, mergeViewModel.MergedText, resolveCt);
                
                // Resolve using Merge
                await tfs.ResolveConflict(conflict, ConflictResolution.Merge, resolveCt);
                // Reached only after the write and the resolve both succeed; if either throws, the
                // conflict stays listed and the error box is shown.
                _resolvedConflictPaths.Add(conflict.FilePath);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _conflictSourceCache.Remove(conflict);
                    HasConflicts = _conflictSourceCache.Count > 0;
                });
                await UpdateItemsAsync();
                Log.LogInformation("Accepted merge for {FilePath}", conflict.FilePath);
            }
            
            // An exception earlier in the method skips this cleanup and goes to the outer catch.
            try
            {
                // Clean up temp files
                var basePath = Path.Combine(directory!, $"{fileNameWithoutExt}.base{extension}");
                var theirsFile = Path.Combine(directory!, $"{fileNameWithoutExt}.theirs{extension}");
                var oursFile = Path.Combine(directory!, $"{fileNameWithoutExt}.ours{extension}");
                if (File.Exists(theirsFile)) File.Delete(theirsFile);
                if (File.Exists(basePath)) File.Delete(basePath);
                if (File.Exists(oursFile)) File.Delete(oursFile);
            }
            catch (Exception cleanupEx)
            {
                // A failed deletion is only logged at debug level and does not stop the method.
                Log.LogDebug(cleanupEx, "Failed to clean up temp conflict files");
            }
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("Merge conflict cancelled by user");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to merge conflict");
            var box = MessageBoxHelper.GetErrorMessageBox("Error", $"Failed to open merge view:\n\n{ex.Message}");
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Returns without change when there is no TFS session or when the lock is not free within five
    /// seconds. It loads conflicts first, then incoming changesets, and replaces each cache in one
    /// Edit that clears and adds, so the bound lists receive one change set per reload.
    /// </summary>
    private async Task UpdateItemsAsync()
    {
        var session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is not TfsVersionControlSession tfs)
        {
            return;
        }

        // The lock is taken after the session check and outside the try, so Release in finally
        // runs only after a successful wait.
        if (!await _updateLocker.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            return;
        }
        try
        {
            // Get fresh conflicts from workspace
            var conflicts = await tfs.GetConflicts();
            
            // Filter out conflicts that have been resolved in this session but may not be cleared 
            // from the workspace object cache yet.
            if (_resolvedConflictPaths.Count > 0 && conflicts != null)
            {
                // If "src/a.cs" was resolved in this view and the workspace still reports
                // "SRC/A.CS", that conflict is dropped here.
                conflicts = conflicts.Where(c => !_resolvedConflictPaths.Contains(c.FilePath)).ToList();
            }
            
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _conflictSourceCache.Edit(updater =>
                {
                    updater.Clear();
                    if (conflicts != null)
                        updater.AddOrUpdate(conflicts);
                });
                // A null conflict list gives a null count, and null > 0 is false, so HasConflicts
                // becomes false.
                HasConflicts = conflicts?.Count > 0;
            });
            
            var incomingList = new List<VersionControlCommitEntry>();
            try
            {
                // Get incoming changesets from TFS
                var serverChanges = await tfs.GetIncomingChangesetsAsync(_lifetimeCts.Token);
                
                // Convert VcsItem to VersionControlCommitEntry for the incoming UI
                foreach (var item in serverChanges)
                {
                    // Each server changeset becomes an entry keyed by its CommitId, with FileCount
                    // set to 0 rather than counted.
                    var entry = new VersionControlCommitEntry(item.CommitId, VersionControlSystem.Tfs)
                    {
                        Author = item.UserName,
                        ShortMessage = item.Comments,
                        CommitTime = item.CheckinDateTime,
                        FileCount = 0
                    };
                    incomingList.Add(entry);
                }
            }
            catch (Exception incomingEx)
            {
                // A failure while loading incoming changesets is logged only at debug level, and
                // the empty list then clears the incoming view and sets the count to 0.
                Log.LogDebug(incomingEx, "Could not get incoming entries");
            }
            
            // Update incoming list
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Clear and AddOrUpdate run in one Edit, so changesets no longer on the server
                // drop out of the list.
                _incomingSourceCache.Edit(updater =>
                {
                    updater.Clear();
                    updater.AddOrUpdate(incomingList);
                });
                IncomingCount = incomingList.Count;
            });
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "VersionControlTfsIncomingViewModel::UpdateItemsAsync");
        }
        finally
        {
            // Released on every path after a successful wait, including failures inside the try.
            _updateLocker.Release();
        }
    }

    /// <summary>
    /// Starts the reload on the thread pool and discards the task. UpdateItemsAsync logs its own
    /// errors and moves its UI updates to the UI thread.
    /// </summary>
    public void Handle(VersionControlEvent message)
    {
        if (message.EventType == VersionControlEventType.FetchComplete ||
            message.EventType == VersionControlEventType.GetLatestComplete ||
            message.EventType == VersionControlEventType.CommitComplete)
        {
            _ = Task.Run(async () => await UpdateItemsAsync());
        }
    }

    /// <summary>
    /// Unsubscribes first so no new event starts a reload, cancels the lifetime token and disposes
    /// both caches and the token source. Errors are logged, and base.Close runs in any case.
    /// </summary>
    public override async Task Close(bool interaction = true)
    {
        try
        {
            // Unsubscribe from events
            _eventAggregatorService.Unsubscribe(this);
            
            // Cancel and dispose the lifetime cancellation token source
            try
            {
                // Cancelling stops a pending GetIncomingChangesetsAsync call in a running reload.
                _lifetimeCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore
            }
            
            // Dispose the source caches
            _incomingSourceCache.Dispose();
            // Disposal happens after the cancel, so a reload that is still running meets a
            // cancelled token first.
            _conflictSourceCache.Dispose();
            _lifetimeCts.Dispose();
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Error disposing resources");
        }
            
        await base.Close(interaction);
    }
}
