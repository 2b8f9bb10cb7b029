/*
 * Holds the fields of a task update, each nullable, with CustomFields carrying raw JSON values
 * keyed by string.
 */
using System.Text.Json;

namespace EldeTia.Common.Contracts.Models;

public record UpdateTaskRequest
{
    public string? Title { get; init; }
    public string? Description { get; init; }
    public string? Assignee { get; init; }
    public string? Priority { get; init; }
    public IReadOnlyList<string>? Labels { get; init; }
    public string? ParentId { get; init; }
    public IReadOnlyDictionary<string, JsonElement>? CustomFields { get; init; }
}
