namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Information about a component dependency
/// </summary>
public record DependencyInfo
{
    /// <summary>
    /// Category, Name and RelativeFileName are all required, so every dependency names its source
    /// file.
    /// </summary>
    public required string Category { get; init; }

    public required string Name { get; init; }

    public required string RelativeFileName { get; init; }
}
