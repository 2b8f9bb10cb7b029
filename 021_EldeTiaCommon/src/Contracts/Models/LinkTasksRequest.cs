/*
 * Carries what is needed to link two tasks: a link type, the inward and outward task ids, and an
 * optional comment.
 */
namespace EldeTia.Common.Contracts.Models;

public record LinkTasksRequest
{
    public string LinkType { get; init; } = string.Empty;
    public string InwardTaskId { get; init; } = string.Empty;
    public string OutwardTaskId { get; init; } = string.Empty;
    public string? Comment { get; init; }
}
