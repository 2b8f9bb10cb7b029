/*
 * Lists the TFVC conflicts under a workspace folder and prints them as an indented ConflictsResult
 * on standard output. Execute resolves the workspace through the workstation cache and queries
 * conflicts recursively under workspacePath. Each conflict's local path is turned into a
 * forward-slash path relative to that folder where possible, and its server path, three version
 * numbers and conflict type are copied into a ConflictInfo. A completed query returns 0 even with
 * no conflicts; setup failures and exceptions return 1 with text on standard error only.
 */
using System;
using System.IO;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;
using EldeTia.TfvcHelper.Models;

namespace EldeTia.TfvcHelper.Commands
{
    internal static class ConflictsCommand
    {
        public static int Execute(string workspacePath)
        {
            try
            {
                if (!Directory.Exists(workspacePath))
                {
                    Console.Error.WriteLine($"Error: Workspace path does not exist: {workspacePath}");
                    return 1;
                }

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
                    Console.Error.WriteLine($"Error: Could not get workspace: {localWorkspaceInfo.Name}");
                    return 1;
                }

                // Query conflicts recursively
                var conflicts = workspace.QueryConflicts(new[] { workspacePath }, true);

                var result = new ConflictsResult();

                // The query covers every subfolder; a null result is handled like an empty one,
                // giving JSON with an empty Conflicts array.
                if (conflicts != null)
                {
                    foreach (var conflict in conflicts)
                    {
                        string localPath = conflict.LocalPath;
                        // A leading bracketed prefix is stripped: for "[Data]\src\a.cs" the close
                        // bracket is at index 5, so the text from index 6 is kept, giving
                        // "\src\a.cs"; a path that ends at the bracket, such as "[X]", is left as
                        // it is.
                        if (!string.IsNullOrEmpty(localPath) && localPath.StartsWith("["))
                        {
                            // LocalPath might be like "[Data]\path\to\server_file"
                            // We need to extract just the local path without the workspace prefix
                            int closeBracket = localPath.IndexOf(']');
                            if (closeBracket > 0 && closeBracket < localPath.Length - 1)
                            {
                                localPath = localPath.Substring(closeBracket + 1).TrimStart();
                            }
                        }

                        // Make relative to workspaceRoot by removing workspaceRoot prefix
                        try
                        {
                            // An unrooted leftover resolves against the process's current
                            // directory; localPath is replaced only when the absolute form lies
                            // under the workspace root, otherwise it keeps its value from the step
                            // above, and any exception here keeps it too.
                            var absolutePath = Path.GetFullPath(localPath);
                            // Appending exactly one separator stops C:\ws from matching
                            // C:\ws2\file, and the comparison ignores case.
                            var workspaceRootDir = Path.GetFullPath(workspacePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            if (absolutePath.StartsWith(workspaceRootDir, StringComparison.OrdinalIgnoreCase))
                            {
                                // e.g. C:\ws\src\a.cs under root C:\ws\ becomes src/a.cs.
                                localPath = absolutePath.Substring(workspaceRootDir.Length).Replace(Path.DirectorySeparatorChar, '/');
                            }
                        }
                        catch
                        {
                            // Keep original path if relativization fails
                        }

                        // A null server path becomes empty, and the conflict type is stored by its
                        // enum name.
                        result.Conflicts.Add(new ConflictInfo
                        {
                            LocalPath = localPath,
                            ServerPath = conflict.ServerPath ?? string.Empty,
                            BaseChangesetId = conflict.BaseVersion,
                            TheirChangesetId = conflict.TheirVersion,
                            YourChangesetId = conflict.YourVersion,
                            ConflictType = conflict.Type.ToString()
                        });
                    }
                }

                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
                return 0;
            }
            catch (Exception ex)
            {
                // No JSON is written on failure, so callers see only exit code 1 and standard
                // error.
                Console.Error.WriteLine($"Error: {ex.Message}");
                Console.Error.WriteLine(ex.StackTrace);
                return 1;
            }
        }
    }
}
