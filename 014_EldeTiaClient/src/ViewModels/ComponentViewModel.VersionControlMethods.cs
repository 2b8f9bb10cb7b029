namespace EldeTia.Client.ViewModels;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Foundation;
using EldeTia.Git;
using EldeTia.Repository.Model;
using EldeTia.VersionControl;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;

/// <summary>
/// Version control integration methods for ComponentViewModel (partial class).
/// Contains Git branch loading, revert/commit helpers, branch compare and status tracking.
/// </summary>
public partial class ComponentViewModel
{
    public ReactiveCommand<Unit, Unit> ShowVersionControlHistoryCommand { get; private set; }

    public ReactiveCommand<Unit, Unit> RevertChangesCommand { get; private set; }

    public ReactiveCommand<Unit, Unit> CommitChangesCommand { get; private set; }

    public ReactiveCommand<Unit, Unit> GitPullCommand { get; private set; }

    public ReactiveCommand<Unit, Unit> GitFetchCommand { get; private set; }

    private void UpdateHasSelectedItemsWithChanges()
    {
        // Without a session nothing counts as having changes, so revert and commit stay disabled.
        if (_versionControlSessionService?.CurrentVersionControlSession == null)
        {
            this.HasSelectedItemsWithChanges = false;
            return;
        }

        // Falls back to an empty list when the source or selection is not yet built, giving false
        // rather than throwing.
        var selectedItems = this.ComponentSource?.RowSelection?.SelectedItems?.ToList()
                            ?? new List<DynamicProxy<SqlComponent>>();

        var selectedDynamicItems = selectedItems.OfType<DynamicProxy<SqlComponent>>();
        this.HasSelectedItemsWithChanges = selectedDynamicItems.Any(this.HasRevertableChanges);
    }

    private async Task InitializeGitComponentViewModel()
    {
        _logger.LogDebug("InitializeGitComponentViewModel called");
        _logger.LogInformation("Version control session: {Session}",
            _versionControlSessionService?.CurrentVersionControlSession?.GetType().Name ?? "null");

        // Only a Git session that reports IsValid loads branches. Other systems and invalid
        // sessions just log a warning and leave branches and statuses unchanged.
        if (_versionControlSessionService?.CurrentVersionControlSession is GitVersionControlSession
                gitVersionControlSession &&
            gitVersionControlSession.IsValid)
        {
            _logger.LogInformation("Git session is valid, initializing");

            // First try to load cached branches from session model
            this.LoadCachedBranches();

            // If no cached branches, try to fetch from git
            if (this.GitVersionControlBranches == null || this.GitVersionControlBranches.Count == 0)
            {
                try
                {
                    var branches = await gitVersionControlSession.GetBranches(true, true);
                    this.GitVersionControlBranches = branches.ToList();
                    _logger.LogInformation(
                        "Loaded {Count} branches from Git",
                        this.GitVersionControlBranches.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "InitializeGitComponentViewModel - Failed to load branches");
                }
            }

            this.UpdateLimitedBranches();

            _logger.LogInformation("Calling UpdateVersionControlStatusGit from InitializeGitComponentViewModel");
            this.UpdateVersionControlStatusGit();
        }
        else
        {
            _logger.LogWarning(
                "Git session is not valid or not available. CurrentVersionControlSession: {SessionType}",
                _versionControlSessionService?.CurrentVersionControlSession?.GetType().Name ?? "null");
        }
    }

    /// <summary>
    /// Merges cached local then remote branches from the session model. When both are null or
    /// empty, GitVersionControlBranches is left as it was.
    /// </summary>
    private void LoadCachedBranches()
    {
        if (_versionControlSessionService?.VersionControlSessionModel == null)
        {
            return;
        }

        var localBranches = _versionControlSessionService.VersionControlSessionModel.VersionControlSessionLocalBranches;
        var remoteBranches = _versionControlSessionService.VersionControlSessionModel.VersionControlSessionRemoteBranches;

        if ((localBranches == null || localBranches.Count == 0) &&
            (remoteBranches == null || remoteBranches.Count == 0))
        {
            return;
        }

        var allBranches = new List<IVersionControlBranch>();

        if (localBranches != null)
        {
            allBranches.AddRange(localBranches);
        }

        if (remoteBranches != null)
        {
            allBranches.AddRange(remoteBranches);
        }

        this.GitVersionControlBranches = allBranches;
        this.UpdateLimitedBranches();

        _logger.LogDebug(
            "Loaded {Count} cached branches from version control session",
            this.GitVersionControlBranches.Count);
    }

