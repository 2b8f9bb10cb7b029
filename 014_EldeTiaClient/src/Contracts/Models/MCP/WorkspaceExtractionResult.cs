namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Per-component outcome of a workspace extraction; FileChanged can be false even when Success is
/// true, when the content was unchanged.
/// </summary>
public record WorkspaceExtractionResult
{
    /// <summary>
    /// Component GUID
    /// </summary>
    public required string ComponentId { get; init; }

    /// <summary>
    /// Component name
    /// </summary>
    public required string ComponentName { get; init; }

    /// <summary>
    /// Component family/category
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Whether extraction succeeded
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Whether the file was actually updated (false if content was unchanged)
    /// </summary>
    public bool FileChanged { get; init; }

    /// <summary>
    /// Error message if extraction failed
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Both flags default to false and are set independently of Success.
    /// </summary>
    public bool IsWarning { get; init; } = false;
    public bool ComponentNotFound { get; init; } = false;
}
