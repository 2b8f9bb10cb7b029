/*
 * Turns a local folder into a TFVC workspace mapped to serverPath and downloads its files,
 * printing a JSON report. Execute creates the folder if needed, takes a workspace name from its
 * last segment when none is given, and authenticates against serverUrl. It stops early when the
 * workstation cache already links the folder to a workspace. Otherwise it maps the folder into the
 * authorized user's workspace of that name, creating the workspace when fetching it throws,
 * refreshes the cache and forces a full get of the latest version. Exceptions return 1 with text
 * on standard error only.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;

namespace EldeTia.TfvcHelper.Commands
{
    internal static class CreateWorkspaceCommand
    {
        public static int Execute(string serverUrl, string serverPath, string localPath, string workspaceName = null)
        {
            try
            {
                // 1. Ensure local directory exists
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }

                // 2. Generate workspace name if not provided
                if (string.IsNullOrWhiteSpace(workspaceName))
                {
                    // Trailing separators are trimmed first so the last folder is found:
                    // C:\src\proj\ gives proj, where the untrimmed path would give an empty name.
                    workspaceName = Path.GetFileName(localPath.TrimEnd('\\', '/'));
                }

                // 3. Connect to TFS
                var tpc = new TfsTeamProjectCollection(new Uri(serverUrl.TrimEnd('/')));
                // The URL loses trailing slashes before the collection is built, and
                // EnsureAuthenticated makes credential problems surface here as an exception.
                tpc.EnsureAuthenticated();
                var vcs = tpc.GetService<VersionControlServer>();

                // 4. Check if a workspace already exists at this local path
                var workspaceInfo = Workstation.Current.GetLocalWorkspaceInfo(localPath);
                // An existing mapping is left alone and reported with Success false but exit code
                // 0, so callers must read the JSON to tell this case from a successful setup.
                if (workspaceInfo != null)
                {
                    var existingWs = vcs.GetWorkspace(workspaceInfo);
                    var result = new
                    {
                        Success = false,
                        WorkspaceName = existingWs.Name,
                        ServerPath = serverPath,
                        LocalPath = localPath,
                        Message = $"Workspace already exists for this local path",
                        FilesDownloaded = 0,
                        FilesUpdated = 0,
                        NumConflicts = 0
                    };
                    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
                    return 0;
                }

                // 5. Try to find an existing workspace with the same name first
                bool wasExisting = false;
                Workspace workspace;
                // Any exception from fetching or mapping the named workspace lands in the catch,
                // which then creates a new workspace with the same name and maps the folder there.
                try
                {
                    workspace = vcs.GetWorkspace(workspaceName, vcs.AuthorizedUser);
                    workspace.Map(serverPath, localPath);
                    // Refreshing the workstation cache after mapping lets later lookups by local
                    // path through GetLocalWorkspaceInfo find this folder.
                    Workstation.Current.EnsureUpdateWorkspaceInfoCache(vcs, workspace.OwnerName);
                    wasExisting = true;
                }
                catch
                {
                    workspace = vcs.CreateWorkspace(
                        workspaceName,
                        vcs.AuthorizedUser,
                        $"Created by EldeTia on {DateTime.Now:yyyy-MM-dd HH:mm}"
                    );
                    workspace.Map(serverPath, localPath);
                    Workstation.Current.EnsureUpdateWorkspaceInfoCache(vcs, workspace.OwnerName);
                }

                // 6. Get latest to download the files
                var getRequest = new GetRequest(serverPath, RecursionType.Full, VersionSpec.Latest);
                // GetOptions.GetAll downloads every item even where the server considers the local
                // copy current.
                var getStatus = workspace.Get(getRequest, GetOptions.GetAll);

                // Failures lists message, local item and server item for each failure, and is null
                // in the JSON when GetFailures returns null.
                var output = new
                {
                    Success = true,
                    WorkspaceName = workspace.Name,
                    ServerPath = serverPath,
                    LocalPath = localPath,
                    Message = wasExisting ? "Existing workspace remapped and files downloaded" : "Workspace created and files downloaded",
                    FilesDownloaded = getStatus.NumFiles,
                    FilesUpdated = getStatus.NumUpdated,
                    NumConflicts = getStatus.NumConflicts,
                    NumFailures = getStatus.NumFailures,
                    Failures = getStatus.GetFailures() != null ? getStatus.GetFailures().Select(f => new { f.Message, f.LocalItem, f.ServerItem }).ToArray() : null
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