    /// <summary>
    /// Local branches come first because false sorts before true on IsRemote, then by name. Only
    /// the first MAX_BRANCHES_IN_MENU go to the menu; HasMoreBranches tells the view more exist. An
    /// empty or null source gives an empty list and false.
    /// </summary>
    private void UpdateLimitedBranches()
    {
        if (this.GitVersionControlBranches == null || this.GitVersionControlBranches.Count == 0)
        {
            this.GitVersionControlBranchesLimited = new List<IVersionControlBranch>();
            this.HasMoreBranches = false;
            return;
        }

        // Sort branches: local at the top, remote at the bottom, each section sorted by name
        var sortedBranches = this.GitVersionControlBranches
            .OrderBy(b => b.IsRemote)
            .ThenBy(b => b.BranchName)
            .ToList();

        this.GitVersionControlBranchesLimited = sortedBranches.Take(MAX_BRANCHES_IN_MENU).ToList();
        this.HasMoreBranches = sortedBranches.Count > MAX_BRANCHES_IN_MENU;

        _logger.LogDebug(
            "Limited branches: {LimitedCount} of {TotalCount}, HasMore: {HasMore}",
            this.GitVersionControlBranchesLimited.Count,
            this.GitVersionControlBranches.Count,
            this.HasMoreBranches);
    }

