/*
 * Holds per-category MCP tool settings. Each of six tool categories gets its own settings object
 * with Enabled and AllowWrites flags, both true by default. ForCategory maps a category enum value
 * to that object.
 */
namespace EldeTia.Client.Contracts.Models;

public class McpCategoriesSettings
{
    public McpCategorySettings Components { get; set; } = new();
    public McpCategorySettings ComponentAuthoring { get; set; } = new();
    public McpCategorySettings DatabaseAccess { get; set; } = new();
    public McpCategorySettings Deployment { get; set; } = new();
    public McpCategorySettings Templates { get; set; } = new();
    public McpCategorySettings TaskTracking { get; set; } = new();

    /// <summary>
    /// Any enum value not listed here throws ArgumentOutOfRangeException, so a new category needs
    /// both a property and a case in this switch.
    /// </summary>
    public McpCategorySettings ForCategory(MCPToolCategory category) => category switch
    {
        MCPToolCategory.Components => Components,
        MCPToolCategory.ComponentAuthoring => ComponentAuthoring,
        MCPToolCategory.DatabaseAccess => DatabaseAccess,
        MCPToolCategory.Deployment => Deployment,
        MCPToolCategory.Templates => Templates,
        MCPToolCategory.TaskTracking => TaskTracking,
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, null)
    };
}

public class McpCategorySettings
{
    public bool Enabled { get; set; } = true;
    public bool AllowWrites { get; set; } = true;
}
