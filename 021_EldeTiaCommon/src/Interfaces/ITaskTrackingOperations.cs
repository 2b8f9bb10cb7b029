/*
 * Declares the task-tracking operations a vendor client offers: discovery of capabilities, users,
 * task types, statuses, transitions, fields, priorities, projects and link types, then creating,
 * reading, searching, updating, transitioning, linking and commenting on tasks. Every asynchronous
 * member returns a FluentResults Result, so success or failure comes back as a value together with
 * any payload.
 */
using EldeTia.Common.Contracts.Models;
using FluentResults;

namespace EldeTia.Common.Interfaces;

public interface ITaskTrackingOperations
{
    /// <summary>
    /// The only synchronous member; it returns a TaskTrackingCapabilities value that callers can
    /// consult before using the other operations.
    /// </summary>
    TaskTrackingCapabilities GetCapabilities();

    Task<Result<TaskTrackingUser>> GetCurrentUserAsync(CancellationToken ct = default);
    Task<Result<IReadOnlyList<TaskTrackingUser>>> SearchUsersAsync(string searchString, CancellationToken ct = default);

    Task<Result<IReadOnlyList<TaskTypeInfo>>> GetTaskTypesAsync(string? project = null, CancellationToken ct = default);
    /// <summary>
    /// Statuses are looked up by task type and optional project, whereas transitions below are
    /// looked up for one existing task id.
    /// </summary>
    Task<Result<IReadOnlyList<TaskStatusInfo>>> GetAvailableStatusesAsync(string taskType, string? project = null, CancellationToken ct = default);
    Task<Result<IReadOnlyList<TaskTransitionInfo>>> GetAvailableTransitionsAsync(string taskId, CancellationToken ct = default);
    Task<Result<IReadOnlyList<TaskFieldInfo>>> GetTaskFieldsAsync(string taskType, string? project = null, CancellationToken ct = default);
    Task<Result<IReadOnlyList<TaskPriorityInfo>>> GetPrioritiesAsync(string? project = null, CancellationToken ct = default);

    Task<Result<IReadOnlyList<ProjectInfo>>> GetProjectsAsync(CancellationToken ct = default);

    Task<Result<IReadOnlyList<TaskLinkTypeInfo>>> GetLinkTypesAsync(CancellationToken ct = default);

    Task<Result<TrackedTask>> CreateTaskAsync(CreateTaskRequest request, CancellationToken ct = default);
    Task<Result<TrackedTask>> GetTaskAsync(string taskId, CancellationToken ct = default);
    Task<Result<TaskSearchResult>> SearchTasksAsync(TaskSearchQuery query, CancellationToken ct = default);
    /// <summary>
    /// Takes a raw query string instead of the structured TaskSearchQuery, with the same default
    /// cap of 50 as TaskSearchQuery.MaxResults.
    /// </summary>
    Task<Result<TaskSearchResult>> RunQueryAsync(string query, int maxResults = 50, CancellationToken ct = default);
    Task<Result<TrackedTask>> UpdateTaskAsync(string taskId, UpdateTaskRequest request, CancellationToken ct = default);
    /// <summary>
    /// Moves a task to a target status given by name, with an optional comment, and returns the
    /// task.
    /// </summary>
    Task<Result<TrackedTask>> TransitionTaskAsync(string taskId, string targetStatus, string? comment = null, CancellationToken ct = default);

    Task<Result> LinkTasksAsync(LinkTasksRequest request, CancellationToken ct = default);
    Task<Result<TaskComment>> AddCommentAsync(string taskId, string commentText, CancellationToken ct = default);
    Task<Result<IReadOnlyList<TaskComment>>> GetCommentsAsync(string taskId, CancellationToken ct = default);
}
