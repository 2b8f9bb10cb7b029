/*
 * Immutable description of a status a task can move to.
 */
namespace EldeTia.Common.Contracts.Models;

public record TaskTransitionInfo
{
    public string TargetStatus { get; init; } = string.Empty;
    public string? TargetStatusCategory { get; init; }
}
