/*
 * Opens modal side-by-side diff windows for a selected component row, owned by the main window.
 * The database comparison puts a script generated from an open database session on the left and
 * the component's workspace file on the right. The draft comparison puts the current workspace
 * file on the left and its draft copy on the right. During the database comparison a progress
 * dialog stays open while the files are read and the script is generated. Any failure is held
 * until that dialog's task completes, and only then is a message box shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Threading;
using EldeTia.Client.Contracts;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Interfaces;
using EldeTia.Foundation;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel
    : TabControlViewModelBase,
        ISelectionProvider,
        IHandle<DatabaseConnectionEvent>,
        IHandle<TemplateSavedEvent>,
        IHandle<VersionControl.VersionControl.VersionControlEvent>,
        IHandle<ActivitySessionChangedEvent>,
        IHandle<ComponentDraftChangedEvent>,
        IHandle<WorkspaceFileChangedEvent>,
        IHandle<ComponentsClonedEvent>,
        IHandle<ComponentsDiscardedEvent>
{
    #region Database Compare

    /// <summary>
    /// Only the first selected row is used, even when several are selected. Exceptions outside the
    /// inner work, such as one from building the local path, reach the outer catch, which logs them
    /// and shows an error box instead of rethrowing.
    /// </summary>
    public async Task CompareDataBaseSessionWithLocalAsync(IDatabaseSession session)
    {
        try
        {
            // Collect selected items
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems.ToList()
                                   ?? new List<DynamicProxy<SqlComponent>>();
            // An empty selection returns with only a log warning and shows the user nothing.
            if (selectedItems.Count == 0)
            {
                _databaseLogger.LogWarning("No items selected");
                return;
            }

            var dynamicProxy = selectedItems[0];
            if (dynamicProxy is null)
            {
                _databaseLogger.LogWarning($"Selected item is not a DynamicProxy<SqlComponent>");
                return;
            }

            var component = dynamicProxy.ProxiedObject;
            
            _databaseLogger.LogInformation(
                "Comparing component: {ComponentName} with database: {ConnectionName}",
                component.FileName, session.ConnectionName);

            var progressViewModel = new ProgressViewModel("Comparing with Database");
            progressViewModel.IsIndeterminate = true;
            progressViewModel.Status = $"Loading {component.FileName}...";

            var leftContent = string.Empty;  // Database content
            var rightContent = string.Empty; // Local content
            
            // The local file is looked up as <project directory>/components/<RelativeFileName>,
            // the same layout the draft comparison uses for the current file.
            var localPath = Path.Combine(
                _workspaceService.RequireCurrent.ProjectDirectory.FullName,
                "components",
                component.RelativeFileName);

            // Capture errors from the background work
            var hasError = false;
            var errorMessage = string.Empty;

            // The dialog task is stored rather than awaited here, so the work below runs while the
            // dialog is open. Its CancellationToken is passed to script generation.
            var progressTask = _visualizerService.ShowDialog(progressViewModel);
            
            try
            {
                // This inner catch records the failure instead of letting it escape. Without it,
                // an exception would jump to the outer catch and show an error box without
                // awaiting progressTask.
                try
                {
                    // Load local content from file if exists
                    if (File.Exists(localPath))
                    {
                        // If the file is missing, rightContent stays empty, so every line of the
                        // database script shows as a difference.
                        rightContent = await File.ReadAllTextAsync(localPath);
                    }
                    else
                    {
                        _databaseLogger.LogWarning("Local file not found: {FilePath}", localPath);
                    }
                    
                    // Update status on the UI thread
                    await Dispatcher.UIThread.InvokeAsync(() => 
                    {
                        progressViewModel.Status = $"Generating script from database for {component.FileName}...";
                    });
                    
                    // Generate script from database
                    leftContent = await GenerateScriptFromDatabaseAsync(dynamicProxy, session, progressViewModel.CancellationToken);
                }
                catch (Exception ex)
                {
                    _databaseLogger.LogError(ex, "Error during comparison background work");
                    hasError = true;
                    errorMessage = ex.Message;
                }
            }
            finally
            {
                // Update progress to Finalizing on UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // This runs whether the work succeeded or failed, so the dialog always shows
                    // this last status before the method awaits it.
                    progressViewModel.Status = "Finalizing...";
                });
            }
            
            // Wait for the progress window to close
            await progressTask;
            
            // Handle any errors from the background work
            if (hasError)
            {
                await MessageBoxHelper
                    .GetErrorMessageBox("Error", $"An error occurred while comparing with database:\n\n{errorMessage}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
                return;
            }
            
            // An empty or whitespace-only script counts as a failure to generate. It gets a
            // warning box rather than a diff with an empty left side.
            if (string.IsNullOrWhiteSpace(leftContent))
            {
                _databaseLogger.LogWarning("No content generated from database for component: {ComponentName}", component.FileName);
                await MessageBoxHelper
                    .GetWarningMessageBox("Compare", $"Could not generate script from database for:\n\n{component.FileName}")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
                return;
            }
            
            var leftTitle = $"Database ({session.ConnectionName})";
            var rightTitle = $"Workspace ({component.FileName})";
            
            // leftFilePath is null because the database side has no file. rightFilePath is given
            // only when the local file exists.
            var viewModel = new SideBySideDiffViewModel(
                leftContent, rightContent, leftTitle, rightTitle,
                leftFilePath: null,
                rightFilePath: File.Exists(localPath) ? localPath : null);
            
            var window = new SideBySideDiffWindow { DataContext = viewModel };
            await window.ShowDialog(WindowHelper.Instance.MainWindow!);
            _databaseLogger.LogInformation("Compare dialog closed for: {ComponentName}", component.FileName);
        }
        catch (Exception ex)
        {
            _databaseLogger.LogError(ex, "CompareWithDatabaseSessionAsync - Exception occurred");
            await MessageBoxHelper
                .GetErrorMessageBox("Error", $"An error occurred while comparing with database:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
        }
    }

    #endregion

    /// <summary>
    /// Shows a side-by-side diff comparing draft with current file.
    /// </summary>
    public async Task CompareWithDraftAsync(object? obj)
    {
        // OfType drops rows that are not component proxies. Unlike the database comparison, this
        // requires exactly one selected component and otherwise returns silently.
        var selectedItems = ComponentSource?.RowSelection?.SelectedItems.OfType<DynamicProxy<SqlComponent>>().ToList()
                           ?? new List<DynamicProxy<SqlComponent>>();
        if (selectedItems.Count != 1)
            return;

        var dynamicProxy = selectedItems[0];
        // The draft flag is read by property name through the proxy.
        if (!dynamicProxy.GetProperty<bool>("HasDraft"))
        {
            await MessageBoxHelper
                .GetInfoMessageBox("No Draft", "This component does not have a draft to compare.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
            return;
        }

        var draftDirectory = GetDraftDirectory();
        var projectDirectory = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

        // The draft copy is expected to mirror the component's RelativeFileName under the draft
        // directory.
        var draftFilePath = Path.Combine(draftDirectory, dynamicProxy.ProxiedObject.RelativeFileName);
        var currentFilePath = Path.Combine(projectDirectory, dynamicProxy.ProxiedObject.RelativeFileName);

        // A row can report a draft while its file is gone from disk. That case gets an error box
        // instead of a diff against empty text.
        if (!File.Exists(draftFilePath))
        {
            await MessageBoxHelper
                .GetErrorMessageBox("Draft Not Found", "The draft file could not be found.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
            return;
        }

        var draftContent = await File.ReadAllTextAsync(draftFilePath);

        // A draft for a component with no workspace file yet is compared against an empty left
        // side. The label below marks it as a new file.
        var currentContent = File.Exists(currentFilePath)
            ? await File.ReadAllTextAsync(currentFilePath)
            : string.Empty;

        var currentLabel = File.Exists(currentFilePath)
            ? $"Current ({dynamicProxy.ProxiedObject.FileName})"
            : $"Current ({dynamicProxy.ProxiedObject.FileName})  (new file)";

        // Current content is on the left and the draft on the right, so additions made in the
        // draft show as right-side changes.
        var viewModel = new SideBySideDiffViewModel(
            currentContent, draftContent,
            currentLabel, $"Draft ({dynamicProxy.ProxiedObject.FileName})",
            leftFilePath: currentFilePath,
            rightFilePath: draftFilePath);

        var window = new SideBySideDiffWindow { DataContext = viewModel };
        await window.ShowDialog(WindowHelper.Instance.MainWindow!);
    }
}
