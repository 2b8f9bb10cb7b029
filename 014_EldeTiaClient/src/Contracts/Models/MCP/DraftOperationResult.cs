namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Result of a draft component operation
/// </summary>
public record DraftOperationResult
{
    /// <summary>
    /// ComponentId and ComponentName are required, so a failed operation must still name the
    /// component it was for.
    /// </summary>
    public required string ComponentId { get; init; }

    public required string ComponentName { get; init; }

    /// <summary>
    /// Success defaults to false, so a result built without setting it reads as a failure.
    /// </summary>
    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

}
