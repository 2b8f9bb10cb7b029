/*
 * Creates or replaces a TFVC label covering the latest server version of serverPath and everything
 * beneath it, then prints a JSON summary. The workspace path is used only to reach the server
 * collection through the workstation cache. The label is built from serverPath, owned by the
 * authorized user and given a comment containing the local creation time. Success returns 0; any
 * exception returns 1 with failure JSON.
 */
using System;
using System.IO;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;

namespace EldeTia.TfvcHelper.Commands
{
    internal static class CreateLabelCommand
    {
        public static int Execute(string workspacePath, string labelName, string serverPath)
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

                // Create a label spec for the server path
                var itemSpec = new ItemSpec(serverPath, RecursionType.Full);
                // VersionSpec.Latest labels the newest server version rather than what the local
                // workspace holds, and false marks the items as included, not excluded.
                var labelItemSpec = new LabelItemSpec(itemSpec, VersionSpec.Latest, false);

                // Create the label
                var comment = $"Label created by EldeTia on {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                var label = new VersionControlLabel(vcs, labelName, vcs.AuthorizedUser, serverPath, comment);
                // LabelChildOption.Replace makes an existing label of the same name drop its
                // previous items and take these instead of merging them.
                var result = vcs.CreateLabel(label, new[] { labelItemSpec }, LabelChildOption.Replace);

                Console.Error.WriteLine($"Label '{labelName}' created on {serverPath}");
                
                // NumFailures is the length of the array CreateLabel returns, or 0 when it is
                // null.
                var output = new
                {
                    Success = true,
                    LabelName = labelName,
                    ServerPath = serverPath,
                    NumFailures = result?.Length ?? 0
                };

                Console.WriteLine(JsonConvert.SerializeObject(output, Formatting.Indented));
                return 0;
            }
            catch (Exception ex)
            {
                // The failure JSON echoes labelName with the exception message; no stack trace is
                // printed here.
                Console.Error.WriteLine($"Error: {ex.Message}");
                var errorOutput = new
                {
                    Success = false,
                    LabelName = labelName,
                    Error = ex.Message
                };
                Console.WriteLine(JsonConvert.SerializeObject(errorOutput, Formatting.Indented));
                return 1;
            }
        }
    }
}
