using System.Text.Json;

namespace EldeTia.Common.Contracts.Models;

/// <summary>
/// Normalized, vendor-agnostic representation of an item returned from an activity
/// vendor. Vendor-specific fields go in <see cref="CustomFields" />.
/// </summary>
public record TrackedTask
{
    /// <summary>
    /// Required text fields default to empty, never null, so readers need no null checks on them.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string TaskType { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? Assignee { get; init; }
    public string? Priority { get; init; }
    public IReadOnlyList<string> Labels { get; init; } = Array.Empty<string>();
    public string? ParentId { get; init; }
    public string? Url { get; init; }
    public DateTime? Created { get; init; }
    public DateTime? Updated { get; init; }
    /// <summary>
    /// Defaults to an empty map; vendor fields without a neutral counterpart are kept here as raw
    /// JSON.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> CustomFields { get; init; }
        = new Dictionary<string, JsonElement>();
}
