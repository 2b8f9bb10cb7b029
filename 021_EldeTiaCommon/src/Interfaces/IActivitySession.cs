/*
 * Abstracts a session with one task-tracking vendor, given by ActivityVendor, for work that ties
 * tasks to code. It covers reading a task's description and URL, finding commits for a task,
 * linking commits when CanLinkCommits accepts the remote URL, and storing, reading, listing and
 * deleting attachments on work items. TaskIdRegEx is a pattern string for task ids. TestConnection
 * reports its outcome as a FluentResults Result, and Close ends the session.
 */
using System.Diagnostics.CodeAnalysis;
using EldeTia.Common.Contracts.Settings;
using FluentResults;

namespace EldeTia.Common.Interfaces;

public interface IActivitySession
{
    ActivityVendor ActivityVendor { get; }
    bool CanSearchTasks { get; }
    string TaskIdRegEx { get; }

    bool CanLinkCommits(string remoteUrl);
    Task LinkCommitAsync(string taskId, string commitId, string remoteUrl, CancellationToken cancellationToken);
    IList<string> GetCommits(string taskId, bool recursive);

    string ConnectionSummary {get;}
    string TaskTrackingLabel { get; }


    Task<string> GetTaskDescription(string id, bool forceRefresh = false);
    string GetTaskUrl(string id);
    Task SetWorkItemAttachment(string id, string attachmentPath, string comment);
    Task SetWorkItemAttachmentContent(string id, string attachmentName, string attachmentContent, string comment);
    Task<string> GetWorkItemAttachment(string id, string attachmentName);

    Task<string?> GetWorkItemAttachmentContent(string id, string attachmentName);

    Task<IReadOnlyList<string>> ListWorkItemAttachments(string id);

    Task<bool> DeleteWorkItemAttachment(string id, string attachmentName);

    public void Close();
    Task<Result> TestConnection(CancellationToken ct = default);

    ActivityConnectionSettings ActivityConnectionSettings { get; }
}
