namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Result of comparing draft to stable version
/// </summary>
public record ComparisonResult
{
    public bool HasDifferences { get; init; }

    /// <summary>
    /// Diff defaults to an empty string rather than null, so callers can read it without a null
    /// check.
    /// </summary>
    public string Diff { get; init; } = string.Empty;

    public string? ErrorMessage { get; init; }
}
