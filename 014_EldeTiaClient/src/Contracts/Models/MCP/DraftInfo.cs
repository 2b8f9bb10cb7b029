namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Describes a draft file; ExtractionDate is not nullable, so an unset value is DateTime.MinValue
/// rather than absent.
/// </summary>
public record DraftInfo
{
    /// <summary>
    /// Component family/category (e.g., "Service", "UnitTest", "FlowProcess")
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Component name without file extension
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Relative path from workspace (e.g., "Src/Service/OderSvc.xml")
    /// </summary>
    public required string RelativeFileName { get; init; }

    /// <summary>
    /// When the draft was extracted from the database
    /// </summary>
    public DateTime ExtractionDate { get; init; }

    /// <summary>
    /// Connection name where draft was extracted from
    /// </summary>
    public required string SourceConnection { get; init; }

    /// <summary>
    /// File size in bytes
    /// </summary>
    public long FileSize { get; init; }

}
