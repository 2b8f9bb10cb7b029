namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Metadata for a EldeTia component including identity, extraction info, database status, and generation details.
/// </summary>
public record ComponentMetadata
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
    /// When this component was extracted from the database
    /// </summary>
    public DateTime? ExtractedDate { get; init; }

    /// <summary>
    /// Connection name where component was extracted from
    /// </summary>
    public string? ExtractedFrom { get; init; }

    /// <summary>
    /// Whether this component is currently exists in the database
    /// </summary>
    public DatabaseStatus DatabaseStatus { get; init; }

    /// <summary>
    /// Template name if derived from template generation
    /// </summary>
    public string? TemplateName { get; init; }

    /// <summary>
    /// Whether this component is in the workspace basket
    /// </summary>
    public bool IsInBasket { get; init; }

    /// <summary>
    /// Whether this component has a draft (work-in-progress) file
    /// </summary>
    public bool HasDraft { get; init; }

}
