/*
 * Brings a workspace up to the latest server version and prints summed counts as JSON. Execute
 * resolves the workspace from the workstation cache and refreshes that cache. It then runs one
 * forced, fully recursive get per mapped folder and adds up files, updates, conflicts and failures
 * across them. Setup failures and exceptions return 1 with text on standard error only; a
 * completed run returns 0 even when the summary reports failures or conflicts.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;

namespace EldeTia.TfvcHelper.Commands
{
    internal static class GetLatestCommand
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

                Workstation.Current.EnsureUpdateWorkspaceInfoCache(vcs, workspace.OwnerName);

                // Get latest for every mapped folder
                var getStatuses = (workspace.Folders.Length > 0 ? workspace.Folders.Select(f => f.ServerItem) : new[] { "$/" })
                    .Select(item => workspace.Get(new GetRequest(item, RecursionType.Full, VersionSpec.Latest), GetOptions.GetAll))
                    .ToArray();

                // getStatuses holds one status per mapped server folder, or a single one for $/
                // when nothing is mapped, and every get has already run; with two mappings each
                // count is the sum of both. NumFilesUpdated comes from NumFiles and
                // NumFilesChanged from NumUpdated. A null failure list counts as empty, so
                // Failures is never null.
                var output = new
                {
                    NumFilesUpdated = getStatuses.Sum(s => s.NumFiles),
                    NumFilesChanged = getStatuses.Sum(s => s.NumUpdated),
                    NumConflicts = getStatuses.Sum(s => s.NumConflicts),
                    NumFailures = getStatuses.Sum(s => s.NumFailures),
                    Failures = getStatuses.SelectMany(s => s.GetFailures() ?? new Failure[0]).Select(f => new { f.Message, f.LocalItem, f.ServerItem }).ToArray()
                };

                Console.WriteLine(JsonConvert.SerializeObject(output, Formatting.Indented));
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
