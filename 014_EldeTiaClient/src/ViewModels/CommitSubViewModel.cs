using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class CommitSubViewModel : ViewModelBase,
    IHandle<VersionControlEvent>
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private bool _isGitMode;
    private string _taskId = string.Empty;

    public string TaskId
    {
        get => _taskId;
        set => this.RaiseAndSetIfChanged(ref _taskId, value);
    }

    public bool IsGitMode
    {
        get => _isGitMode;
        set => this.RaiseAndSetIfChanged(ref _isGitMode, value);
    }

    private ViewModelBase? _pendingChangesViewModel;
    public ViewModelBase? PendingChangesViewModel
    {
        get => _pendingChangesViewModel;
        private set => this.RaiseAndSetIfChanged(ref _pendingChangesViewModel, value);
    }

    public ObservableCollection<CommitRecord> AccumulatedCommits { get; } = new();

    public CommitSubViewModel(
        IViewModelFactory viewModelFactory,
        IVersionControlSessionService versionControlSessionService,
        IEventAggregatorService eventAggregatorService)
    {
        ArgumentNullException.ThrowIfNull(viewModelFactory);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);

        _viewModelFactory = viewModelFactory;
        _versionControlSessionService = versionControlSessionService;
        _eventAggregatorService = eventAggregatorService;
    }

    public async Task InitializeAsync()
    {
        try
        {
            // The subscription is made before the embedded view initializes, so events raised
            // during initialization are handled. The caller must call Unsubscribe when done to
            // stop receiving events.
            _eventAggregatorService.Subscribe(this);

            // IsGitMode and TaskId must be set before this call; changing them later does not
            // rebuild the embedded view.
            if (IsGitMode)
            {
                // Create Git outgoing commits ViewModel (shows unpushed commits)
                var gitVm = _viewModelFactory.CreateViewModel<VersionControlGitOutgoingViewModel>();
                gitVm.IsWorkflowMode = true;
                await gitVm.Initialize();

                PendingChangesViewModel = gitVm;
            }
            else
            {
                // Create TFS pending changes ViewModel
                var tfsVm = _viewModelFactory.CreateViewModel<VersionControlTfsPendingChangesViewModel>();

                // A blank TaskId leaves the TFVC view's pre-populated task unset.
                if (!string.IsNullOrWhiteSpace(TaskId))
                {
                    tfsVm.PrePopulatedTaskId = TaskId;
                }

                await tfsVm.Initialize();

                // Subscribed to check-in events above via _eventAggregatorService.Subscribe(this)

                PendingChangesViewModel = tfsVm;
            }

            Log.LogInformation("Initialized embedded pending changes view ({Mode})",
                IsGitMode ? "Git" : "TFVC");
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to initialize pending changes view");
        }
    }

    public void Handle(VersionControlEvent message)
    {
        // Check-in events with a blank context are ignored; Commit events are recorded even
        // without a SHA.
        if (message.EventType == VersionControlEventType.CheckInCompleted
            && !string.IsNullOrWhiteSpace(message.Context))
        {
            // TFS check-in completed — record the changeset number.
            // The context will be a TFS changeset number string.
            var sha = message.Context!.Replace("Changeset ", "").Trim();

            // Use paths from the event if available, otherwise capture from embedded VM
            var paths = message.Paths?.Count > 0
                ? message.Paths.ToList()
                : GetStagedFilePathsFromEmbeddedViewModel();

            RecordCommit(sha, $"Check-in {sha}", paths);

            Log.LogInformation("Captured TFS check-in: changeset {ChangesetId}, {FileCount} files",
                sha, paths?.Count ?? 0);
        }
        else if (message.EventType == VersionControlEventType.Commit)
        {
            // An empty path list is stored as null, so a later event for the same SHA can still
            // fill in the paths.
            var paths = message.Paths?.Count > 0
                ? message.Paths.ToList()
                : null;

            // Use "unknown" as placeholder SHA when the event carries none. The TFVC check-in
            // dialog sends "Changeset N", taken as N like the CheckInCompleted event above.
            var sha = !string.IsNullOrWhiteSpace(message.Context)
                ? message.Context!.Replace("Changeset ", "").Trim()
                : "unknown";

            RecordCommit(sha, "Commit", paths);

            Log.LogInformation("Captured Git commit: {Sha}, {FileCount} files",
                sha, paths?.Count ?? 0);
        }
    }

    /// <summary>
    /// Tries to extract staged file paths from the embedded pending changes ViewModel.
    /// Used as a fallback when the check-in event doesn't include paths.
    /// </summary>
    private List<string>? GetStagedFilePathsFromEmbeddedViewModel()
    {
        // Try TFS embedded VM
        if (PendingChangesViewModel is VersionControlTfsPendingChangesViewModel tfsVm)
        {
            return tfsVm.StagedEntries.Select(e => e.FilePath).ToList();
        }

        // Try Git embedded VM
        if (PendingChangesViewModel is VersionControlGitOutgoingViewModel gitVm)
        {
            return gitVm.StagedEntries.Select(e => e.FilePath).ToList();
        }

        return null;
    }

    internal void RecordCommit(string sha, string message, IReadOnlyList<string>? filePaths = null)
    {
        // Commits are de-duplicated by SHA, ignoring case, so a repeated event for the same commit
        // or changeset never adds a second row. An existing row is replaced only to fill in file
        // paths it lacked; it keeps its original timestamp and the new message.
        for (var i = 0; i < AccumulatedCommits.Count; i++)
        {
            var existing = AccumulatedCommits[i];
            if (string.Equals(existing.Sha, sha, StringComparison.OrdinalIgnoreCase))
            {
                // Update existing entry with file paths if the new data has them and the old doesn't
                if (existing.FilePaths is not { Count: > 0 } && filePaths is { Count: > 0 })
                {
                    // Replacing the item by index, rather than changing it in place, raises a
                    // Replace notification on the collection so bound views refresh that row.
                    AccumulatedCommits[i] = new CommitRecord(
                        sha, message, existing.Timestamp, filePaths);
                }
                return;
            }
        }
        // A new record gets the current UTC time. Every Commit event without a SHA shares the key
        // "unknown", so only the first of them is kept.
        AccumulatedCommits.Add(new CommitRecord(sha, message, DateTime.UtcNow, filePaths));
    }

    public void Unsubscribe()
    {
        _eventAggregatorService.Unsubscribe(this);
    }
}
