namespace EldeTia.Client.Contracts.Models.MCP;

/// <summary>
/// Listing entry for one component; the four path and name fields are required at construction,
/// while the basket and draft flags default to false.
/// </summary>
public record ComponentInfo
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
    /// Full absolute path to component file
    /// </summary>
    public required string FullPath { get; init; }


    /// <summary>
    /// Whether this component is in the workspace basket
    /// </summary>
    public bool IsInBasket { get; init; }

    /// <summary>
    /// Whether this component has a draft (work-in-progress) file
    /// </summary>
    public bool HasDraft { get; init; }

    /// <summary>
    /// Overall component status combining draft, basket, and database deployment state.
    /// </summary>
    public ComponentStatus Status { get; init; }
}
