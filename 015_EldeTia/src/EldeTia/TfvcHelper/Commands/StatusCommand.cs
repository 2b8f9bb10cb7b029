/*
 * Lists the pending changes of a local TFS workspace, together with unpended changes detected on
 * disk, as indented JSON on standard output. Execute finds and connects to the workspace, then
 * asks it for pending changes and candidates under the workspace path. It maps both into
 * PendingChangeInfo records, marking pended ones as staged and candidates as unstaged.
 * StripWorkspacePrefix cleans each local path before it is reported. Errors go to standard error
 * with exit code 1.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;
using EldeTia.TfvcHelper.Models;

namespace EldeTia.TfvcHelper.Commands
{
    /// <summary>
    /// Handles the 'status' command - shows pending changes in the workspace
    /// </summary>
    internal static class StatusCommand
    {
        /// <summary>
        /// Returns 1 without printing JSON for a missing folder, no workspace, a workspace the
        /// server cannot return, or any exception.
        /// </summary>
        public static int Execute(string workspacePath)
        {
            try
            {
                if (!System.IO.Directory.Exists(workspacePath))
                {
                    Console.Error.WriteLine($"Error: Workspace path does not exist: {workspacePath}");
                    return 1;
                }

                // Get workspace info
                WorkspaceInfo wsInfo = Workstation.Current.GetLocalWorkspaceInfo(workspacePath);
                if (wsInfo == null)
                {
                    Console.Error.WriteLine($"Error: No TFS workspace found for path: {workspacePath}");
                    return 1;
                }

                TfsTeamProjectCollection tfs = new TfsTeamProjectCollection(wsInfo.ServerUri);
                VersionControlServer vcs = tfs.GetService<VersionControlServer>();
                Workspace ws = vcs.GetWorkspace(wsInfo);

                if (ws == null)
                {
                    Console.Error.WriteLine($"Error: Could not get workspace: {wsInfo.Name}");
                    return 1;
                }

                // Get pending changes
                ItemSpec itemSpec = new ItemSpec(workspacePath, RecursionType.Full);
                // Full recursion covers every item below the workspace path in one call, which
                // returns pended changes and candidates separately.
                PendingChange[] pendingChanges = ws.GetPendingChangesWithCandidates(new[] { itemSpec }, false, out PendingChange[] candidates);

                var changes = new List<PendingChangeInfo>();

                // Handle null pendingChanges
                if (pendingChanges != null)
                {
                    foreach (PendingChange pend in pendingChanges)
                    {
                        var stripped = StripWorkspacePrefix(pend.LocalItem);
                        // Each flag tests its own bit in the ChangeType mask, so a change that is
                        // both an edit and a rename sets both IsEdit and IsRename.
                        var changeInfo = new PendingChangeInfo
                        {
                            LocalItem = stripped,
                            ServerItem = pend.ServerItem,
                            ChangeType = pend.ChangeType.ToString(),
                            IsAdd = (pend.ChangeType & ChangeType.Add) == ChangeType.Add,
                            IsEdit = (pend.ChangeType & ChangeType.Edit) == ChangeType.Edit,
                            IsDelete = (pend.ChangeType & ChangeType.Delete) == ChangeType.Delete,
                            IsRename = (pend.ChangeType & ChangeType.Rename) == ChangeType.Rename,
                            IsBranch = (pend.ChangeType & ChangeType.Branch) == ChangeType.Branch,
                            IsMerge = (pend.ChangeType & ChangeType.Merge) == ChangeType.Merge,
                            IsLock = (pend.ChangeType & ChangeType.Lock) == ChangeType.Lock,
                            IsUndelete = (pend.ChangeType & ChangeType.Undelete) == ChangeType.Undelete,
                            Version = pend.Version,
                            CreationDate = pend.CreationDate,
                            LockLevel = pend.LockLevel.ToString(),
                            IsStaged = true
                        };
                        changes.Add(changeInfo);
                    }
                }

                // Candidates are changes detected on disk that have not been
                // pended yet; they are reported as unstaged.
                if (candidates != null)
                {
                    foreach (PendingChange pend in candidates)
                    {
                        var stripped = StripWorkspacePrefix(pend.LocalItem);
                        // Candidates take only their add, edit and delete flags from the change.
                        // The other flags are false, the lock level is None, and the creation date
                        // is the local time of this run.
                        var changeInfo = new PendingChangeInfo
                        {
                            LocalItem = stripped,
                            ServerItem = pend.ServerItem,
                            ChangeType = pend.ChangeType.ToString(),
                            IsAdd = pend.IsAdd,
                            IsEdit = pend.IsEdit,
                            IsDelete = pend.IsDelete,
                            IsRename = false,
                            IsBranch = false,
                            IsMerge = false,
                            IsLock = false,
                            IsUndelete = false,
                            Version = pend.Version,
                            CreationDate = DateTime.Now,
                            LockLevel = LockLevel.None.ToString(),
                            IsStaged = false
                        };
                        changes.Add(changeInfo);
                    }
                }

                // ServerPath is the server item mapped to the workspace path itself, not to any
                // single change.
                var result = new PendingChangesResult
                {
                    WorkspaceName = ws.Name,
                    WorkspaceOwner = ws.OwnerName,
                    ServerUri = wsInfo.ServerUri.ToString(),
                    ServerPath = ws.GetServerItemForLocalItem(workspacePath),
                    Changes = changes
                };

                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error: {ex.Message}");
                Console.Error.WriteLine(ex.StackTrace);
                return 1;
            }
        }

        /// <summary>
        /// Strips a bracketed prefix ("[...] ") from a LocalItem so that only the
        /// disk path remains; other paths are returned unchanged.
        /// </summary>
        private static string StripWorkspacePrefix(string path)
        {
            // A null or empty path is returned unchanged. Otherwise the prefix is removed only
            // when a closing bracket follows the first character and is not the last, so "[x]
            // a.cs" gives "a.cs" and "[x]" is kept whole.
            if (!string.IsNullOrEmpty(path) && path.StartsWith("["))
            {
                int closeBracket = path.IndexOf(']');
                if (closeBracket > 0 && closeBracket < path.Length - 1)
                {
                    // Unlike NormaliseLocalItem in PendCommand, the result is not turned into a
                    // full path, so reported paths keep the form the workspace gave.
                    return path.Substring(closeBracket + 1).TrimStart();
                }
            }
            return path;
        }
    }
}
