/*
 * Adapts a GitForWindows instance to the ITaskTrackingSession interface; the session reports
 * itself as "Git Notes". Task creation, listing, note deletion and attachments are forwarded to
 * that instance, while commit association, commit lookup and task descriptions return fixed empty
 * results. Attachments travel as text: reading fetches content by task id and writes it to the
 * given path, and writing reads a file's text and hands GitForWindows a temporary copy that is
 * deleted afterwards.
 */
using Catel.Logging;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Core.Exceptions;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System;
using System.Threading;

namespace EldeTia.Git
{
    public class GitTaskTrackingSession : ITaskTrackingSession
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        private GitForWindows _gitForWindows;
        public GitTaskTrackingSession(GitForWindows gitForWindows)
        {
            _gitForWindows = gitForWindows;
            ConnectionString = new GitTaskTrackingConnectionString().ConnectionString;
            // The id hashes the enum name rather than anything per-session, so every instance gets
            // the same ConnectionId.
            ConnectionId = SecurityUtils.CalculateMD5Hash(TaskTrackingSystem.Git.ToString());
        }
        public string ConnectionSummary => "Git Notes";
        public string ConnectionString { get; }
        public string ConnectionId { get; }
        public Task Validate()
        {
            return Task.CompletedTask;
        }

        public Task<bool> TestConnection()
        {
            // Only checks that a GitForWindows instance was supplied; git itself is not contacted.
            if (_gitForWindows == null)
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        public TaskTrackingSystem TaskTrackingSystem { get; } = TaskTrackingSystem.Git;

        public bool CanAssociateCommit => false;

        public Task AssociateCommit(IVersionControlCommitEntry commitEntry)
        {
            return Task.CompletedTask;
        }

        public IList<string> GetCommits(string taskId, bool recursive)
        {

            return new List<string>();
        }

        public Task<string> GetTaskDescription(string id)
        {
            return Task.FromResult(string.Empty);
        }

        public async Task<string> GetWorkItemAttachment(string id, string attachmentPath)
        {
            // The attachment path serves both as the lookup argument and as the destination the
            // content is written to.
            var content = await GetWorkItemAttachmentContent(id, attachmentPath).ConfigureAwait(false);
            if (content != null)
            {
                try
                {
                    // Write failures are logged and swallowed, so callers see the same
                    // empty-string result as when no content exists.
                    File.WriteAllText(attachmentPath, content);
                    return attachmentPath;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "GitTaskTracking GetWorkItemAttachment Exception occurred");
                }
            }
            return String.Empty;
        }

        public Task<string> GetWorkItemAttachmentContent(string id, string attachmentName)
        {
            // Only the task id reaches GitForWindows; the attachment name is not passed on.
            return _gitForWindows.GetWorkItemAttachment(id, CancellationToken.None);
        }

        public string TaskIdRegEx { get; }

        public string TaskTrackingLabel { get; } = "Task Id";

        public bool CanSearchTasks { get; } = true;

        public void Close()
        {
        }

        public Task<string> CreateTask(string description, CancellationToken cancellationToken)
        {
            return _gitForWindows.CreateTask(description, cancellationToken);   
        }

        public Task SetWorkItemAttachment(string id, string attachmentPath, string comment)
        {
            // The whole file is read as text before the try block in the callee, so a missing or
            // unreadable file throws here unwrapped.
            var attachmentContent = File.ReadAllText(attachmentPath);
            var attachmentName = Path.GetFileName(attachmentPath);
            return SetWorkItemAttachmentContent(id, attachmentName, attachmentContent, comment);
        }

        public async Task SetWorkItemAttachmentContent(string id, string attachmentName, string attachmentContent, string comment)
        {
            // Naming the temp file after the attachment keeps the original file name in the path
            // given to GitForWindows.
            var tempFilePath = Path.Combine(Path.GetTempPath(), attachmentName);
            try
            {
                File.WriteAllText(tempFilePath, attachmentContent);
                await _gitForWindows.SetWorkItemAttachment(id, tempFilePath, CancellationToken.None).ConfigureAwait(false) ;
                return;
            }
            catch (Exception ex)
            {
                // Any failure, including the temp-file write, is logged and rethrown wrapped in a
                // EldeTiaException carrying the task id.
                throw Log.ErrorAndCreateException<EldeTiaException>(ex, "Failed to set work item attachment: {0}", id);
            }
            finally
            {
                // Cleanup errors are suppressed so they cannot replace a successful result or the
                // wrapped exception already being thrown.
                try
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }
            }
        }

        public IAsyncEnumerable<IVersionControlCommitEntry> GetTasks(CancellationToken cancellationToken)
        {
            // The enumeration is returned as is, so work happens only as the caller iterates it.
            return _gitForWindows.GetTasks(cancellationToken);
        }

        public Task DeleteNote(string taskId, CancellationToken cancellationToken)
        {
            return _gitForWindows.DeleteNote(taskId, cancellationToken);
        }

    }
}