    /// <summary>
    /// Compare, diff and history actions need exactly one selected item and a current session. The
    /// session is read only when SelectedItemsCount changes, so a session appearing later does not
    /// re-enable the command until the selection changes.
    /// </summary>
    private IObservable<bool> CanCompareBranch()
    {
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            count => count == 1 && _versionControlSessionService?.CurrentVersionControlSession != null);
    }

    private IObservable<bool> CanCompareIncoming()
    {
        // Compare incoming should be available when we have exactly one item selected
        // and a valid version control session (Git)
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            count => count == 1 && _versionControlSessionService?.CurrentVersionControlSession != null);
    }

    /// <summary>
    /// Can compare with remote should be available when we have exactly one item selected
    /// and a valid version control session (Git)
    /// </summary>
    private IObservable<bool> CanCompareWithRemote()
    {
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            count => count == 1 && _versionControlSessionService?.CurrentVersionControlSession != null);
    }

    private IObservable<bool> CanCompareWithLocal()
    {
        // Compare with local should be available when we have exactly one item selected
        // and a valid version control session (Git)
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            count => count == 1 && _versionControlSessionService?.CurrentVersionControlSession != null);
    }

    private async Task SelectBranchToCompareAsync()
    {
        _logger.LogInformation("SelectBranchToCompareAsync - Opening branch selection dialog");

        if (this.GitVersionControlBranches == null || this.GitVersionControlBranches.Count == 0)
        {
            var message = MessageBoxHelper
                .GetInformationMessageBox("No Branches", "No branches are available for comparison.");
            await message.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        // Look up the current branch so the picker can show a "current" marker.
        // A timeout/failure falls back to no marker rather than blocking the dialog.
        string? currentBranchName = null;
        // The lookup is capped at five seconds; on timeout or any failure the dialog opens with no
        // current-branch marker.
        if (_versionControlSessionService?.CurrentVersionControlSession is GitVersionControlSession gitSessionForProbe
            && gitSessionForProbe.IsValid)
        {
            try
            {
                using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var current = await gitSessionForProbe.GetCurrentBranch(probeCts.Token);
                currentBranchName = current?.BranchName;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "GetCurrentBranch failed while opening compare-branch dialog; proceeding without current-branch indicator");
            }
        }

        // Same order as the menu list, but without the limit, so the dialog offers every branch.
        var sortedBranches = this.GitVersionControlBranches
            .OrderBy(b => b.IsRemote)
            .ThenBy(b => b.BranchName)
            .ToList();

        var dialog = new BranchSelectionDialog(sortedBranches, currentBranchName, "Compare");

        var result = await dialog.ShowDialog<BranchSelectionResult?>(WindowHelper.Instance.MainWindow);

        // Only picking an existing, non-empty branch starts a compare; cancelling or another mode
        // does nothing.
        if (result?.Mode == BranchSelectionMode.Switch &&
            !string.IsNullOrEmpty(result.BranchName))
        {
            _logger.LogInformation("Branch selected: {BranchName}", result.BranchName);
            await this.CompareBranchAsync(result.BranchName);
        }
    }

    private IObservable<bool> CanShowVersionControlDiff()
    {
        // Enable when exactly one item is selected and we have a valid version control session
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            count =>
            {
                return count == 1 && _versionControlSessionService?.CurrentVersionControlSession != null;
            });
    }

    private IObservable<bool> CanShowVersionControlHistory()
    {
        // Enable when exactly one item is selected and we have a valid version control session
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            count => count == 1 && _versionControlSessionService?.CurrentVersionControlSession != null);
    }

    /// <summary>
    /// Revert and commit need at least one selected item that HasRevertableChanges accepts.
    /// HasSelectedItemsWithChanges is recomputed by UpdateHasSelectedItemsWithChanges.
    /// </summary>
    private IObservable<bool> CanRevertChanges()
    {
        // Enable when one or more items with changes are selected and we have a valid version control session
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            x => x.HasSelectedItemsWithChanges,
            (count, hasChanges) => count >= 1 && hasChanges &&
                                   _versionControlSessionService?.CurrentVersionControlSession != null);
    }

    private IObservable<bool> CanCommitChanges()
    {
        // Enable when one or more items with changes are selected and we have a valid version control session
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            x => x.HasSelectedItemsWithChanges,
            (count, hasChanges) => count >= 1 && hasChanges &&
                                   _versionControlSessionService?.CurrentVersionControlSession != null);
    }

    /// <summary>
    /// Returns true when the component represents an untracked file in the working tree
    /// (Untracked, New or FileAdded status).
    /// </summary>
    private static bool IsNewUntracked(DynamicProxy<SqlComponent> component)
    {
        var status = component.GetProperty<string?>(nameof(SqlComponent.VersionStatus));
        if (string.IsNullOrEmpty(status))
        {
            return false;
        }

        foreach (var token in status.Split(new[] { ',', '|' }))
        {
            if (Enum.TryParse<VersionControlFileStatus>(token.Trim(), out var parsed) &&
                parsed is VersionControlFileStatus.Untracked or VersionControlFileStatus.New or VersionControlFileStatus.FileAdded)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the wording by how many tracked and new files there are. Messages that include new
    /// files warn that they will be deleted from disk.
    /// </summary>
    private static string BuildRevertConfirmMessage(
        List<DynamicProxy<SqlComponent>> trackedItems,
        List<DynamicProxy<SqlComponent>> newItems)
    {
        if (newItems.Count == 0)
        {
            return trackedItems.Count == 1
                ? $"Are you sure you want to revert all uncommitted changes to:\n\n{trackedItems[0].ProxiedObject.FileName}"
                : $"Are you sure you want to revert all uncommitted changes to {trackedItems.Count} files?";
        }

        if (trackedItems.Count == 0)
        {
            return newItems.Count == 1
                ? $"Are you sure you want to discard the new file:\n\n{newItems[0].ProxiedObject.FileName}\n\nIt will be deleted from disk."
                : $"Are you sure you want to discard {newItems.Count} new file(s)?\n\nThey will be deleted from disk.";
        }

        return $"Revert {trackedItems.Count} tracked file(s) and discard {newItems.Count} new file(s)?\n\nNew files will be deleted from disk.";
    }

    /// <summary>
    /// A status counts as revertable if any of its ','- or '|'-separated tokens is one of the
    /// listed values. None, NotFound and unparsable tokens never count.
    /// </summary>
    private bool HasRevertableChanges(DynamicProxy<SqlComponent> component)
    {
        // Check if component has revertable changes based on version status
        var status = component.GetProperty<string?>(nameof(SqlComponent.VersionStatus));
        if (string.IsNullOrEmpty(status))
        {
            return false;
        }

        // VersionStatus stores the Git status we computed: either a single status name
        // (e.g. "Deleted") or two comma-joined statuses when both staged and
        // unstaged, e.g. "Modified,Deleted". Split on both ',' and '|' so
        // either separator form is handled, then accept any revertable status.
        foreach (var token in status.Split(new[] { ',', '|' }))
        {
            if (!Enum.TryParse<VersionControlFileStatus>(token.Trim(), out var parsed))
            {
                continue;
            }

            switch (parsed)
            {
                case VersionControlFileStatus.Modified:
                case VersionControlFileStatus.FileModified:
                case VersionControlFileStatus.Added:
                case VersionControlFileStatus.FileAdded:
                case VersionControlFileStatus.Deleted:
                case VersionControlFileStatus.FileDeleted:
                case VersionControlFileStatus.Renamed:
                case VersionControlFileStatus.Copied:
                case VersionControlFileStatus.TypeChanged:
                case VersionControlFileStatus.Untracked:
                case VersionControlFileStatus.New:
                case VersionControlFileStatus.Conflicts:
                case VersionControlFileStatus.ModifiedSameName:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Updates version control indicators for all components using Git.
    /// A newer request supersedes an in-flight one through the token from
    /// <c>ResetVcsStatusToken</c>.
    /// </summary>
    private async void UpdateVersionControlStatusGit()
    {
        if (_isDisposed)
        {
            return;
        }

        // Taken before any early return so that even a call that finds no valid session still
        // cancels an older in-flight update.
        var ct = this.ResetVcsStatusToken();

        _logger.LogDebug("UpdateVersionControlStatusGit called");

        // Check if version control session is available
        if (_versionControlSessionService?.CurrentVersionControlSession is not GitVersionControlSession
                gitVersionControlSession ||
            !gitVersionControlSession.IsValid)
        {
            _logger.LogWarning("Git session is null or not valid");
            return;
        }

        try
        {
            // Get all component file paths - these are relative paths like "components/schema/file.sql"
            var componentsPath =
                System.IO.Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

            if (!System.IO.Directory.Exists(componentsPath))
            {
                _logger.LogWarning("Components path does not exist: {ComponentsPath}", componentsPath);
                return;
            }

            // Build a map from relative file path to component for efficient lookup
            // Relative paths are formatted as "components/schema/file.sql" to match VersionControlStatusEntry.FilePath
            var componentFileMap = new Dictionary<string, DynamicProxy<SqlComponent>>(StringComparer.OrdinalIgnoreCase);

            foreach (var tsqlComponent in _sourceCache.Items)
            {
                // Build relative path: "components/schema/file.sql"
                var relativePath = Path.Combine(
                    "components",
                    tsqlComponent.ProxiedObject.RelativeFileName
                ).Replace("\\", "/"); // VCS paths use forward slashes

                // TryAdd keeps the first component when two map to the same path ignoring case;
                // the later one gets no status update in this pass.
                componentFileMap.TryAdd(relativePath, tsqlComponent);
            }

            if (componentFileMap.Count == 0)
            {
                _logger.LogWarning("No component files to check version control status");
                return;
            }

            _logger.LogInformation("Checking Git status for {Count} files", componentFileMap.Count);

            // Track which files we've processed
            var processedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var updatedCount = 0;

            // Use GetPendingChanges to get the pending changes
            await foreach (var statusEntry in gitVersionControlSession.GetPendingChanges(ct))
            {
                // Pending changes outside the loaded components (other folders, unknown files) are
                // ignored.
                if (!componentFileMap.TryGetValue(statusEntry.FilePath, out var component))
                {
                    continue;
                }

                processedFiles.Add(statusEntry.FilePath);

                string statusString;
                // Both staged and unstaged gives "FileStatus,StagedFileStatus", unstaged first,
                // e.g. "Modified,Deleted". HasRevertableChanges and IsNewUntracked split on ',' to
                // read either part.
                if (statusEntry is { IsStaged: true, IsUnStaged: true })
                {
                    statusString = $"{statusEntry.FileStatus},{statusEntry.StagedFileStatus}";
                }
                else if (statusEntry.IsStaged)
                {
                    statusString = statusEntry.StagedFileStatus.ToString();
                }
                else
                {
                    statusString = statusEntry.FileStatus.ToString();
                }

                component.ProxiedObject.VersionStatus = statusString;

                updatedCount++;
            }

            // Component files that weren't in pending changes are unchanged or not present
            foreach (var kvp in componentFileMap)
            {
                if (!processedFiles.Contains(kvp.Key))
                {
                    // File wasn't in pending changes - it's unchanged or not present on disk.
                    // Preserve "NotFound" markers; clear the others.
                    var existing = kvp.Value.GetProperty<string?>(nameof(SqlComponent.FileStatus));
                    kvp.Value.ProxiedObject.VersionStatus =
                        string.Equals(existing, nameof(VersionControlFileStatus.NotFound), StringComparison.OrdinalIgnoreCase)
                            ? nameof(VersionControlFileStatus.NotFound)
                            : VersionControlFileStatus.None.ToString();
                    updatedCount++;
                }
            }

            // A superseded run stops here, so stale statuses are not flushed over those of the
            // newer run.
            ct.ThrowIfCancellationRequested();
            await this.FlushVersionStatusToUi(componentFileMap);

            _logger.LogInformation("Updated Git status for {UpdatedCount} components", updatedCount);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Git status update cancelled (superseded by newer request)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(this.UpdateVersionControlStatusGit));
        }
    }

    /// <summary>
    /// Updates the version control status for all loaded components using the appropriate
    /// version control system.
    /// Debounced: coalesces rapid invocations into one query per quiet window.
    /// </summary>
    private void UpdateVersionControlStatus()
    {
        if (_isDisposed)
        {
            return;
        }

        // Check if version control session is available
        var versionControlSession = _versionControlSessionService?.CurrentVersionControlSession;
        if (versionControlSession is not { IsValid: true })
        {
            return;
        }

        CancellationToken token;
        lock (_vcsDebounceLock)
        {
            // Cancel before Dispose so the pending Task.Delay sees cancellation and its
            // continuation exits through IsCanceled.
            _vcsDebounceCts?.Cancel();
            _vcsDebounceCts?.Dispose();
            _vcsDebounceCts = new CancellationTokenSource();
            token = _vcsDebounceCts.Token;
        }

        // Debounce: each call cancels the previous delay, so a burst of calls within VcsDebounceMs
        // runs the status query only once, after the last call. The lock keeps two threads from
        // both replacing and disposing the same source.
        Task.Delay(VcsDebounceMs, token).ContinueWith(t =>
        {
            // Check for cancellation to prevent race conditions after delay
            if (t.IsCanceled || _isDisposed)
            {
                return;
            }

            // The continuation runs on a thread-pool thread (TaskScheduler.Default), so the status
            // refresh is posted to the UI thread. Disposal and session validity are checked again
            // because either can change between the delay and the post.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                var session = _versionControlSessionService?.CurrentVersionControlSession;
                if (session is not { IsValid: true })
                {
                    return;
                }

                // Select appropriate version control method based on system
                if (session.VersionControlSystem == VersionControlSystem.Tfsvc)
                {
                    UpdateVersionControlStatusTfs();
                    return;
                }

                // Default to Git for all other version control systems
                UpdateVersionControlStatusGit();
            });
        }, TaskScheduler.Default);
    }
}
