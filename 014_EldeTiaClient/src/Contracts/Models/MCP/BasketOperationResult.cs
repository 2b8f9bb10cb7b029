namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Strongly-typed result of a basket mutation operation.
/// </summary>
public record BasketOperationResult
{
    /// <summary>
    /// Success and Message are required so a failed mutation still explains itself.
    /// </summary>
    public required bool Success { get; init; }
    public required string Message { get; init; }
    public string? ComponentName { get; init; }
    /// <summary>
    /// Defaults to zero when no basket item changed.
    /// </summary>
    public int ItemsAffected { get; init; }
}
