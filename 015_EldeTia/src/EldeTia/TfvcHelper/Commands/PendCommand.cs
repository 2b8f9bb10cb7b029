/*
 * Pends adds, edits and deletes in a local TFS workspace for a list of files. The files come from
 * the arguments and, when input is redirected, from standard input lines. Execute sorts each entry
 * into add, edit, delete or auto lists, asks the workspace to classify the auto entries from its
 * pending changes and detected candidates, then hands each list to one batch method. The auto step
 * and the batch methods share pathMap, which maps each full path to the path as given, and all of
 * them append to one results list that is printed as indented JSON. The exit code is 0 only when
 * every result succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;
using EldeTia.TfvcHelper.Models;

namespace EldeTia.TfvcHelper.Commands
{
    /// <summary>
    /// Handles the 'pend' command - batches all PendAdd/PendEdit/PendDelete calls, one call
    /// per operation, regardless of how many files are staged.
    /// Each input may carry an "add:", "edit:" or "delete:" prefix; paths without a prefix
    /// are classified automatically:
    ///   - Paths that already have a pending change → recorded as a no-op
    ///   - Paths with a detected candidate change → Delete, Edit or Add by its change type
    ///   - All other paths → PendAdd
    /// </summary>
    internal static class PendCommand
    {
        /// <summary>
        /// Returns 1 without printing JSON when the folder, workspace or server workspace cannot be
        /// found, or when an exception escapes. Otherwise it prints one result per entry and
        /// returns 1 if any entry failed; with no entries the list is empty and the exit code is 0.
        /// </summary>
        public static int Execute(string workspacePath, string[] files)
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

                // Refreshes the local workspace-info cache for the workspace owner before any
                // pending-change calls are made.
                Workstation.Current.EnsureUpdateWorkspaceInfoCache(vcs, ws.OwnerName);

                List<string> fileList = new List<string>(files);

                // Redirected standard input adds one entry per non-blank line, trimmed, after the
                // command-line entries; an interactive console is not read.
                if (Console.IsInputRedirected)
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            fileList.Add(line.Trim());
                        }
                    }
                }

                var addPaths = new List<string>();
                var editPaths = new List<string>();
                var deletePaths = new List<string>();
                var autoPaths = new List<string>();
                // Maps each full path back to the text the caller gave, minus any prefix, so
                // results report the caller's spelling. A file given twice keeps its last spelling
                // here and is queued twice.
                var pathMap = new Dictionary<string, string>();
                var results = new List<PendResult>();

                foreach (string file in fileList)
                {
                    string operation = null;
                    string filePath = file;

                    // Prefixes match case-insensitively and are cut by their length, so
                    // "Edit:src/a.cs" becomes operation edit with path "src/a.cs". Entries without
                    // a prefix leave operation null and go to the auto list.
                    if (file.StartsWith("add:", StringComparison.OrdinalIgnoreCase))
                    {
                        operation = "add";
                        filePath = file.Substring(4);
                    }
                    else if (file.StartsWith("edit:", StringComparison.OrdinalIgnoreCase))
                    {
                        operation = "edit";
                        filePath = file.Substring(5);
                    }
                    else if (file.StartsWith("delete:", StringComparison.OrdinalIgnoreCase))
                    {
                        operation = "delete";
                        filePath = file.Substring(7);
                    }

                    string fullPath;
                    try
                    {
                        // Relative paths resolve against the process's current directory, not the
                        // workspace path; a path that GetFullPath rejects is recorded as failed
                        // and skipped.
                        fullPath = Path.GetFullPath(filePath);
                    }
                    catch (Exception ex)
                    {
                        results.Add(new PendResult { FilePath = filePath, Success = false, Error = $"Invalid path: {ex.Message}" });
                        continue;
                    }

                    // Delete targets may already be gone from disk, and unprefixed paths may be
                    // local deletes, so only explicit adds and edits require the file to exist here.
                    if ((operation == "add" || operation == "edit") && !File.Exists(fullPath))
                    {
                        results.Add(new PendResult { FilePath = filePath, Success = false, Error = $"File does not exist" });
                        continue;
                    }

                    pathMap[fullPath] = filePath;

                    if (operation == "add")
                        addPaths.Add(fullPath);
                    else if (operation == "edit")
                        editPaths.Add(fullPath);
                    else if (operation == "delete")
                        deletePaths.Add(fullPath);
                    else
                        autoPaths.Add(fullPath);
                }

                // Auto-detect: ask TFS which auto paths already have pending changes
                // and which have detected candidate changes; everything else is added.
                if (autoPaths.Count > 0)
                {
                    // Builds one non-recursive spec per auto path, so the query covers just those
                    // files.
                    var itemSpecs = autoPaths
                        .Select(p => new ItemSpec(p, RecursionType.None))
                        .ToArray();

                    PendingChange[] detected;
                    PendingChange[] candidates = null;
                    try
                    {
                        // A null pending-change array is treated as empty; candidates receives
                        // changes detected on disk that are not yet pended.
                        detected = ws.GetPendingChangesWithCandidates(itemSpecs, false, out candidates) ?? Array.Empty<PendingChange>();
                    }
                    catch (Exception ex)
                    {
                        // If the query throws, every auto path that exists on disk is added and
                        // the rest fail; clearing autoPaths makes the classification loop below do
                        // nothing.
                        Console.Error.WriteLine($"GetPendingChangesWithCandidates failed: {ex.Message}; falling back to PendAdd for all auto paths");
                        detected = Array.Empty<PendingChange>();
                        foreach (string p in autoPaths)
                        {
                            if (File.Exists(p)) addPaths.Add(p);
                            else results.Add(new PendResult { FilePath = pathMap[p], Success = false, Error = $"File does not exist" });
                        }
                        autoPaths.Clear();
                    }

                    // Holds the already-pending paths, normalised the same way as the input paths
                    // and compared case-insensitively; entries whose local item is empty are
                    // dropped.
                    var pendedSet = new HashSet<string>(
                        detected.Select(p => NormaliseLocalItem(p.LocalItem)).Where(p => !string.IsNullOrEmpty(p)),
                        StringComparer.OrdinalIgnoreCase);

                    // Index candidate pending changes by normalised local path
                    var candidatesByPath = new Dictionary<string, PendingChange>(StringComparer.OrdinalIgnoreCase);
                    if (candidates != null)
                    {
                        foreach (var c in candidates)
                        {
                            var norm = NormaliseLocalItem(c.LocalItem);
                            if (!string.IsNullOrEmpty(norm))
                            {
                                // If two candidates normalise to the same path, the later one is
                                // kept.
                                candidatesByPath[norm] = c;
                            }
                        }
                    }

                    foreach (string p in autoPaths)
                    {
                        // An already-pending path needs no new call, so it succeeds as a no-op
                        // even if a candidate also exists for it.
                        if (pendedSet.Contains(p))
                        {
                            // Already pending: nothing to do, so record a
                            // successful no-op.
                            results.Add(new PendResult { FilePath = pathMap[p], Success = true, Operation = "noop" });
                            continue;
                        }

                        // Use the change type of a candidate change that TFS
                        // detected on disk for this path.
                        if (candidatesByPath.TryGetValue(p, out var candidate))
                        {
                            // Delete wins over Edit when both flags are set, and any other
                            // candidate change type is pended as an add.
                            if ((candidate.ChangeType & ChangeType.Delete) == ChangeType.Delete)
                                deletePaths.Add(p);
                            else if ((candidate.ChangeType & ChangeType.Edit) == ChangeType.Edit)
                                editPaths.Add(p);
                            else
                                addPaths.Add(p);
                        }
                        else if (!File.Exists(p))
                        {
                            // Neither pending nor a candidate, and missing on disk.
                            results.Add(new PendResult { FilePath = pathMap[p], Success = false, Error = $"File does not exist" });
                        }
                        else
                        {
                            // Neither pending nor a candidate: treat it as a new file.
                            addPaths.Add(p);
                        }
                    }
                }

                // Batches run add, then edit, then delete, and each appends its results after the
                // failures and no-ops recorded above.
                BatchPendAdd(ws, addPaths, pathMap, results);
                BatchPendEdit(ws, editPaths, pathMap, results);
                BatchPendDelete(ws, deletePaths, pathMap, results);

                var pendResult = new PendChangesResult
                {
                    WorkspaceName = ws.Name,
                    Results = results
                };

                Console.WriteLine(JsonConvert.SerializeObject(pendResult, Formatting.Indented));
                // All returns true for an empty list, so an empty input gives exit code 0.
                return results.All(r => r.Success) ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error: {ex.Message}");
                Console.Error.WriteLine(ex.StackTrace);
                return 1;
            }
        }

        // =========================================================================
        // Batch operations
        // =========================================================================

        private static void BatchPendAdd(Workspace workspace, List<string> paths, Dictionary<string, string> pathMap, List<PendResult> results)
        {
            // Pends every path in one non-recursive PendAdd call; an empty list makes no server
            // call.
            if (paths.Count == 0) return;
            Console.Error.WriteLine($"Calling PendAdd for {paths.Count} files (batch)");

            try
            {
                // The returned count is only logged: each path is reported as added whenever the
                // call does not throw.
                int changes = workspace.PendAdd(paths.ToArray(), false);
                Console.Error.WriteLine($"PendAdd returned {changes} changes");
                foreach (string p in paths)
                    results.Add(new PendResult { FilePath = pathMap[p], Success = true, Operation = "add" });
            }
            catch (Exception ex)
            {
                // A failed batch must not leave the other files silently
                // unrecorded — surface it per path.
                Console.Error.WriteLine($"PendAdd batch failed: {ex.Message}");
                // One exception fails the whole batch, giving each path the same error message.
                foreach (string p in paths)
                    results.Add(new PendResult { FilePath = pathMap[p], Success = false, Operation = "add", Error = ex.Message });
            }
        }

        /// <summary>
        /// Pends all paths with one PendEdit call, then checks each path for a pending change. A
        /// path with none is retried alone as a PendAdd and checked again. Each path ends with one
        /// of three results: edit success, add success, or edit failure with a reason.
        /// </summary>
        private static void BatchPendEdit(Workspace workspace, List<string> paths, Dictionary<string, string> pathMap, List<PendResult> results)
        {
            if (paths.Count == 0) return;
            Console.Error.WriteLine($"Calling PendEdit for {paths.Count} files (batch)");

            try
            {
                int changes = workspace.PendEdit(paths.ToArray(), RecursionType.None);
                Console.Error.WriteLine($"PendEdit returned {changes} changes");
            }
            catch (Exception ex)
            {
                // Record the failure for every path in the batch.
                Console.Error.WriteLine($"PendEdit batch failed: {ex.Message}");
                foreach (string p in paths)
                    results.Add(new PendResult { FilePath = pathMap[p], Success = false, Operation = "edit", Error = ex.Message });
                // A thrown PendEdit skips the per-path checks, because every path is already
                // recorded as failed.
                return;
            }

            // Verify that each path actually has a pending change; where none was
            // recorded, fall back to PendAdd.
            foreach (string p in paths)
            {
                // A failed check leaves this false, so the path goes through the PendAdd retry
                // like one with no pending change.
                bool recorded = false;
                try
                {
                    PendingChange[] pend = workspace.GetPendingChanges(new ItemSpec[] { new ItemSpec(p, RecursionType.None) });
                    recorded = pend != null && pend.Length > 0;
                }
                catch (Exception ex2)
                {
                    Console.Error.WriteLine($"GetPendingChanges check failed for {p}: {ex2.Message}");
                }

                if (recorded)
                {
                    results.Add(new PendResult { FilePath = pathMap[p], Success = true, Operation = "edit" });
                    continue;
                }

                Console.Error.WriteLine($"PendEdit produced no pending change for {p}; retrying as PendAdd");
                try
                {
                    int addChanges = workspace.PendAdd(new string[] { p }, false);
                    Console.Error.WriteLine($"PendAdd fallback returned {addChanges} changes");

                    // The retry is judged by the pending changes it leaves, not by the count
                    // PendAdd returns.
                    PendingChange[] pend2 = workspace.GetPendingChanges(new ItemSpec[] { new ItemSpec(p, RecursionType.None) });
                    bool addRecorded = pend2 != null && pend2.Length > 0;
                    if (addRecorded)
                    {
                        results.Add(new PendResult { FilePath = pathMap[p], Success = true, Operation = "add" });
                    }
                    else
                    {
                        results.Add(new PendResult { FilePath = pathMap[p], Success = false, Operation = "edit", Error = "PendEdit produced no change and PendAdd fallback also produced none — file may match server baseline or be in a cloaked/ignored path" });
                    }
                }
                catch (Exception ex3)
                {
                    Console.Error.WriteLine($"PendAdd fallback failed: {ex3.Message}");
                    results.Add(new PendResult { FilePath = pathMap[p], Success = false, Operation = "edit", Error = $"PendEdit produced no change; PendAdd retry threw: {ex3.Message}" });
                }
            }
        }

        private static void BatchPendDelete(Workspace workspace, List<string> paths, Dictionary<string, string> pathMap, List<PendResult> results)
        {
            // Follows the same batch pattern as BatchPendAdd: one non-recursive PendDelete call
            // marks every path deleted, or marks every path failed with the exception message if
            // it throws.
            if (paths.Count == 0) return;
            Console.Error.WriteLine($"Calling PendDelete for {paths.Count} files (batch)");

            try
            {
                int changes = workspace.PendDelete(paths.ToArray(), RecursionType.None);
                Console.Error.WriteLine($"PendDelete returned {changes} changes");
                foreach (string p in paths)
                    results.Add(new PendResult { FilePath = pathMap[p], Success = true, Operation = "delete" });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"PendDelete batch failed: {ex.Message}");
                foreach (string p in paths)
                    results.Add(new PendResult { FilePath = pathMap[p], Success = false, Operation = "delete", Error = ex.Message });
            }
        }

        // Strips a bracketed prefix ("[...] ") from a LocalItem and normalises the
        // rest to a full path so it matches the paths produced by Path.GetFullPath.
        private static string NormaliseLocalItem(string path)
        {
            // Turns a pending change's LocalItem into the same form as the input paths so the set
            // and dictionary lookups can match them. Blank input gives an empty string, which the
            // callers filter out.
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            string withoutPrefix = path;
            if (withoutPrefix.StartsWith("["))
            {
                int closeBracket = withoutPrefix.IndexOf(']');
                // Strips only when a closing bracket exists after the first character and is not
                // the last one, so "[x] a.cs" becomes "a.cs" while "[x]" is kept whole.
                if (closeBracket > 0 && closeBracket < withoutPrefix.Length - 1)
                {
                    withoutPrefix = withoutPrefix.Substring(closeBracket + 1).TrimStart();
                }
            }
            // If GetFullPath rejects the text, the stripped text is returned unchanged and
            // compared in that form.
            try { return Path.GetFullPath(withoutPrefix); }
            catch { return withoutPrefix; }
        }
    }
}
