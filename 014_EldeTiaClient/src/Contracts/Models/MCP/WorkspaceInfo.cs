namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Project workspace information relevant to MCP
/// </summary>
public record WorkspaceInfo
{
    public required string Name { get; init; }
    public required string ProjectDirectory { get; init; }
    /// <summary>
    /// Required alongside ProjectDirectory; both must be set at construction.
    /// </summary>
    public required string ComponentPath { get; init; }
    public required bool IsGitRepository { get; init; }
    /// <summary>
    /// Required list, possibly empty, never omitted.
    /// </summary>
    public required List<string> Categories { get; init; }
}
