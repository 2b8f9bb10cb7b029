/*
 * Immutable task type name with an optional free-text description.
 */
namespace EldeTia.Common.Contracts.Models;

public record TaskTypeInfo
{
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
}
