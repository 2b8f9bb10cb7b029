namespace EldeTia.Client.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.Git;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;

/// <inheritdoc cref="IActiveTaskService" />
public sealed class ActiveTaskService :
    IActiveTaskService,
    IHandle<VersionControlEvent>,
    IHandle<VersionControlBranchEvent>,
    IHandle<VersionControlStateEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ApplicationLoadedEvent>
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private readonly ILiteDbService _liteDbService;
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IActivityService _activityService;
    private readonly IEventAggregatorService _eventAggregatorService;
    /// <summary>
    /// Refreshes arrive concurrently from handler Task.Run calls. This lock keeps resolve, compare
    /// and assign atomic. RefreshCoreAsync is not reentrant, so nothing called inside it may call
    /// it again.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    // Set once the startup sweep has run. The first RunStartupSweepAsync flips this.
    private bool _startupSweepDone;

    /// <summary>
    /// Initializes a new instance of the <see cref="ActiveTaskService"/> class.
    /// </summary>
    /// <param name="liteDbService">Used for branch-association persistence.</param>
    /// <param name="versionControlSessionService">Provides the current VCS session.</param>
    /// <param name="activityService">Used to fall back to regex-derived task ids.</param>
    /// <param name="eventAggregatorService">Used to publish <see cref="ActiveTaskChangedEvent"/>.</param>
    public ActiveTaskService(
        ILiteDbService liteDbService,
        IVersionControlSessionService versionControlSessionService,
        IActivityService activityService,
        IEventAggregatorService eventAggregatorService)
    {
        _liteDbService = liteDbService;
        _versionControlSessionService = versionControlSessionService;
        _activityService = activityService;
        _eventAggregatorService = eventAggregatorService;

        // Handlers can fire as soon as construction returns, before any caller has used the
        // service.
        _eventAggregatorService.Subscribe(this);
    }

    /// <inheritdoc />
    public string? CurrentTaskId { get; private set; }

    /// <inheritdoc />
    public string? CurrentBranchKey { get; private set; }

    /// <inheritdoc />
    public bool IsExplicitAssignment { get; private set; }

    /// <inheritdoc />
    public Task RefreshAsync() => this.RefreshCoreAsync();

    /// <inheritdoc />
    public async Task AssignAsync(string workItemId)
    {
        // Blank ids are ignored silently. Suppressing a task goes through ClearAsync instead.
        if (string.IsNullOrWhiteSpace(workItemId))
        {
            return;
        }

        // Make sure we know which branch to attach the task to. The cached
        // value is null until the first refresh, so refresh first in that case.
        if (this.CurrentBranchKey == null)
        {
            await this.RefreshCoreAsync();
        }

        // Still empty after a refresh means no valid session or no branch name.
        if (string.IsNullOrEmpty(this.CurrentBranchKey))
        {
            Log.LogDebug("AssignAsync skipped — no active branch");
            return;
        }

        try
        {
            _liteDbService.UpsertBranchAssociation(new BranchAssociation
                                                   {
                                                       BranchKey = this.CurrentBranchKey,
                                                       WorkItemId = workItemId,
                                                       AssignedAt = DateTime.UtcNow,
                                                   });
            Log.LogInformation("Assigned task '{Task}' to branch '{Branch}'", workItemId, this.CurrentBranchKey);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to upsert branch association for '{Branch}'", this.CurrentBranchKey);
            // On a failed write no refresh runs, so the current state and events stay unchanged.
            return;
        }

        await this.RefreshCoreAsync();
    }

    /// <inheritdoc />
    public async Task ClearAsync()
    {
        // Unlike ClearForBranchAsync, this keeps a row with an empty id, so the branch name's
        // regex match stays suppressed.
        if (this.CurrentBranchKey == null)
        {
            await this.RefreshCoreAsync();
        }

        if (string.IsNullOrEmpty(this.CurrentBranchKey))
        {
            return;
        }

        try
        {
            // Empty WorkItemId is a deliberate "no task" marker. From the
            // resolver's perspective this is "an explicit row exists", so the
            // regex fallback is skipped for this branch.
            _liteDbService.UpsertBranchAssociation(new BranchAssociation
                                                   {
                                                       BranchKey = this.CurrentBranchKey,
                                                       WorkItemId = string.Empty,
                                                       AssignedAt = DateTime.UtcNow,
                                                   });
            Log.LogInformation("Suppressed task for branch '{Branch}'", this.CurrentBranchKey);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to suppress task association for '{Branch}'", this.CurrentBranchKey);
            return;
        }

        await this.RefreshCoreAsync();
    }

    /// <inheritdoc />
    public async Task AssignToBranchAsync(string branchKey, string workItemId)
    {
        if (string.IsNullOrWhiteSpace(branchKey) || string.IsNullOrWhiteSpace(workItemId))
        {
            return;
        }
        try
        {
            _liteDbService.UpsertBranchAssociation(new BranchAssociation
            {
                BranchKey = branchKey,
                WorkItemId = workItemId,
                AssignedAt = DateTime.UtcNow,
            });
            Log.LogInformation("Assigned task '{Task}' to branch '{Branch}'", workItemId, branchKey);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to upsert branch association for '{Branch}'", branchKey);
            return;
        }
        // The refresh always runs, even when branchKey is not the current branch.
        await this.RefreshCoreAsync();
    }

    /// <inheritdoc />
    public async Task ClearForBranchAsync(string branchKey)
    {
        if (string.IsNullOrWhiteSpace(branchKey))
        {
            return;
        }
        try
        {
            // Deleting the row, rather than storing an empty id, re-enables the regex fallback for
            // this branch.
            _liteDbService.DeleteBranchAssociation(branchKey);
            Log.LogInformation("Cleared task association for branch '{Branch}'", branchKey);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to delete branch association for '{Branch}'", branchKey);
            return;
        }
        // Ordinal match. When nothing has been refreshed yet, CurrentBranchKey is null and no
        // refresh runs.
        if (string.Equals(branchKey, this.CurrentBranchKey, StringComparison.Ordinal))
        {
            await this.RefreshCoreAsync();
        }
    }

    /// <summary>
    /// Recomputes the active task and publishes <see cref="ActiveTaskChangedEvent"/>
    /// when the value actually changed.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        await this._refreshLock.WaitAsync();
        try
        {
            var (branchKey, taskId, isExplicit) = await this.ResolveAsync();

            // All three values count. A task "X" that moves from regex-derived to explicit changes
            // only isExplicit, yet still publishes.
            var changed = !string.Equals(branchKey, this.CurrentBranchKey, StringComparison.Ordinal)
                          || !string.Equals(taskId, this.CurrentTaskId, StringComparison.Ordinal)
                          || isExplicit != this.IsExplicitAssignment;

            // Properties are updated before publishing, inside the lock. Subscribers that read
            // them back see the published values.
            this.CurrentBranchKey = branchKey;
            this.CurrentTaskId = taskId;
            this.IsExplicitAssignment = isExplicit;

            if (changed)
            {
                _eventAggregatorService.PublishOnBackgroundThread(new ActiveTaskChangedEvent(taskId, branchKey, isExplicit));
                Log.LogDebug(
                    "Active task refreshed: branch='{Branch}', task='{Task}', explicit={Explicit}",
                    branchKey,
                    taskId,
                    isExplicit);
            }
        }
        catch (Exception ex)
        {
            // On failure the previous values stay and no event is published.
            Log.LogWarning(ex, "Failed to refresh active task");
        }
        finally
        {
            this._refreshLock.Release();
        }
    }

    /// <summary>
    /// Resolves the current <c>(branchKey, taskId, isExplicit)</c> tuple. Falls back
    /// to the regex-of-branch-name derivation when no explicit association exists.
    /// </summary>
    private async Task<(string? BranchKey, string? TaskId, bool IsExplicit)> ResolveAsync()
    {
        // A missing or invalid session resolves to all null. If a branch was set before, the
        // refresh publishes a cleared event.
        var vcs = this._versionControlSessionService.CurrentVersionControlSession;
        if (vcs is null || !vcs.IsValid)
        {
            return (null, null, false);
        }

        string? branchKey;
        if (vcs.VersionControlSystem == VersionControlSystem.Git)
        {
            var branch = await vcs.GetCurrentBranch(CancellationToken.None);
            // No current branch gives a null key, which is treated like no session.
            branchKey = branch?.BranchName;
        }
        else
        {
            // Path-based key for other version control systems: the
            // working copy is the natural identity for these.
            branchKey = vcs.LocalWorkspacePath;
        }

        if (string.IsNullOrEmpty(branchKey))
        {
            return (null, null, false);
        }

        try
        {
            var association = _liteDbService.GetBranchAssociation(branchKey);
            if (association is not null)
            {
                var taskId = association.WorkItemId;
                // An explicit empty id yields task null with isExplicit true, and the regex
                // fallback is skipped.
                return string.IsNullOrEmpty(taskId)
                           ? (branchKey, null, true)
                           : (branchKey, taskId, true);
            }
        }
        catch (Exception ex)
        {
            // A failed read falls through to the regex fallback instead of reporting no task.
            Log.LogWarning(ex, "Failed to read branch association for '{Branch}'", branchKey);
        }

        // No explicit row — fall back to regex derivation for git branches.
        if (vcs.VersionControlSystem == VersionControlSystem.Git)
        {
            // Only git keys use the regex. Path-keyed workspaces get a task only from an explicit
            // row.
            var regex = _activityService.ActivitySession?.TaskIdRegEx;
            var derived = Common.Utils.BranchNameParser.ExtractWorkItemReference(branchKey, regex);
            if (!string.IsNullOrEmpty(derived))
            {
                return (branchKey, derived, false);
            }
        }

        return (branchKey, null, false);
    }

    // ── Startup maintenance ─────────────────────────────────────────────

    /// <summary>
    /// Prunes branch-association rows that no longer correspond to a real
    /// git branch in the current workspace, so stale entries don't accumulate
    /// as branches are created and deleted over time.
    /// </summary>
    /// <remarks>
    /// Runs on <see cref="ApplicationLoadedEvent"/>. Idempotent (one-shot guard)
    /// and best-effort: if no valid git session is loaded at that moment, the
    /// sweep is skipped silently; the next startup will handle it.
    /// </remarks>
    private async Task RunStartupSweepAsync()
    {
        if (this._startupSweepDone)
        {
            return;
        }

        // Mark immediately so a repeated ApplicationLoadedEvent cannot schedule two sweeps.
        this._startupSweepDone = true;

        try
        {
            // The done flag is already set, so an early return here skips the sweep for the rest
            // of this process.
            if (this._versionControlSessionService.CurrentVersionControlSession is not GitVersionControlSession gitSession || !gitSession.IsValid)
            {
                // No active git session yet — try again on the next startup.
                return;
            }

            IReadOnlyList<BranchAssociation> all;
            try
            {
                all = _liteDbService.GetAllBranchAssociations();
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Branch association sweep skipped — couldn't read associations");
                return;
            }

            if (all.Count == 0)
            {
                return;
            }

            var localBranches = await gitSession.GetBranches(getLocalBranches: true, getRemoteBranches: false);
            // Ordinal set: a row whose key differs from a local branch only by case is pruned.
            var localNames = new HashSet<string>(localBranches.Select(b => b.BranchName), StringComparer.Ordinal);

            var pruned = 0;
            // Git keys hold only the branch name. A row stored under another repository's
            // workspace is pruned when no local branch here has that name.
            foreach (var assoc in all)
            {
                // Heuristic: only prune rows whose key looks like a git branch
                // name. The same table stores server paths ("$/Repo/Trunk")
                // and working-copy paths ("C:/Some/Path") — none of those should
                // be sweep targets here, even if they're absent from the current
                // git branch list.
                if (!LooksLikeGitBranchName(assoc.BranchKey))
                {
                    continue;
                }

                if (localNames.Contains(assoc.BranchKey))
                {
                    continue;
                }

                // A failed delete is logged and the loop continues with the remaining rows.
                try
                {
                    _liteDbService.DeleteBranchAssociation(assoc.BranchKey);
                    pruned++;
                }
                catch (Exception ex)
                {
                    Log.LogWarning(ex, "Failed to delete stale branch association '{Key}'", assoc.BranchKey);
                }
            }

            if (pruned > 0)
            {
                Log.LogInformation("Branch association sweep removed {Count} stale entr(ies)", pruned);
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Branch association startup sweep failed");
        }
    }

    /// <summary>
    /// Heuristic for "is this branch key a git branch name?" — used by the
    /// startup sweep so it doesn't prune server paths or working-copy
    /// paths that happen not to match the current git branch list.
    /// </summary>
    private static bool LooksLikeGitBranchName(string key)
    {
        // "feature/ABC-1" passes, while "$/Repo/Trunk", "C:/Work" and "/home/u/wc" do not. Any key
        // without ':' that does not start with "$/" or "/" counts as a branch name.
        if (string.IsNullOrEmpty(key)) return false;

        if (key.Contains(':'))
        {
            // Git refnames cannot contain colons; drive- or URL-style keys are paths.
            return false;
        }
        if (key.StartsWith("$/", StringComparison.Ordinal))
        {
            // Server paths.
            return false;
        }
        if (key.StartsWith('/'))
        {
            // Absolute Unix paths; git refnames cannot begin with '/'.
            return false;
        }
        if (key.Length > 1 && key[1] == ':')
        {
            // Path like "C:/..." — already caught by the colon check above,
            // kept separately for explicit intent.
            return false;
        }

        return true;
    }

    // ── Handlers ────────────────────────────────────────────────────────

    /// <inheritdoc />
    public void Handle(VersionControlEvent message)
    {
        // Other event types leave the active task untouched.
        if (message.EventType is VersionControlEventType.BranchSwitched
                              or VersionControlEventType.SessionChanged)
        {
            // Fire-and-forget keeps the handler non-blocking. RefreshCoreAsync catches its own
            // failures, and each run resolves the state current at that moment.
            _ = Task.Run(this.RefreshCoreAsync);
        }
    }

    /// <inheritdoc />
    public void Handle(VersionControlBranchEvent message)
    {
        _ = Task.Run(this.RefreshCoreAsync);
    }

    /// <inheritdoc />
    public void Handle(VersionControlStateEvent message)
    {
        _ = Task.Run(this.RefreshCoreAsync);
    }

    /// <inheritdoc />
    public void Handle(ActivitySessionChangedEvent message)
    {
        // TaskIdRegEx may have just changed — refresh in case the new regex
        // extracts a different id from the current branch name.
        _ = Task.Run(this.RefreshCoreAsync);
    }

    /// <inheritdoc />
    public void Handle(ApplicationLoadedEvent message)
    {
        // Run once on startup: prune stale associations, then resolve the active task.
        _ = Task.Run(async () =>
        {
            // The sweep runs before the refresh, so the refresh reads the pruned table.
            await this.RunStartupSweepAsync();
            await this.RefreshCoreAsync();
        });
    }
}
