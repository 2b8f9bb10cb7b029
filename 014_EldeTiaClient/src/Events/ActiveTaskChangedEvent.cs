/*
 * Immutable message carrying a nullable task id, a branch key and whether the assignment was
 * explicit, all fixed at construction.
 */
namespace EldeTia.Client.Events;

public class ActiveTaskChangedEvent
{
    public string? TaskId { get; }
    public string BranchKey { get; }
    public bool IsExplicitAssignment { get; }
    public ActiveTaskChangedEvent(string? taskId, string branchKey, bool isExplicitAssignment)
    {
        TaskId = taskId;
        BranchKey = branchKey;
        IsExplicitAssignment = isExplicitAssignment;
    }
}
