using System.Collections.Generic;
using EldeTia.Common.Contracts.Models;

namespace EldeTia.Client.Contracts.Models.MCP;

#region Component dependencies

/// <summary>
/// Identifies a component that this package depends on.
/// </summary>
public record ComponentDependencyInfo
{
    /// <summary>
    /// Name and type together identify the dependency; both must be supplied.
    /// </summary>
    public required string ObjectName { get; init; }
    public required string ObjectType { get; init; }

    /// <summary>
    /// True if the dependency already exists in the workspace, false if it needs to be added.
    /// </summary>
    public bool ExistsInWorkspace { get; init; }
}

#endregion

#region Tool Information Models

public record MCPTool
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public MCPToolCategory Category { get; init; }
    /// <summary>
    /// These three flags state preconditions a caller must meet before invoking the tool; all
    /// default to false.
    /// </summary>
    public bool RequiresWorkspace { get; init; }
    public bool RequiresDatabase { get; init; }
    public bool RequiresVersionControl { get; init; }
}

#endregion

#region Package results

/// <summary>
/// Package metadata returned by the task tracking GetMetadata tool.
/// </summary>
public record TaskTrackingMetadataResult
{
    public required string Kind { get; init; }
    /// <summary>
    /// These lists are not required and have no initializer, so a tracker that omits a section
    /// leaves it null rather than empty.
    /// </summary>
    public IReadOnlyList<TaskTypeInfo> TaskTypes { get; init; }
    public IReadOnlyList<TaskStatusInfo> Statuses { get; init; }
    public IReadOnlyList<TaskFieldInfo> Fields { get; init; }
    public IReadOnlyList<TaskPriorityInfo> Priorities { get; init; }
    public IReadOnlyList<ProjectInfo> Projects { get; init; }
    public IReadOnlyList<TaskLinkTypeInfo> LinkTypes { get; init; }
}

#endregion

#region Task Comments

/// <summary>
/// Common response for the task-tracking comment tools <c>GetTaskComments</c>,
/// <c>AddTaskComment</c>, and <c>UpdateTaskComment</c>.
/// </summary>
/// <param name="Action">
/// Identifies which operation produced this response:
/// <c>"list"</c>, <c>"add"</c>, or <c>"update"</c>.
/// </param>
/// <param name="Comment">
/// The affected comment for the <c>"add"</c> and <c>"update"</c> actions.
/// </param>
/// <param name="Comments">
/// The list of comments for the task.
/// </param>
public record TaskCommentsResult
{
    public required string Action { get; init; }

    /// <summary>
    /// Null for the "list" action; set only for "add" and "update", so read Action before
    /// dereferencing.
    /// </summary>
    public TaskComment? Comment { get; init; }

    /// <summary>
    /// Non-nullable but has no initializer or required modifier, so an omitted list stays null;
    /// callers should guard before enumerating.
    /// </summary>
    public IReadOnlyList<TaskComment> Comments { get; init; }
}
#endregion

#region Task Package Capability Information

/// <summary>
/// Response for GetTaskTrackingCapabilities tool.
/// </summary>
public record TaskTrackingCapabilitiesResponse
{
    /// <summary>
    /// When false, every Can flag keeps its default of false and Message may explain why.
    /// </summary>
    public bool IsConnected { get; init; }
    /// <summary>
    /// Null when no tracker is connected.
    /// </summary>
    public string? ProviderName { get; init; }
    public bool CanCreate { get; init; }
    public bool CanUpdate { get; init; }
    public bool CanTransition { get; init; }
    public bool CanComment { get; init; }
    public bool CanQuery { get; init; }
    public bool CanGetMetadata { get; init; }
    public bool CanLink { get; init; }
    public string? Message { get; init; }
}

#endregion
