/*
 * Describes a task search by optional filters, with a result cap of 50 by default, and the result
 * that comes back: tasks, a more-results flag and a total count.
 */
namespace EldeTia.Common.Contracts.Models;

public record TaskSearchQuery
{
    public string? TextSearch { get; init; }
    public string? Status { get; init; }
    public string? Assignee { get; init; }
    public string? TaskType { get; init; }
    public IReadOnlyList<string>? Labels { get; init; }
    public int MaxResults { get; init; } = 50;
}

public record TaskSearchResult
{
    public IReadOnlyList<TrackedTask> Tasks { get; init; } = [];
    public bool HasMore { get; init; }
    public int TotalCount { get; init; }
}
