namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// Tracks the user's current active task. Resolves in priority order:
///   1. Explicit assignment (user/AI called SetActive)
///   2. Matched from the current workspace branch name
///      (uses ci-tasks branch-name-patterns from settings)
///
/// External (IDE) global slot is read-only from the app's perspective — when
/// the IDE tooling is used without branch matching, _calm/task-tracking-status.json
/// is the only source the app can see.
/// </summary>
public interface IActiveTaskService
{
    /// <summary>The resolved active task, or null if none.</summary>
    string? CurrentTaskId { get; }

    /// <summary>
    /// Current workspace branch key — the filesystem path of the active workspace.
    /// </summary>
    string? CurrentBranchKey { get; }

    /// <summary>True if the active source is an explicit call (vs. external/AI).</summary>
    bool IsExplicitAssignment { get; }

    /// <summary>Resolves the task and publishes if it changed.</summary>
    Task RefreshAsync();

    /// <summary>Sets the global slot and refreshes.</summary>
    Task AssignAsync(string workItemId);

    /// <summary>Clears the global slot and refreshes.</summary>
    Task ClearAsync();

    /// <summary>
    /// Sets the per-workspace slot for a specific branch key and refreshes.
    /// Independent of the global slot — does not clear or overwrite it.
    /// </summary>
    Task AssignToBranchAsync(string branchKey, string workItemId);

    /// <summary>
    /// Clears the per-workspace slot for the specific branch key and refreshes.
    /// The user is left with no explicit assignment for that branch; once the
    /// workspace then becomes main, the global slot is consulted. If no global
    /// slot exists, the active task becomes null.
    ///
    /// Called by switchTo the moment a workspace's task reaches a terminal
    /// status (e.g. Completed/Closed) — once the work is done, the day-2
    /// "what's active" prompt never applies to that workspace, so the slot
    /// is finished as a terminal state coupling rather than left as stale data.
    /// </summary>
    Task ClearForBranchAsync(string branchKey);
}
