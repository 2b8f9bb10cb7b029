/*
 * Resolves one TFS conflict on a workspace file using keep-ours, keep-theirs or accept-merge, and
 * prints the outcome as indented JSON. Execute connects to the workspace and lists all conflicts
 * under the workspace path. It picks the conflict for the file by local path, then by target path,
 * then by a unique file name. It then resolves that conflict and any further conflicts on the
 * target path, pends edits where the resolution needs them, and rechecks for conflicts. The exit
 * code is 0 when none remain, 2 when some remain, and 1 on bad input or an exception.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;

namespace EldeTia.TfvcHelper.Commands
{
    /// <summary>
    /// Handles the 'resolve-conflict' command - resolves a TFS conflict on a workspace file.
    /// If no conflict exists on the file, reports it as already resolved (idempotent).
    /// </summary>
    internal static class ResolveConflictCommand
    {
        /// <summary>
        /// When no conflict matches the file, success is reported with exit code 0; the resolution
        /// text is checked for validity only after a conflict has been found.
        /// </summary>
        public static int Execute(string workspacePath, string localFilePath, string resolution)
        {
            try
            {
                if (!Directory.Exists(workspacePath))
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

                // Forward slashes become the platform's separator, and relative paths resolve against the
                // workspace path rather than the working directory.
                string normalisedPath = localFilePath.Replace('/', Path.DirectorySeparatorChar);
                string fullPath = Path.IsPathRooted(normalisedPath)
                    ? Path.GetFullPath(normalisedPath)
                    : Path.GetFullPath(Path.Combine(workspacePath, normalisedPath));

                // Runs a recursive query over the whole workspace path, so conflicts on any file
                // are returned and the one for this file is picked below.
                Conflict[] conflicts = ws.QueryConflicts(new[] { workspacePath }, true);
                Conflict foundConflict = null;

                if (conflicts != null && conflicts.Length > 0)
                {
                    // Paths that GetFullPath rejects count as non-matches instead of aborting the
                    // search.
                    foundConflict = conflicts.FirstOrDefault(c =>
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(c.LocalPath)) return false;
                            return string.Equals(Path.GetFullPath(c.LocalPath), fullPath, StringComparison.OrdinalIgnoreCase);
                        }
                        catch { return false; }
                    });

                    if (foundConflict == null)
                    {
                        // The second pass compares the conflict's target local item, for a file
                        // whose target location differs from its local path.
                        foundConflict = conflicts.FirstOrDefault(c =>
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(c.TargetLocalItem)) return false;
                                return string.Equals(Path.GetFullPath(c.TargetLocalItem), fullPath, StringComparison.OrdinalIgnoreCase);
                            }
                            catch { return false; }
                        });
                    }

                    if (foundConflict == null)
                    {
                        // Last resort: match by filename only, preferring the
                        // conflict's target local item over its local path.
                        string fileName = Path.GetFileName(fullPath);
                        // A file-name match is used only when exactly one conflict has that name.
                        Conflict[] nameMatches = conflicts.Where(c =>
                        {
                            try { return string.Equals(Path.GetFileName(c.TargetLocalItem ?? c.LocalPath ?? ""), fileName, StringComparison.OrdinalIgnoreCase); }
                            catch { return false; }
                        }).ToArray();
                        // If two conflicts are both named a.cs in different folders, neither is
                        // picked, and the file is then treated as having no conflict.
                        foundConflict = nameMatches.Length == 1 ? nameMatches[0] : null;
                    }
                }

                if (foundConflict == null)
                {
                    // No conflict left on the file: for accept-merge and keep-ours
                    // still pend an edit so the local content is included.
                    if (resolution.Equals("accept-merge", StringComparison.OrdinalIgnoreCase) ||
                        resolution.Equals("keep-ours", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The edit is pended on the requested path; a failure only logs a
                            // warning and the result still reports success.
                            int pended = ws.PendEdit(new[] { fullPath }, RecursionType.None);
                            Console.Error.WriteLine($"PendEdit (auto-resolved): {pended} change(s) pended for {fullPath}");
                        }
                        catch (Exception pendEx)
                        {
                            Console.Error.WriteLine($"Warning: PendEdit (auto-resolved) failed: {pendEx.Message}");
                        }
                    }

                    Console.WriteLine(JsonConvert.SerializeObject(new
                    {
                        success = true,
                        localPath = localFilePath,
                        resolution = resolution,
                        newFilePath = (string)null,
                        message = "Conflict was already resolved (likely auto-resolved by local workspace)"
                    }, Formatting.Indented));
                    return 0;
                }

                // Compute target path; ensure its parent directory and a file
                // exist on disk.
                string targetPath = foundConflict.TargetLocalItem ?? fullPath;
                // The target is the conflict's target local item when it has one, otherwise the
                // requested file. This disk work happens before the resolution value is checked.
                var parentDir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }
                if (!File.Exists(targetPath))
                {
                    // Write an empty placeholder file.
                    File.WriteAllText(targetPath, string.Empty);
                }

                string mergedContent = null;
                Resolution tfsResolution;
                // Matching is case-insensitive. Accept-merge resolves as AcceptTheirs and then
                // restores the local content captured here, while an unknown value returns 1 and
                // leaves the conflict unresolved.
                switch (resolution.ToLowerInvariant())
                {
                    case "keep-ours":
                        tfsResolution = Resolution.AcceptYours;
                        break;
                    case "keep-theirs":
                        tfsResolution = Resolution.AcceptTheirs;
                        break;
                    case "accept-merge":
                        tfsResolution = Resolution.AcceptTheirs;
                        // Content is read from the requested file before ResolveConflict runs. If
                        // that file is also the target and was missing, the placeholder above
                        // makes this the empty string.
                        if (File.Exists(fullPath))
                        {
                            mergedContent = File.ReadAllText(fullPath);
                        }
                        break;
                    default:
                        Console.Error.WriteLine($"Error: Unknown resolution: {resolution}. Use: keep-ours, keep-theirs, accept-merge");
                        return 1;
                }

                // ResolveConflict applies the Resolution set on the object just before it.
                foundConflict.Resolution = tfsResolution;
                ws.ResolveConflict(foundConflict);

                // Process any additional conflicts for the same file (e.g. rename + edit)
                Conflict[] moreConflicts = ws.QueryConflicts(new[] { targetPath }, false);
                // Runs a non-recursive query on the target path; each remaining conflict gets the
                // same resolution.
                if (moreConflicts != null && moreConflicts.Length > 0)
                {
                    foreach (var mc in moreConflicts)
                    {
                        mc.Resolution = tfsResolution;
                        ws.ResolveConflict(mc);
                    }
                }

                // For keep-ours, ensure the target file is pended after resolution.
                if (resolution.Equals("keep-ours", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Pends the target after resolution; a failure is only a warning and does
                        // not change the exit code.
                        int pendChanges = ws.PendEdit(new[] { targetPath }, RecursionType.None);
                        Console.Error.WriteLine($"PendEdit after keep-ours: {pendChanges} change(s) pended for {targetPath}");
                    }
                    catch (Exception pendEx)
                    {
                        Console.Error.WriteLine($"Warning: PendEdit after keep-ours failed: {pendEx.Message}");
                    }
                }

                // Write merged content if provided
                if (mergedContent != null)
                {
                    // Writes to the target path, which differs from the file the content came from
                    // when the conflict has its own target local item.
                    File.WriteAllText(targetPath, mergedContent);
                    // Re-pend after writing the merged content
                    try
                    {
                        // Pending again after the write records the merged content as an edit; a
                        // failure is only logged.
                        int pendChanges = ws.PendEdit(new[] { targetPath }, RecursionType.None);
                        Console.Error.WriteLine($"PendEdit after merge: {pendChanges} change(s) pended for {targetPath}");
                    }
                    catch (Exception pendEx)
                    {
                        Console.Error.WriteLine($"Warning: PendEdit after merge failed: {pendEx.Message}");
                    }
                }

                Conflict[] remainingConflicts = ws.QueryConflicts(new[] { targetPath }, false);
                // Success is judged by a fresh non-recursive conflict query on the target path,
                // not by the ResolveConflict calls themselves.
                bool resolved = remainingConflicts == null || remainingConflicts.Length == 0;
                Console.WriteLine(JsonConvert.SerializeObject(new
                {
                    success = resolved,
                    localPath = localFilePath,
                    resolution = resolution,
                    newFilePath = foundConflict.TargetLocalItem,
                    message = resolved ? (string)null : "Conflict may not have been fully resolved by TFS"
                }, Formatting.Indented));
                // Exit code 2 marks a resolve that ran but left conflicts, kept separate from the
                // 1 used for errors.
                return resolved ? 0 : 2;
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
