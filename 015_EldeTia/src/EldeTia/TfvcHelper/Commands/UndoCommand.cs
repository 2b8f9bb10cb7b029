/*
 * Finds the TFS workspace that maps a local path, gathers file paths from the arguments and any
 * redirected stdin, and undoes pending changes on all of them in one batch call. Files that were
 * absent on disk before the undo, and are still absent after it, are then fetched from the server
 * at the latest version. Per-file outcomes go to stdout as indented JSON, while progress and
 * errors go to stderr. The exit code is 0 when every result succeeded, which includes having no
 * files at all, and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EldeTia.TfvcHelper.Models;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json;

namespace EldeTia.TfvcHelper.Commands
{
    /// <summary>
    /// Implements the undo command to revert checkouts on specified files.
    /// </summary>
    internal static class UndoCommand
    {
        /// <summary>
        /// Undoes checkouts on the specified files.
        /// Also reads file paths from stdin when input is redirected.
        /// </summary>
        /// <param name="workspacePath">Local path to identify the TFS workspace</param>
        /// <param name="files">File paths to undo checkouts on</param>
        /// <returns>Exit code (0 for success, 1 for error)</returns>
        public static int Execute(string workspacePath, string[] files)
        {
            try
            {
                // The directory is checked before the workspace lookup, so a bad path gives its
                // own error message instead of a generic "no workspace" one.
                if (!Directory.Exists(workspacePath))
                {
                    Console.Error.WriteLine($"Error: Workspace path does not exist: {workspacePath}");
                    return 1;
                }

                // Null here means the path is not under any workspace mapping known to this
                // workstation.
                var workspaceInfo = Workstation.Current.GetLocalWorkspaceInfo(workspacePath);
                if (workspaceInfo == null)
                {
                    Console.Error.WriteLine($"Error: No TFS workspace found for path: {workspacePath}");
                    return 1;
                }

                var tfsConnection = new TfsTeamProjectCollection(workspaceInfo.ServerUri);
                var versionControl = tfsConnection.GetService<VersionControlServer>();
                var workspace = versionControl.GetWorkspace(workspaceInfo);

                if (workspace == null)
                {
                    Console.Error.WriteLine($"Error: Could not get workspace: {workspaceInfo.Name}");
                    return 1;
                }

                // The arguments are copied so that stdin lines can be added to them; blank lines
                // are skipped and the rest are trimmed.
                var fileList = new List<string>(files);
                if (Console.IsInputRedirected)
                {
                    string? line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                            fileList.Add(line.Trim());
                    }
                }

                // Relative inputs are resolved against the current directory, so "a.cs" run from
                // C:\ws becomes C:\ws\a.cs, the form used in every later File.Exists and set
                // lookup.
                var normalizedFiles = fileList.Select(f => Path.GetFullPath(f)).ToArray();
                var results = new List<PendResult>();

                if (normalizedFiles.Length > 0)
                {
                    // This records which files were missing before the undo, with case-insensitive
                    // matching, and decides which files are restore candidates and which results
                    // are labelled "restore".
                    var missingFiles = new HashSet<string>(
                        normalizedFiles.Where(f => !File.Exists(f)),
                        StringComparer.OrdinalIgnoreCase);

                    Console.Error.WriteLine($"Calling Undo for {normalizedFiles.Length} files (batch), {missingFiles.Count} missing on disk");

                    try
                    {
                        // There is no recursion, so only the listed items are undone; the returned
                        // count is only logged.
                        var result = workspace.Undo(normalizedFiles, RecursionType.None);
                        Console.Error.WriteLine($"Undo returned {result} changes");
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Undo batch failed: {ex.Message}");
                        // Every input is marked failed with the same message under its original
                        // spelling, which makes the results non-empty and skips the restore step
                        // below.
                        foreach (var file in fileList)
                        {
                            results.Add(new PendResult
                            {
                                FilePath = file,
                                Success = false,
                                Operation = "undo",
                                Error = ex.Message
                            });
                        }
                    }

                    if (results.Count == 0)
                    {
                        // The disk is checked again so that files which exist again after the undo
                        // are not fetched.
                        var missingInputs = missingFiles.Where(f => !File.Exists(f)).ToList();
                        if (missingInputs.Count > 0)
                        {
                            Console.Error.WriteLine($"Restoring {missingInputs.Count} candidate-deleted files from server");
                            foreach (var file in missingInputs)
                            {
                                try
                                {
                                    var request = new GetRequest(new ItemSpec(file, RecursionType.None), VersionSpec.Latest);
                                    // GetAll forces the download even when the server considers
                                    // the workspace current, and Overwrite lets it replace a local
                                    // copy.
                                    workspace.Get(request, GetOptions.GetAll | GetOptions.Overwrite);
                                    Console.Error.WriteLine($"Restored: {file}");
                                }
                                catch (Exception ex)
                                {
                                    // A failed restore is only logged, and the File.Exists check
                                    // below turns it into a failed result.
                                    Console.Error.WriteLine($"Failed to restore {file}: {ex.Message}");
                                }
                            }
                        }

                        foreach (var file in fileList)
                        {
                            var normalized = Path.GetFullPath(file);
                            // A file that was present before the undo counts as a success. A
                            // missing file succeeds only if it exists now: restored means Success
                            // true with "restore", still absent means false with an error.
                            bool exists = File.Exists(normalized) || !missingFiles.Contains(normalized);
                            results.Add(new PendResult
                            {
                                FilePath = file,
                                Success = exists,
                                Operation = missingFiles.Contains(normalized) ? "restore" : "undo",
                                Error = exists ? null : "File could not be restored from server"
                            });
                        }
                    }
                }

                var output = new PendChangesResult
                {
                    WorkspaceName = workspace.Name,
                    Results = results
                };

                Console.WriteLine(JsonConvert.SerializeObject(output, Formatting.Indented));
                // With no input files the results stay empty and All returns true, so the exit
                // code is 0.
                return results.All(r => r.Success) ? 0 : 1;
            }
            catch (Exception ex)
            {
                // Connection or workspace errors land here; no JSON is written and the exit code
                // is 1.
                Console.Error.WriteLine($"Error: {ex.Message}");
                Console.Error.WriteLine(ex.StackTrace);
                return 1;
            }
        }
    }
}
