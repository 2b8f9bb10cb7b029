using Microsoft.Extensions.Logging;

using ReactiveUI;

using EldeTia.Client.Contracts.Models;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;

using EldeTia.Client.Services.Interfaces;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Provides an embedded DeploymentViewModel scoped to a single WorkItem (e.g., a Jira issue or Azure DevOps work item).
/// The deployment XML is attached/read within the scope of the work item.
/// </summary>
public class DeploymentFileSubViewModel : ViewModelBase
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IWorkflowSettingsService _workflowSettingsService;

    private string? _workItemId;
    private IActivitySession? _activitySession;

    private DeploymentViewModel? _deploymentViewModel;
    public DeploymentViewModel? DeploymentViewModel
    {
        get => _deploymentViewModel;
        private set => this.RaiseAndSetIfChanged(ref _deploymentViewModel, value);
    }

    /// <summary>
    /// Indicates whether there are unsaved changes in the deployment file.
    /// </summary>
    public bool HasUnsavedChanges => DeploymentViewModel?.IsDirty ?? false;

    /// <summary>
    /// Gets the name of the deployment file.
    /// </summary>
    public string DeploymentFileName => DeploymentViewModel?.Title ?? string.Empty;

    /// <summary>
    /// Gets the count of items in the deployment file.
    /// </summary>
    public int ItemCount => DeploymentViewModel?.OrderedItems?.Count ?? 0;

    public DeploymentFileSubViewModel(IViewModelFactory viewModelFactory, IWorkflowSettingsService workflowSettingsService)
    {
        ArgumentNullException.ThrowIfNull(viewModelFactory);
        ArgumentNullException.ThrowIfNull(workflowSettingsService);
        _viewModelFactory = viewModelFactory;
        _workflowSettingsService = workflowSettingsService;
    }

    /// <summary>
    /// Initialize with a WorkItem and its ActivitySession to manage a WorkItem-scoped deployment.
    /// </summary>
    /// <param name="workItemId">WorkItem ID to scope the deployment file to.</param>
    /// <param name="activitySession">The activity session of the work item.</param>
    public async Task InitializeAsync(string workItemId, IActivitySession activitySession, IReadOnlyList<CommitRecord>? commitRecords = null)
    {
        _workItemId = workItemId;
        _activitySession = activitySession;

        try
        {
            var vm = _viewModelFactory.CreateViewModel<DeploymentViewModel>();
            await vm.Initialize();

            // The view model is published before anything is loaded, so bindings see it even if a
            // later step fails; the catch below only logs, and an empty deployment stays on
            // screen.
            DeploymentViewModel = vm;

            var settings = _workflowSettingsService.Settings;
            bool workspaceMode = settings.DeploymentFileStorage == DeploymentStorageMode.Workspace;
            bool hasWorkItemId = !string.IsNullOrWhiteSpace(workItemId);
            bool workspaceFileLoaded = false;

            // A blank or whitespace work item ID skips both loading and auto-creation; commit
            // records are still added to the empty document.
            if (hasWorkItemId)
            {
                if (workspaceMode)
                {
                    // Workspace mode: load from the configured deployment folder.
                    workspaceFileLoaded = await TryLoadFromWorkspaceAsync(vm, workItemId);
                }
                else if (activitySession != null)
                {
                    // Task attachment mode: load from the work item's attachment.
                    await TryLoadFromTaskAsync(vm, workItemId, activitySession);
                }
            }

            // Add committed files after loading from file/task so CommittedSqlObjectReferences are merged
            if (commitRecords is { Count: > 0 })
            {
                Log.LogInformation("DeploymentFileSubVM: Adding {Count} commit records", commitRecords.Count);
                await vm.AddItemsFromCommittedFilesAsync(commitRecords);
                Log.LogInformation("Added items from {Count} commits to deployment file", commitRecords.Count);
            }
            else
            {
                Log.LogInformation("DeploymentFileSubVM: No commit records to add");
            }

            // Auto-create the deployment file on disk if in workspace mode and no file was found
            if (workspaceMode && hasWorkItemId && !workspaceFileLoaded && string.IsNullOrEmpty(vm.DocumentFilePath))
            {
                await CreateWorkspaceFileAsync(vm, workItemId);
            }
        }
        catch (Exception ex)
        {
            // All initialization failures end here, so callers never see an exception, and the
            // view model may be only partly loaded.
            Log.LogError(ex, "Failed to initialize embedded deployment view");
        }
    }

    /// <summary>
    /// Checks the configured workspace folder for a deployment file matching the work item
    /// and loads it if found.
    /// </summary>
    /// <returns>True if a file was found and loaded successfully; false otherwise.</returns>
    private async Task<bool> TryLoadFromWorkspaceAsync(DeploymentViewModel vm, string workItemId)
    {
        string filePath;
        try
        {
            // Path resolution can throw, for example on settings that are not configured; that is
            // treated like a missing file, so auto-creation is attempted and will most likely fail
            // the same way and only log.
            filePath = _workflowSettingsService.ResolveDeploymentFilePath(workItemId);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to resolve workspace deployment file path for {WorkItemId}", workItemId);
            return false;
        }

        Log.LogInformation("Attempting to load deployment file from workspace: {Path}", filePath);

        // A missing file returns false, which lets InitializeAsync create a blank file at this
        // same path.
        if (!System.IO.File.Exists(filePath))
        {
            Log.LogInformation("No deployment file found at workspace path: {Path}", filePath);
            return false;
        }

        try
        {
            await vm.LoadFromFilePublicAsync(filePath);
            Log.LogInformation("Auto-loaded deployment file from workspace: {Path}", filePath);
            return true;
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to load existing deployment file at {Path}; leaving on disk untouched", filePath);
            // A file that exists but fails to load still counts as loaded, so InitializeAsync
            // skips auto-creation and the unreadable file is never overwritten with a blank one.
            return true; // file exists; existing file is a settled state — do not overwrite
        }
    }

    /// <summary>
    /// Creates the deployment file on disk at the configured workspace path with an empty deployment XML.
    /// Called automatically when no existing file is found in workspace mode.
    /// </summary>
    private async Task CreateWorkspaceFileAsync(DeploymentViewModel vm, string workItemId)
    {
        try
        {
            string filePath = _workflowSettingsService.ResolveDeploymentFilePath(workItemId);

            // Ensure the directory exists before writing
            string? dir = System.IO.Path.GetDirectoryName(filePath);
            // CreateDirectory also creates missing parent folders; the empty check skips paths
            // with no directory part.
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            // Save to the file immediately so a blank file exists right away.
            await vm.SaveToFileSilentAsync(filePath);
            Log.LogInformation("Auto-created deployment file at workspace path: {Path}", filePath);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to auto-create deployment file in workspace for {WorkItemId}", workItemId);
        }
    }

    /// <summary>
    /// Fetches the deployment.xml attachment from the work item and loads it into the VM.
    /// </summary>
    private async Task TryLoadFromTaskAsync(DeploymentViewModel vm, string workItemId, IActivitySession session)
    {
        try
        {
            // The attachment name is fixed, so only an attachment named exactly this is read from
            // the work item.
            string attachmentContent = await session.GetWorkItemAttachmentContent(workItemId, "deployment.xml");

            // A null or empty attachment is treated as no file, and the document stays as it was.
            if (!string.IsNullOrEmpty(attachmentContent))
            {
                // The vendor name is passed along with the work item ID, presumably so the
                // document can be saved back to the same task later through DocumentTaskId.
                await vm.LoadFromXmlStringPublicAsync(attachmentContent, workItemId, session.ActivityVendor.ToString());
                Log.LogInformation("Auto-loaded deployment file from {System} '{WorkItemId}'", session.TaskTrackingLabel, workItemId);
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to auto-load deployment file from task attachment");
        }
    }

    /// <summary>
    /// Silently saves the deployment file if it has unsaved changes.
    /// </summary>
    public virtual async Task<bool> PromptSaveIfDirtyAsync()
    {
        // Returns true on every path, including a failed save, so callers always go ahead; a save
        // failure reaches only the log.
        if (!HasUnsavedChanges || DeploymentViewModel == null)
        {
            return true;
        }

        try
        {
            // Silently save the file if it has unsaved changes
            Log.LogInformation("Saving deployment file silently before proceeding...");

            // Save to the appropriate location based on how the file was loaded
            if (!string.IsNullOrEmpty(DeploymentViewModel.DocumentFilePath))
            {
                await DeploymentViewModel.SaveToFileSilentAsync(DeploymentViewModel.DocumentFilePath);
            }
            else if (!string.IsNullOrEmpty(DeploymentViewModel.DocumentTaskId))
            {
                // The session can be null here, since InitializeAsync accepts a null session, and
                // the null-forgiving operator does not guard against that.
                await DeploymentViewModel.SaveToTaskSilentAsync(DeploymentViewModel.DocumentTaskId, _activitySession!);
            }
            else if (!string.IsNullOrWhiteSpace(_workItemId))
            {
                // No path/task target resolved yet but the active work item is known.
                // In workspace mode, resolve the file path from the settings and write it now,
                // unless a file already exists there (it could not be loaded and stays untouched).
                // In task mode, push it back to the active work item attachment.
                if (_workflowSettingsService.Settings.DeploymentFileStorage == DeploymentStorageMode.Workspace)
                {
                    string filePath = _workflowSettingsService.ResolveDeploymentFilePath(_workItemId);
                    if (System.IO.File.Exists(filePath))
                    {
                        Log.LogWarning("Existing deployment file at {Path} was not loaded; skipping silent save", filePath);
                        return true;
                    }
                    string? dir = System.IO.Path.GetDirectoryName(filePath);
                    // Same directory check as CreateWorkspaceFileAsync. GetDirectoryName gives
                    // null or empty for a bare file name or a root, and then nothing is created.
                    if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }
                    await DeploymentViewModel.SaveToFileSilentAsync(filePath);
                }
                else
                {
                    await DeploymentViewModel.SaveToTaskSilentAsync(_workItemId, _activitySession!);
                }
            }
            else
            {
                Log.LogWarning("No save target available — skipping silent save");
            }

            return true; // Proceed with operation after saving
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to save deployment file silently");
            return true; // Proceed anyway
        }
    }
}
