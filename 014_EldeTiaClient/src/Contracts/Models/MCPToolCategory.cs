namespace EldeTia.Client.Contracts.Models;

/// <summary>
/// Six groups that tools can be sorted into, from components to task tracking.
/// </summary>
public enum MCPToolCategory
{
    Components,
    ComponentAuthoring,
    DatabaseAccess,
    Deployment,
    Templates,
    TaskTracking
}
