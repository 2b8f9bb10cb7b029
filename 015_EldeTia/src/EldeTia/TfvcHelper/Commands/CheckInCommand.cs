/*
 * Checks in pending TFVC changes for the workspace that owns a local folder, printing the outcome
 * as indented JSON on standard output and progress or errors on standard error. Execute finds the
 * workspace through the workstation cache and connects to its server collection. File paths read
 * from redirected standard input narrow the check-in to those items; with none, every pending
 * change goes in. A comma-separated work item list switches to the parameter form that associates
 * the items. The exit code is 0 only when the server returns a changeset number above zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json;

namespace EldeTia.TfvcHelper.Commands
{
    /// <summary>
    /// Holds no state; each call to Execute builds its own server connection.
    /// </summary>
    internal static class CheckInCommand
    {
        /// <summary>
        /// workItemIdsArg is null when the caller passed no fourth argument, and comment becomes
        /// the changeset comment unchanged.
        /// </summary>
        public static int Execute(string workspacePath, string comment, string workItemIdsArg)
        {
            try
            {
                // This exit, and the two workspace lookup failures below, return 1 with a message
                // on standard error and write no JSON.
                if (!Directory.Exists(workspacePath))
                {
                    Console.Error.WriteLine($"Error: Workspace path does not exist: {workspacePath}");
                    return 1;
                }

                // Resolved from the local workstation cache, so the folder must already be mapped
                // by a workspace this machine knows about.
                var localWorkspaceInfo = Workstation.Current.GetLocalWorkspaceInfo(workspacePath);

                if (localWorkspaceInfo == null)
                {
                    Console.Error.WriteLine($"Error: No TFS workspace found for path: {workspacePath}");
                    return 1;
                }

                // Connect to TFS
                var tpc = new TfsTeamProjectCollection(localWorkspaceInfo.ServerUri);
                var vcs = tpc.GetService<VersionControlServer>();

                var workspace = vcs.GetWorkspace(localWorkspaceInfo);
                if (workspace == null)
                {
                    Console.Error.WriteLine($"Error: Could not get workspace");
                    return 1;
                }

                // Refreshes the cached workspace info for the owner before any pending change
                // query runs.
                Workstation.Current.EnsureUpdateWorkspaceInfoCache(vcs, workspace.OwnerName);

                // Read file paths from stdin
                var paths = new List<string>();
                // Input is read only when stdin is redirected, so an interactive run does not wait
                // for typing and ends up with an empty list.
                if (Console.IsInputRedirected)
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // Blank lines are skipped and surrounding whitespace is removed from
                            // each kept path.
                            paths.Add(line.Trim());
                        }
                    }
                }
                Console.Error.WriteLine($"Received {paths.Count} file path(s) from stdin");

                PendingChange[] pendingChanges;

                // An empty path list means the whole workspace's pending changes are checked in.
                if (paths.Count > 0)
                {
                    // Check in specific files
                    var itemSpecs = paths.Select(p =>
                    {
                        // Relative paths resolve against workspacePath, e.g. src\a.cs under C:\ws
                        // becomes C:\ws\src\a.cs; RecursionType.None matches only that exact item,
                        // so naming a folder does not pick up changes beneath it.
                        var fullPath = Path.IsPathRooted(p) ? Path.GetFullPath(p) : Path.GetFullPath(Path.Combine(workspacePath, p));
                        return new ItemSpec(fullPath, RecursionType.None);
                    }).ToArray();

                    // Specs are matched against existing pending changes, so the result can hold
                    // fewer entries than there were paths.
                    pendingChanges = workspace.GetPendingChanges(itemSpecs);
                }
                else
                {
                    // Check in all pending changes
                    pendingChanges = workspace.GetPendingChanges();
                }

                // Having nothing to check in counts as failure, with JSON and exit code 1, whether
                // an explicit list matched nothing or the workspace has no changes at all.
                if (pendingChanges == null || pendingChanges.Length == 0)
                {
                    Console.Error.WriteLine("No pending changes to check in");
                    Console.WriteLine(JsonConvert.SerializeObject(new
                    {
                        Success = false,
                        ChangesetId = 0,
                        Error = "No pending changes to check in",
                        ChangesCheckedIn = 0
                    }, Formatting.Indented));
                    return 1;
                }

                Console.Error.WriteLine($"Found {pendingChanges.Length} pending change(s) to check in");

                // Parse work item IDs if provided
                var workItemIds = new List<int>();
                if (workItemIdsArg != null && !string.IsNullOrWhiteSpace(workItemIdsArg))
                {
                    // Each piece is trimmed and kept only if it parses as a positive integer, so
                    // "12, abc, -3, 40" yields 12 and 40; duplicates are kept.
                    var parts = workItemIdsArg.Split(',');
                    foreach (var part in parts)
                    {
                        if (int.TryParse(part.Trim(), out var id) && id > 0)
                        {
                            workItemIds.Add(id);
                        }
                    }
                }

                int changesetId;

                // The parameter form runs only when at least one ID survived parsing; otherwise
                // the plain two-argument CheckIn is used.
                if (workItemIds.Count > 0)
                {
                    WorkItemCheckinInfo[] workItemCheckinInfo = null;

                    // ToArray runs inside the try, so one ID that fails to resolve leaves
                    // workItemCheckinInfo null for all of them; the catch only logs a warning and
                    // the check-in still proceeds.
                    try
                    {
                        var workItemStore = tpc.GetService<WorkItemStore>();
                        workItemCheckinInfo = workItemIds
                            .Select(id => new WorkItemCheckinInfo(workItemStore.GetWorkItem(id), WorkItemCheckinAction.Associate))
                            .ToArray();

                        Console.Error.WriteLine($"Associated {workItemCheckinInfo.Length} work item(s)");
                    }
                    catch (Exception wie)
                    {
                        Console.Error.WriteLine($"Warning: Failed to resolve work items: {wie.Message}");
                    }

                    // Every work-item check-in also carries a policy override with an empty
                    // comment and a null failure list.
                    var checkinParameters = new WorkspaceCheckInParameters(pendingChanges, comment)
                    {
                        PolicyOverride = new PolicyOverrideInfo(string.Empty, null),
                        AssociatedWorkItems = workItemCheckinInfo
                    };

                    changesetId = workspace.CheckIn(checkinParameters);
                }
                else
                {
                    changesetId = workspace.CheckIn(pendingChanges, comment);
                }

                // Only a positive changeset number counts as success; a return of 0 produces
                // failure JSON and exit code 1.
                if (changesetId > 0)
                {
                    Console.Error.WriteLine($"Check-in successful: Changeset {changesetId}");

                    // ChangesCheckedIn is the length of the local pendingChanges array that was
                    // submitted, not a count read back from the changeset.
                    var output = new
                    {
                        Success = true,
                        ChangesetId = changesetId,
                        Error = (string)null,
                        ChangesCheckedIn = pendingChanges.Length,
                        Comment = comment
                    };
                    
                    Console.WriteLine(JsonConvert.SerializeObject(output, Formatting.Indented));
                    return 0;
                }
                else
                {
                    var errorOutput = new
                    {
                        Success = false,
                        ChangesetId = changesetId,
                        Error = "Check-in failed (changeset ID 0)",
                        ChangesCheckedIn = pendingChanges.Length
                    };
                    
                    Console.WriteLine(JsonConvert.SerializeObject(errorOutput, Formatting.Indented));
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown inside Execute goes to standard error with its stack trace
                // and is reported as failure JSON with ChangesetId 0 and exit code 1.
                Console.Error.WriteLine($"Error: {ex.Message}");
                Console.Error.WriteLine(ex.StackTrace);
                
                var errorOutput = new
                {
                    Success = false,
                    ChangesetId = 0,
                    Error = ex.Message,
                    ChangesCheckedIn = 0
                };
                
                Console.WriteLine(JsonConvert.SerializeObject(errorOutput, Formatting.Indented));
                return 1;
            }
        }
    }
}
