/*
 * Immutable task status name with an optional vendor-supplied category.
 */
namespace EldeTia.Common.Contracts.Models;

public record TaskStatusInfo
{
    public string Name { get; init; } = string.Empty;
    public string? Category { get; init; }
}
