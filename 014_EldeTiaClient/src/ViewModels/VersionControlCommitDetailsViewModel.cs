/*
 * Shows the files changed by one Git commit or TFS changeset in a tab. A constructor copies the
 * commit's id, author, message and time and captures the current session. Initialize then picks a
 * loader by the session's runtime type. That loader fills the unfiltered _allEntries list and
 * publishes a copy to VersionControlStatusEntries on the UI thread. Setting FileFilter rebuilds
 * the visible collection from _allEntries.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Git;
using EldeTia.Azure;
using Avalonia.Threading;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for viewing commit/changeset details including file list.
/// </summary>
public partial class VersionControlCommitDetailsViewModel : TabControlViewModelBase
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private readonly string _commitId;
    private readonly string _shortCommitId;
    private readonly string _author;
    private readonly string _message;
    private readonly DateTime? _commitTime;
    private readonly IVersionControlSession _versionControlSession;

    [Reactive]
    public partial ObservableCollection<VersionControlStatusEntry> VersionControlStatusEntries { get; set; } = [];

    /// <summary>
    /// Unfiltered master list written by the loaders; ApplyFilter reads only from here, not from
    /// the visible collection, so clearing the filter brings back every file.
    /// </summary>
    private List<VersionControlStatusEntry> _allEntries = [];

    private string _fileFilter = string.Empty;

    public string FileFilter
    {
        get => _fileFilter;
        set
        {
            this.RaiseAndSetIfChanged(ref _fileFilter, value);
            // ApplyFilter runs on every set, even when RaiseAndSetIfChanged found the value
            // unchanged.
            ApplyFilter();
        }
    }

    public string CommitId => _commitId;
    public string? Author => _author;
    public string? Message => _message;
    public DateTime? CommitTime => _commitTime;

    /// <summary>
    /// Initialize from a Git commit entry.
    /// </summary>
    public VersionControlCommitDetailsViewModel(
        VersionControlCommitEntry commitEntry,
        IVersionControlSessionService versionControlSessionService)
    {
        ArgumentNullException.ThrowIfNull(commitEntry);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);

        _commitId = commitEntry.CommitId;
        _shortCommitId = commitEntry.ShortCommitId ?? string.Empty;
        _author = commitEntry.Author;
        // Prefers ShortMessage and falls back to the full Message only when ShortMessage is null,
        // empty or whitespace.
        _message = !string.IsNullOrWhiteSpace(commitEntry.ShortMessage) ? commitEntry.ShortMessage : commitEntry.Message;
        _commitTime = commitEntry.CommitTime;

        // Construction fails when no session is active, rather than later in Initialize.
        _versionControlSession = versionControlSessionService.CurrentVersionControlSession
            ?? throw new InvalidOperationException("No active version control session.");

        Title = $"Commit Details: {_shortCommitId}";
    }

    /// <summary>
    /// Initialize from a TFS/Azure DevOps changeset entry.
    /// </summary>
    public VersionControlCommitDetailsViewModel(
        VcsItem vcsItem,
        IVersionControlSessionService versionControlSessionService)
    {
        ArgumentNullException.ThrowIfNull(vcsItem);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);

        _commitId = vcsItem.CommitId;
        _shortCommitId = vcsItem.CommitShortId;
        _author = vcsItem.UserName;
        _message = vcsItem.Comments;
        _commitTime = vcsItem.CheckinDateTime;

        _versionControlSession = versionControlSessionService.CurrentVersionControlSession!;

        Title = $"Commit Details: {_shortCommitId}";
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        // The loaders receive this token, so cancelling the busy operation stops the Git
        // enumeration or the changeset request.
        var ct = BeginBusyOperation("Loading commit details...");

        try
        {
            // A session of any other type matches neither branch, so the tab stays empty without
            // an error.
            if (_versionControlSession is GitVersionControlSession git)
            {
                await LoadGitEntriesAsync(git, ct);
            }
            else if (_versionControlSession is TfsVersionControlSession tfs)
            {
                await LoadTfsEntriesAsync(tfs, ct);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Load commit details cancelled by user");
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so Initialize completes normally and the lists
            // keep their previous contents.
            _logger.LogError(ex, "Failed to load commit details for {CommitId}", _commitId);
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the busy state is always
            // cleared.
            EndBusyOperation();
        }
    }

    private async Task LoadGitEntriesAsync(GitVersionControlSession git, CancellationToken ct)
    {
        var dict = new Dictionary<string, VersionControlStatusEntry>();
        // ConfigureAwait(false) lets the rest of this method continue off the UI thread, which is
        // why the collection is assigned through the dispatcher below.
        await foreach (var entry in git.GetEntriesForCommit(_commitId, ct).WithCancellation(ct).ConfigureAwait(false))
        {
            // Deduplicates by FilePath: if the commit yields two entries for one path, the first
            // is kept and the later one is dropped.
            dict.TryAdd(entry.FilePath, entry);
        }

        _allEntries = [.. dict.Values];

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A new collection copied from _allEntries is assigned, so filtering later never
            // alters the master list.
            VersionControlStatusEntries = [.. _allEntries];
        });

        _logger.LogInformation("Loaded {Count} files for commit {CommitId}", _allEntries.Count, _shortCommitId);
    }

    private async Task LoadTfsEntriesAsync(TfsVersionControlSession tfs, CancellationToken ct)
    {
        // Changeset ids are numeric: "1234" parses, while a non-numeric id logs a warning and
        // leaves both lists empty.
        if (!int.TryParse(_commitId, out var changesetId))
        {
            _logger.LogWarning("Invalid TFS changeset ID: {CommitId}", _commitId);
            return;
        }

        _allEntries = await tfs.GetChangesetEntriesAsync(changesetId, ct);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            VersionControlStatusEntries = [.. _allEntries];
        });

        _logger.LogInformation("Loaded {Count} files for changeset {ChangesetId}", _allEntries.Count, changesetId);
    }

    private void ApplyFilter()
    {
        if (string.IsNullOrWhiteSpace(FileFilter))
        {
            VersionControlStatusEntries = [.. _allEntries];
            return;
        }

        var filtered = _allEntries
            .Where(e => e.FilePath.Contains(FileFilter, StringComparison.OrdinalIgnoreCase))
            .ToList();

        VersionControlStatusEntries = [.. filtered];
    }
}
