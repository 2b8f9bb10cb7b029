/*
 * Reports, as indented JSON on standard output, the changesets between a local TFS workspace's
 * version and the latest server version, along with the newest changeset the workspace already
 * has. Execute finds the workspace from the local path and connects to its project collection. It
 * then runs two history queries over the first mapped server folder: one for the incoming list and
 * one for the workspace's own changeset. Errors go to standard error with exit code 1, and success
 * gives 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;
using EldeTia.TfvcHelper.Models;

namespace EldeTia.TfvcHelper.Commands
{
    /// <summary>
    /// Handles the 'incoming' command - lists the server changesets from the workspace
    /// version up to the latest version, together with the changeset the workspace is at.
    /// </summary>
    internal static class IncomingCommand
    {
        /// <summary>
        /// Returns 1 without printing JSON in four cases: a missing folder, a folder with no
        /// workspace, a workspace the server cannot return, or any exception.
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

                // Names this workspace's current version so both history queries can use it as a
                // range bound.
                WorkspaceVersionSpec wsVersionSpec = new WorkspaceVersionSpec(ws.Name, ws.OwnerName);

                // Only the first mapping's server path is queried, recursively; a workspace with
                // no mappings falls back to the server root.
                string serverItem = ws.Folders.Length > 0 ? ws.Folders[0].ServerItem : "$/";

                // Lists every changeset from the workspace version to the latest, capped only by
                // int.MaxValue, without change details; these become the incoming list.
                IEnumerable history = vcs.QueryHistory(
                    serverItem,
                    VersionSpec.Latest,
                    0,
                    RecursionType.Full,
                    null,
                    wsVersionSpec,
                    VersionSpec.Latest,
                    int.MaxValue,
                    false,
                    true,
                    false
                );

                // Stays 0 when no changeset at or before the workspace version is found under the
                // queried path.
                int headVersion = 0;
                // Runs from changeset 1 up to the workspace version with a limit of 1, so the loop
                // sees at most one changeset, whose ID becomes WorkspaceVersion.
                foreach (Changeset head in vcs.QueryHistory(
                    serverItem,
                    VersionSpec.Latest,
                    0,
                    RecursionType.Full,
                    null,
                    new ChangesetVersionSpec(1),
                    wsVersionSpec,
                    1,
                    false,
                    false))
                {
                    headVersion = head.ChangesetId;
                    break;
                }

                List<IncomingChangesetInfo> incomingChanges = new List<IncomingChangesetInfo>();
                foreach (Changeset changeset in history)
                {
                    // A null comment is written as an empty string so the Comment field in the
                    // JSON is never null.
                    incomingChanges.Add(new IncomingChangesetInfo
                    {
                        ChangesetId = changeset.ChangesetId,
                        Author = changeset.CommitterDisplayName,
                        Comment = changeset.Comment ?? string.Empty,
                        CreatedDate = changeset.CreationDate
                    });
                }

                var result = new IncomingChangesResult
                {
                    WorkspaceVersion = headVersion,
                    Changesets = incomingChanges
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
    }
}
