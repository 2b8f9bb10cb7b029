/*
 * Immutable comment on a tracked task, with empty-string defaults rather than null.
 */
namespace EldeTia.Common.Contracts.Models;

public record TaskComment
{
    public string Id { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public DateTime Created { get; init; }
}
