/*
 * Builds an ordered checklist of finalize steps from the commits, deployment file, tag,
 * version-control mode and pipeline passed to SetContext, then runs the executable steps in
 * PushAsync in a fixed order: commit deployment file, apply tag, empty commit, push or finalize,
 * trigger pipeline. Steps are matched by their display name, and each run updates the step's
 * Status and Detail. The fields stored by SetContext feed the step implementations, and _pushCts
 * is shared between PushAsync and CancelPush. IsGitMode must be set before SetContext, because it
 * decides which steps are added. A failed deployment-file commit or a failed push (other than a
 * rejection) stops the run, while tag, empty-commit and pipeline failures are recorded and the run
 * continues.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Client.Contracts.Models;
using EldeTia.Azure;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Git;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class PushSubViewModel : ViewModelBase
{
    /// <summary>
    /// The current session is read when PushAsync starts rather than at construction, so it
    /// reflects whatever session is active at that moment.
    /// </summary>
    private readonly IVersionControlSessionService _versionControlSessionService;
    /// <summary>
    /// Only an AzureTaskTrackingSession can trigger a pipeline; any other value, or null, makes
    /// that step fail.
    /// </summary>
    private IActivitySession? _activitySession;
    /// <summary>
    /// Stored by SetContext and read later by the step implementations; a blank path means no
    /// "Commit Deployment File" step was added.
    /// </summary>
    private string? _deploymentFilePath;
    private string? _labelToApply;
    private string? _pipelineName;
    private string? _pipelineBranch;
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private string _statusMessage = string.Empty;
    /// <summary>
    /// True when SetContext received zero commits; it chooses between the empty-commit branch and
    /// the deployment-file push branch.
    /// </summary>
    private bool _noCommits;
    private string _labelPreview = string.Empty;
    private string? _deploymentFileSummary;
    private int _deploymentItemCount;
    private string? _workItemId;
    private bool _isGitMode;
    private bool _isPushing;
    private bool _isFinalized;
    /// <summary>
    /// Recreated at the start of each PushAsync run; while it is still null, CancelPush has nothing
    /// to cancel.
    /// </summary>
    private CancellationTokenSource? _pushCts;

    public PushSubViewModel(IVersionControlSessionService versionControlSessionService)
    {
        ArgumentNullException.ThrowIfNull(versionControlSessionService);

        _versionControlSessionService = versionControlSessionService;

        // ReactiveUI keeps a command from executing again while a previous execution is still
        // running.
        PushCommand = ReactiveCommand.CreateFromTask(PushAsync);
        CloseCommand = ReactiveCommand.Create(RequestClose);
        CancelCommand = ReactiveCommand.Create(CancelPush);
    }

    public ObservableCollection<CommitRecord> CommitSummary { get; } = [];

    public ObservableCollection<FinalizeAction> Actions { get; } = [];

    /// <summary>
    /// Computed on read and not notified automatically, so SetContext raises its change by hand
    /// after rebuilding Actions.
    /// </summary>
    public bool HasActions => Actions.Count > 0;

    /// <summary>
    /// True when there are actions still pending execution.
    /// </summary>
    public bool HasPendingActions =>
        Actions.Any(a => a.Status == FinalizeActionStatus.Pending);

    public ReactiveCommand<Unit, Unit> PushCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public string? DeploymentFileSummary
    {
        get => _deploymentFileSummary;
        private set => this.RaiseAndSetIfChanged(ref _deploymentFileSummary, value);
    }

    public int DeploymentItemCount
    {
        get => _deploymentItemCount;
        private set => this.RaiseAndSetIfChanged(ref _deploymentItemCount, value);
    }

    public string? WorkItemId
    {
        get => _workItemId;
        private set => this.RaiseAndSetIfChanged(ref _workItemId, value);
    }

    public bool IsGitMode
    {
        get => _isGitMode;
        // Has a public setter because SetContext reads it when building the list; changing it
        // afterwards does not rebuild Actions.
        set => this.RaiseAndSetIfChanged(ref _isGitMode, value);
    }

    public bool IsPushing
    {
        get => _isPushing;
        private set => this.RaiseAndSetIfChanged(ref _isPushing, value);
    }

    public bool IsFinalized
    {
        get => _isFinalized;
        private set => this.RaiseAndSetIfChanged(ref _isFinalized, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public string LabelPreview
    {
        get => _labelPreview;
        private set => this.RaiseAndSetIfChanged(ref _labelPreview, value);
    }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// Resets all run state and rebuilds Actions from scratch. Items created with Success or
    /// Skipped are informational. Items created without an explicit status are the ones PushAsync
    /// looks up and executes.
    /// </summary>
    public void SetContext(
        IReadOnlyList<CommitRecord> commits,
        string? deploymentFileName, int deploymentItemCount, string? workItemId,
        string? deploymentFilePath = null, string? labelToApply = null,
        bool deploymentFileSaved = false, string? pipelineName = null,
        string? pipelineBranch = null, IActivitySession? activitySession = null)
    {
        // Cleared before refilling, so calling SetContext again does not duplicate commits.
        CommitSummary.Clear();

        foreach (var c in commits)
        {
            CommitSummary.Add(c);
        }

        DeploymentFileSummary = deploymentFileName;
        DeploymentItemCount = deploymentItemCount;
        WorkItemId = workItemId;
        _deploymentFilePath = deploymentFilePath;
        _labelToApply = labelToApply;
        _pipelineName = pipelineName;
        _pipelineBranch = pipelineBranch;
        _activitySession = activitySession;
        // The preview is shown even outside Git mode, although the tag step itself is only added
        // in Git mode.
        LabelPreview = labelToApply ?? string.Empty;
        IsFinalized = false;
        StatusMessage = string.Empty;
        _noCommits = false;

        // Build the action list based on current state
        Actions.Clear();
        // Step numbers count every added item, informational ones included, so they run 1, 2, 3…
        // with no gaps.
        int step = 1;

        // Informational — work item allocation
        if (!string.IsNullOrWhiteSpace(workItemId))
        {
            Actions.Add(new FinalizeAction(step++, "Work Item Allocated", $"Task #{workItemId}", FinalizeActionStatus.Success));
        }
        else
        {
            Actions.Add(new FinalizeAction(step++, "Work Item Allocated", "No work item assigned", FinalizeActionStatus.Skipped));
        }

        // Commits already done
        if (commits.Count > 0)
        {
            // Counts files across all commits, with a null FilePaths counting as 0. For example,
            // commits with 3 and 0 files give "3 files in 2 commits", while commits with no files
            // at all give "2 commits".
            var fileCount = 0;
            foreach (var c in commits)
            {
                fileCount += c.FilePaths?.Count ?? 0;
            }

            var commitDetail = fileCount > 0
                ? $"{fileCount} file{(fileCount == 1 ? "" : "s")} in {commits.Count} commit{(commits.Count == 1 ? "" : "s")}"
                : $"{commits.Count} commit{(commits.Count == 1 ? "" : "s")}";
            Actions.Add(new FinalizeAction(step++, "Changes Committed", commitDetail, FinalizeActionStatus.Success));
        }
        else
        {
            Actions.Add(new FinalizeAction(step++, "Changes Committed", "No commits", FinalizeActionStatus.Skipped));
            _noCommits = true;
        }

        // Deployment file already saved
        if (deploymentFileSaved)
        {
            // The name falls back to "deployment.xml" when it is null, and the count is
            // pluralised, for example "deployment.xml (1 item)".
            Actions.Add(new FinalizeAction(step++, "Deployment File Saved", $"{deploymentFileName ?? "deployment.xml"} ({deploymentItemCount} item{(deploymentItemCount == 1 ? "" : "s")})", FinalizeActionStatus.Success));
        }
        else
        {
            Actions.Add(new FinalizeAction(step++, "Deployment File", "Skipped", FinalizeActionStatus.Skipped));
        }

        // Deployment file to be committed by this step
        if (!string.IsNullOrWhiteSpace(deploymentFilePath))
        {
            // Added whenever a path is given, independent of deploymentFileSaved.
            Actions.Add(new FinalizeAction(step++, "Commit Deployment File", $"Commit {Path.GetFileName(deploymentFilePath)} to version control"));
        }

        // Apply tag/label (Git only)
        if (IsGitMode && !string.IsNullOrWhiteSpace(labelToApply))
        {
            Actions.Add(new FinalizeAction(step++, "Apply Tag", $"Tag: {labelToApply}"));
        }

        // Push to remote (only when there are commits to push, or will be after the file commit)
        if (IsGitMode && commits.Count > 0)
        {
            // The chain picks one push-type step. Git with commits gives Push. Git with no commits
            // and no file gives Empty Commit plus Push. Git with no commits but a file gives Push.
            // Non-Git with commits gives Finalize. Non-Git with no commits gives nothing.
            Actions.Add(new FinalizeAction(step++, "Push", "Push committed changes to remote"));
        }
        else if (IsGitMode && _noCommits && string.IsNullOrWhiteSpace(deploymentFilePath))
        {
            // No commits and no deployment file — create empty commit with work item
            var emptyCommitMessage = !string.IsNullOrWhiteSpace(workItemId)
                ? $"Trigger build for {workItemId}"
                : "Trigger build";
            // This text is built the same way in CreateEmptyCommitAsync, so the preview matches
            // the commit actually created.
            Actions.Add(new FinalizeAction(step++, "Empty Commit", $"Create empty commit: \"{emptyCommitMessage}\""));
            Actions.Add(new FinalizeAction(step++, "Push", "Push empty commit to remote"));
        }
        else if (IsGitMode && _noCommits && !string.IsNullOrWhiteSpace(deploymentFilePath))
        {
            Actions.Add(new FinalizeAction(step++, "Push", "Push deployment file commit to remote"));
        }
        else if (!IsGitMode && commits.Count > 0)
        {
            // PushAsync only calls Push for a Git session, so this step simply turns Success when
            // it is reached.
            Actions.Add(new FinalizeAction(step++, "Finalize", "Finalize pending changes"));
        }

        // Trigger pipeline (after push so code is available)
        if (!string.IsNullOrWhiteSpace(pipelineName))
        {
            // Added in either mode whenever a pipeline name is present; it runs last so pushed
            // code is available to the build.
            var pipelineDetail = string.IsNullOrWhiteSpace(pipelineBranch)
                ? $"Queue pipeline: {pipelineName}"
                : $"Queue pipeline: {pipelineName} (branch: {pipelineBranch})";
            Actions.Add(new FinalizeAction(step++, "Trigger Pipeline", pipelineDetail));
        }

        this.RaisePropertyChanged(nameof(HasActions));
        this.RaisePropertyChanged(nameof(HasPendingActions));

        // If there are no pending actions at all, mark as finalized immediately
        if (!HasPendingActions)
        {
            // For example, no work item, no commits, no saved file, no path and no pipeline in
            // non-Git mode leaves only Skipped items, so the dialog is finalized without running
            // anything.
            IsFinalized = true;
            StatusMessage = "Nothing to finalize.";
        }
    }

    public void RequestClose()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Steps are found by the exact Name strings used in SetContext, so renaming an item there
    /// silently removes it from execution. Steps already marked Success are skipped, so a second
    /// run after a partial failure resumes where the first run stopped.
    /// </summary>
    public async Task PushAsync()
    {
        // Each run gets a fresh token; the previous source is disposed first.
        _pushCts?.Dispose();
        _pushCts = new CancellationTokenSource();
        var ct = _pushCts.Token;

        try
        {
            IsPushing = true;

            // With no session, every pending step is marked Failed and IsFinalized stays false.
            var session = _versionControlSessionService.CurrentVersionControlSession;
            if (session is null)
            {
                MarkRemainingFailed("No version control session available");
                return;
            }

            // 1. Commit deployment file
            var commitAction = FindAction("Commit Deployment File");
            if (commitAction is not null && commitAction.Status != FinalizeActionStatus.Success)
            {
                // Cancellation is checked before each step starts, and the token is also passed
                // into the operations themselves.
                ct.ThrowIfCancellationRequested();
                commitAction.Status = FinalizeActionStatus.Running;
                try
                {
                    await CommitDeploymentFileAsync(session, ct);
                    commitAction.Status = FinalizeActionStatus.Success;
                }
                catch (Exception ex)
                {
                    commitAction.Status = FinalizeActionStatus.Failed;
                    commitAction.Detail = ex.Message;
                    // The rethrow reaches the outer catch, which marks every remaining pending
                    // step Failed with this message, so no tag, push or pipeline step runs.
                    throw;
                }
            }

            // 2. Apply label/tag
            var labelAction = FindAction("Apply Tag");
            if (labelAction is not null && labelAction.Status != FinalizeActionStatus.Success)
            {
                ct.ThrowIfCancellationRequested();
                labelAction.Status = FinalizeActionStatus.Running;
                try
                {
                    await ApplyLabelAsync(session, ct);
                    labelAction.Status = FinalizeActionStatus.Success;
                }
                catch (Exception ex)
                {
                    labelAction.Status = FinalizeActionStatus.Failed;
                    // Not rethrown: a tag failure is recorded but the push still runs.
                    labelAction.Detail = ex.Message;
                }
            }

            // 3. Create empty commit (when no commits and no deployment file)
            var emptyCommitAction = FindAction("Empty Commit");
            if (emptyCommitAction is not null && emptyCommitAction.Status != FinalizeActionStatus.Success)
            {
                ct.ThrowIfCancellationRequested();
                emptyCommitAction.Status = FinalizeActionStatus.Running;
                try
                {
                    await CreateEmptyCommitAsync(session, ct);
                    emptyCommitAction.Status = FinalizeActionStatus.Success;
                }
                catch (Exception ex)
                {
                    emptyCommitAction.Status = FinalizeActionStatus.Failed;
                    // Not rethrown, so the push step is still attempted after a failed empty
                    // commit.
                    emptyCommitAction.Detail = ex.Message;
                }
            }

            // 4. Push / Finalize
            var pushAction = FindAction("Push") ?? FindAction("Finalize");
            // Unlike the other steps this one has no Success check, so a rerun pushes again. Only
            // one of Push or Finalize is ever present in a given list.
            if (pushAction is not null)
            {
                ct.ThrowIfCancellationRequested();
                pushAction.Status = FinalizeActionStatus.Running;
                try
                {
                    // For a non-Git mode or a non-Git session nothing is executed here and the
                    // step is marked Success.
                    if (IsGitMode && session is GitVersionControlSession gitSession)
                    {
                        Log.LogInformation("Pushing committed changes via Git");
                        await gitSession.Push(ct);
                    }

                    pushAction.Status = FinalizeActionStatus.Success;
                }
                catch (GitPushRejectedException ex)
                {
                    pushAction.Status = FinalizeActionStatus.Failed;
                    // The message depends on IsRemoteAhead and tells the user how to proceed.
                    pushAction.Detail = ex.IsRemoteAhead
                        ? "Push was rejected because the remote branch has changes you don't have locally. Open the Incoming view to pull the latest changes, resolve any conflicts, then come back and retry."
                        : "Push was rejected by the remote server. This may be due to branch protection rules or server-side hooks. Contact your repository administrator if this is unexpected.";
                    // Returning here skips the pipeline, which stays Pending, and leaves
                    // IsFinalized and StatusMessage unchanged; the finally block still runs, so
                    // the user can retry after pulling.
                    return;
                }
                catch (Exception ex)
                {
                    pushAction.Status = FinalizeActionStatus.Failed;
                    pushAction.Detail = ex.Message;
                    // The outer catch then marks the pipeline step Failed with the same message.
                    throw; // Stop the pipeline on push failure
                }
            }

            // 5. Trigger pipeline (when configured)
            var pipelineAction = FindAction("Trigger Pipeline");
            if (pipelineAction is not null && pipelineAction.Status != FinalizeActionStatus.Success)
            {
                ct.ThrowIfCancellationRequested();
                pipelineAction.Status = FinalizeActionStatus.Running;
                try
                {
                    await TriggerPipelineAsync(ct);
                    pipelineAction.Status = FinalizeActionStatus.Success;
                }
                catch (Exception ex)
                {
                    pipelineAction.Status = FinalizeActionStatus.Failed;
                    pipelineAction.Detail = ex.Message;
                }
            }

            // The dialog counts as finalized only when no step failed; for example, a failed tag
            // followed by a successful push gives "completed with errors" with IsFinalized false.
            var anyFailed = Actions.Any(a => a.Status == FinalizeActionStatus.Failed);
            IsFinalized = !anyFailed;
            StatusMessage = anyFailed ? "Finalization completed with errors." : "Finalized successfully.";
            Log.LogInformation("Push/finalize completed successfully");
        }
        catch (OperationCanceledException)
        {
            Log.LogInformation("Finalization was cancelled");
            // Pending or running steps become Skipped, and "Cancelled" fills their Detail only
            // when it was null.
            MarkRemaining(FinalizeActionStatus.Skipped, "Cancelled");
            StatusMessage = "Finalization cancelled.";
            IsFinalized = true; // Stay open so user can read the summary
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Push failed");
            // Marks every still-pending or running step Failed with this exception's message.
            MarkRemainingFailed(ex.Message);
            // Do NOT set IsFinalized — leave dialog open so the user can see which action failed.
        }
        finally
        {
            IsPushing = false;
            // Status changes inside the run do not raise this computed property, so it is
            // refreshed once at the end.
            this.RaisePropertyChanged(nameof(HasPendingActions));
        }
    }

    // -------------------------------------------------------------------------
    // Helper: find action by name
    // -------------------------------------------------------------------------

    private FinalizeAction? FindAction(string name)
    {
        // Returns the first item with that exact name, or null when none matches.
        return Actions.Count > 0 ? Actions.FirstOrDefault(a => a.Name == name) : null;
    }

    // -------------------------------------------------------------------------
    // Helper: mark remaining actions as failed (when a fatal error occurs mid-pipeline)
    // -------------------------------------------------------------------------

    private void MarkRemainingFailed(string reason)
    {
        MarkRemaining(FinalizeActionStatus.Failed, reason);
    }

    private void MarkRemaining(FinalizeActionStatus status, string reason)
    {
        foreach (var action in Actions)
        {
            if (action.Status == FinalizeActionStatus.Pending ||
                action.Status == FinalizeActionStatus.Running)
            {
                action.Status = status;
                // The reason is written only when Detail is null, so any existing text is kept.
                action.Detail ??= reason;
            }
        }
    }

    // -------------------------------------------------------------------------
    // Action implementations
    // -------------------------------------------------------------------------

    private async Task CommitDeploymentFileAsync(IVersionControlSession session, CancellationToken ct)
    {
        // Uses the work item id in the commit message, or "release" when it is null.
        var comment = $"Update deployment file for {WorkItemId ?? "release"}";

        if (session is GitVersionControlSession git)
        {
            // Stages and commits only the deployment file; the push happens later in the push
            // step.
            await git.Stage([_deploymentFilePath!], ct);
            var sha = await git.Commit(comment, ct);
            Log.LogInformation("Committed deployment file via Git: {Sha}", sha);
        }
        else if (session is TfsVersionControlSession tfs)
        {
            var workItemIds = Array.Empty<int>();
            // The work item is linked only when the id parses as an integer: "1234" links 1234,
            // while a non-numeric id links nothing.
            if (!string.IsNullOrWhiteSpace(WorkItemId) && int.TryParse(WorkItemId, out var tfsId))
                workItemIds = [tfsId];

            // Refresh the deployment file (stamp LastModified) only when it exists on disk.
            if (File.Exists(_deploymentFilePath))
            {
                // The file is rewritten before PendChanges so the check-in sees it as modified.
                await RefreshDeploymentFileTimestampAsync(_deploymentFilePath!, ct);
            }
            await tfs.PendChanges([_deploymentFilePath!], ct);
            // The check-in is limited to the deployment file path, so other pending changes are
            // not included.
            var changesetId = await tfs.CheckIn(comment, workItemIds, [_deploymentFilePath!], ct);
            Log.LogInformation("Checked in deployment file via TFVC: changeset {ChangesetId}", changesetId);
        }
    }

    /// <summary>
    /// Re-serializes the deployment file with an updated LastModified timestamp.
    /// This forces TFVC's pending-change detection to flag the file as modified
    /// even when the XML content is otherwise identical to the server version.
    /// </summary>
    private async Task RefreshDeploymentFileTimestampAsync(string deploymentFilePath, CancellationToken ct)
    {
        // Cancellation inside is swallowed and other errors are logged, so this method does not
        // throw and the check-in continues either way.
        try
        {
            await TfsVersionControlSession.RunSerializedAsync(async () =>
            {
                const int maxAttempts = 4;
                for (var attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    try
                    {
                        var deployment = DeployFileLoader.DeserializeFromXml(deploymentFilePath);
                        // A deserialize-then-serialize round trip rewrites the same path in place.
                        DeployFileLoader.SerializeToXml(deployment, deploymentFilePath);
                        return;
                    }
                    catch (IOException ex) when (attempt < maxAttempts)
                    {
                        Log.LogInformation("Deployment file '{Path}' is locked (attempt {Attempt}/{Max}): {Message} — retrying", deploymentFilePath, attempt, maxAttempts, ex.Message);
                        // Backoff grows linearly: 150, 300 and 450 ms after attempts 1–3. An
                        // IOException on attempt 4 fails the filter and falls to the general catch
                        // below.
                        await Task.Delay(150 * attempt, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Any non-retried error is logged as a warning and not rethrown, so the
                        // check-in still runs.
                        Log.LogWarning(ex, "Failed to refresh deployment file timestamp before TFVC check-in; if the file content is unchanged from the server, CheckIn may reject with 'No pending changes'");
                        return;
                    }
                }
                Log.LogWarning("Deployment file '{Path}' remained locked after {Max} attempts; proceeding without refresh — if content is unchanged from server, CheckIn may reject with 'No pending changes'", deploymentFilePath, maxAttempts);
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task CreateEmptyCommitAsync(IVersionControlSession session, CancellationToken ct)
    {
        // The same text SetContext shows in the Empty Commit detail.
        var message = !string.IsNullOrWhiteSpace(WorkItemId)
            ? $"Trigger build for {WorkItemId}"
            : "Trigger build";

        if (session is GitVersionControlSession git)
        {
            var sha = await git.CommitEmpty(message, ct);
            Log.LogInformation("Created empty commit via Git: {Sha}", sha);
        }
        else
        {
            // Reached when IsGitMode was true but the actual session is not Git, since the mode
            // flag and the session type are set independently.
            throw new InvalidOperationException("Empty commits are only supported for Git repositories.");
        }
    }

    private async Task ApplyLabelAsync(IVersionControlSession session, CancellationToken ct)
    {
        try
        {
            // For a non-Git session nothing happens and PushAsync marks the tag step Success.
            if (session is GitVersionControlSession gitSession)
            {
                // Existence is checked first only to pick the log and Detail text; CreateTag is
                // called in both cases.
                var existed = await gitSession.TagExists(_labelToApply!, ct);
                await gitSession.CreateTag(_labelToApply!, message: null, ct);
                if (existed)
                {
                    Log.LogInformation("Replaced existing tag '{Label}' on HEAD", _labelToApply);
                    var labelAction = FindAction("Apply Tag");
                    if (labelAction is not null)
                    {
                        labelAction.Detail = "Existing tag moved to HEAD";
                    }
                }
                else
                {
                    Log.LogInformation("Applied tag '{Label}' on HEAD", _labelToApply);
                }
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to apply tag '{Label}'", _labelToApply);
            // Rethrown so PushAsync marks the tag step Failed with the message.
            throw;
        }
    }

    private async Task TriggerPipelineAsync(CancellationToken ct)
    {
        // Each guard's message becomes the pipeline step's Detail through the catch in PushAsync.
        if (string.IsNullOrWhiteSpace(_pipelineName))
        {
            throw new InvalidOperationException("No pipeline name configured.");
        }

        if (_activitySession is null)
        {
            throw new InvalidOperationException("No task tracking session connected. Pipeline trigger requires an Azure DevOps connection.");
        }

        if (_activitySession is not AzureTaskTrackingSession azureSession)
        {
            throw new InvalidOperationException("Pipeline trigger requires an Azure DevOps task tracking connection.");
        }

        // The first tuple element is discarded; only the build number is reported.
        var (_, buildNumber) = await azureSession.TriggerPipelineAsync(_pipelineName, _pipelineBranch, ct);
        Log.LogInformation("Triggered pipeline '{PipelineName}', Build #{BuildNumber}", _pipelineName, buildNumber);

        var pipelineAction = FindAction("Trigger Pipeline");
        if (pipelineAction is not null)
        {
            // Replaces the step's pipeline-name detail with the queued build number.
            pipelineAction.Detail = $"Build #{buildNumber} queued";
        }
    }

    private void CancelPush()
    {
        // Only signals the token. PushAsync notices it at the next step boundary or inside an
        // operation that observes the token.
        _pushCts?.Cancel();
        Log.LogInformation("Finalization cancelled by user");
    }

    #region Pipeline trigger helpers

    private class PipelineListResponse
    {
        public List<PipelineInfo>? Value { get; set; }
    }

    private class PipelineInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    private class PipelineRunResponse
    {
        public int Id { get; set; }
        public string? State { get; set; }
    }

    #endregion
}
