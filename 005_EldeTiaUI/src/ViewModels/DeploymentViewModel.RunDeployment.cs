/*
 * Exports each deployment item's versioned file from a version control session into the current
 * workspace's working directory, and streams back script items that point at the written files.
 * RunDeploymentAsync finds the current workspace, then pulls results from WriteVersionedFiles.
 * Files are therefore written lazily, as the consumer iterates. The cancellation token reaches
 * both the write calls and the enumeration.
 */
using System.IO;
using System.Threading.Tasks;
using Catel.Logging;
using Catel.IoC;
using Catel.MVVM;
using Catel.Collections;
using Catel.Data;
using System.Runtime.CompilerServices;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Foundation.Extensions;
using EldeTia.UI.Models;
using EldeTia.Wpf.Core.Services;
using System.Linq;
using EldeTia.Core.Events;
using EldeTia.Core.Models;
using EldeTia.Core.Models.Interfaces;
using EldeTia.Core.Operation;
using EldeTia.Core.Services.Interfaces;
using EldeTia.Core.Utils;
using EldeTia.Core.Views;
using EldeTia.Foundation.Extensions.Messaging;
using EldeTia.Foundation.VersionControl;
using EldeTia.UI.Controls;
using EldeTia.UI.Messages;
using EldeTia.UI.Services;
using EldeTia.UI.ViewModels.Base;
using EldeTia.Wpf.Core.StandardCommands;
using ErrorImagePath = EldeTia.Wpf.Core.Images.ErrorImagePath;
using System.Threading;
using EldeTia.Framework.Model;
using EldeTia.Core.Models.Attributes;
using EldeTia.Core.Deployment.Configuration;
using Newtonsoft.Json;
using System.Collections.Generic;
using EldeTia.UI.StandardCommands;

namespace EldeTia.UI.ViewModels;

public partial class DeploymentViewModel : DocumentViewModel
{
    /// <summary>
    /// Handles items one at a time in ItemCollection order and writes each file before yielding its
    /// info, so a consumer that stops early leaves later items unwritten.
    /// </summary>
    private async IAsyncEnumerable<ScriptFileInfo> WriteVersionedFiles(
        string workingDirectory,
        IVersionControlSession vcs,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in this.ItemCollection)
        {
            var path = item.ProxiedObject.Path;
            var newPath = GetDownloadPath(workingDirectory, item);

            await vcs.WriteVersionControlEntry(
                version: item.ProxiedObject.Version,
                path: path,
                destinationPath: newPath,
                cancellationToken: cancellationToken);

            yield return new ScriptFileInfo()
            {
                Category = string.IsNullOrEmpty(item.ProxiedObject.Category)
                    ? FileUtils.GetCategoryFromPath(item.ProxiedObject.Path)
                    : item.ProxiedObject.Category,
                FileName = item.ProxiedObject.FileName,
                IsTriggered = item.ProxiedObject.Triggered,
                FilePath = newPath
            };
        }
    }

    private async IAsyncEnumerable<IScriptItem> RunDeploymentAsync(
        IVersionControlSession versionControlSession,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var currentWorkspaceViewModel = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;

        // Without a workspace there is no working directory to write into, so the stream ends
        // empty after logging.
        if (currentWorkspaceViewModel is null)
        {
            Log.Error("RunDeploymentAsync cannot execute without a Current Workspace");

            yield break;
        }

        await foreach (var item in WriteVersionedFiles(
            workingDirectory: currentWorkspaceViewModel.WorkingDirectory,
            vcs: versionControlSession,
            cancellationToken: cancellationToken).WithCancellation(cancellationToken))
        {
            // Ends the stream quietly instead of throwing once cancellation is requested.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            var fileinfo = new FileInfo(item.FilePath);

            yield return new ScriptItem
            {
                FilePath = fileinfo.FullName,
                Context = $"{fileinfo.Directory?.Name}/{fileinfo.Name}"
            };
        }
    }
}
