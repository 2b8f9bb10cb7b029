using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using EldeTia.Azure;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using EldeTia.Git;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Models;
using EldeTia.Foundation;
using EldeTia.Repository.Model;
using EldeTia.VersionControl;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Unit = System.Reactive.Unit;
using VersionControlFileStatus = EldeTia.VersionControl.VersionControl.VersionControlFileStatus;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider, IHandle<DatabaseConnectionEvent>, IHandle<TemplateSavedEvent>, IHandle<EldeTia.VersionControl.VersionControl.VersionControlEvent>, IHandle<ActivitySessionChangedEvent>, IHandle<ComponentDraftChangedEvent>, IHandle<WorkspaceFileChangedEvent>, IHandle<ComponentsClonedEvent>, IHandle<ComponentsDiscardedEvent>
{
    private async Task CheckInChangesAsync()
    {
        System.Diagnostics.Debug.WriteLine("CheckInChangesAsync - Starting");
        _logger.LogInformation("CheckInChangesAsync - Starting");

        // Both checks return early with a warning before anything is selected or changed.
        var tfsSession = _versionControlSessionService?.CurrentVersionControlSession as TfsVersionControlSession;
        if (tfsSession == null || !tfsSession.IsValid)
        {
            _logger.LogWarning("No valid TFS session available");
            await MessageBoxHelper.GetWarningMessageBox(
                "Version Control",
                "No valid TFS session is configured. Please configure TFS to use this feature.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            // Get all selected items with pending changes
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems
                .OfType<DynamicProxy<SqlComponent>>()
                .Where(HasRevertableChanges)
                .ToList() ?? new List<DynamicProxy<SqlComponent>>();

            if (selectedItems.Count == 0)
            {
                _logger.LogWarning("No items with pending changes selected");
                await MessageBoxHelper.GetInformationMessageBox(
                    "No Changes",
                    "The selected items have no pending changes to check in.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            var cts = BeginBusyOperation($"Preparing {selectedItems.Count} file(s) for check-in...");
            try
            {
                // TFS needs each file pended for edit before the check-in view opens, so the view
                // can list them. These are absolute paths under the project's components folder.
                var pendChanges = selectedItems.Select(item => new TfsVersionControlSession.PendChangeRequest(
                    Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components", item.ProxiedObject.RelativeFileName),
                    "edit")).ToArray();
                await tfsSession.PendChanges(pendChanges, cts);

                // Ends the busy state before the modal dialog opens. The finally block below calls
                // EndBusyOperation again, so that call must be safe to repeat.
                EndBusyOperation();

                // Now show the check-in view with these files selected
                var tfsViewModel = _viewModelFactory.CreateViewModel<VersionControlTfsCheckInViewModel>();

                // Pre-select the files that have been pended
                var filesToPreSelect = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Pre-selection keys are relative to the project and use forward slashes, and they
                // are compared case-insensitively. They are built differently from the absolute
                // paths pended above.
                foreach (var item in selectedItems)
                {
                    var filePath = Path.Combine("components", item.ProxiedObject.RelativeFileName)
                        .Replace("\\", "/"); // TFS uses forward slashes
                    filesToPreSelect.Add(filePath);
                }

                tfsViewModel.PreSelectedFilePaths = filesToPreSelect;
                await tfsViewModel.Initialize();

                var tfsView = new VersionControlTfsCheckInView(tfsViewModel);
                await tfsView.ShowDialog(WindowHelper.Instance.MainWindow);

                if (tfsViewModel.DialogResult == DialogResult.OK)
                {
                    _logger.LogInformation("TFS check-in completed successfully from component view");
                }

                // Update the version control status for the checked-in items
                UpdateVersionControlStatusTfs();

                // Marks the items Unmodified only after a confirmed check-in. If two selected
                // items share an Id, one update entry covers both.
                if (tfsViewModel.DialogResult == DialogResult.OK)
                {
                    var updates = new Dictionary<string, ComponentMetadataUpdate>(selectedItems.Count, StringComparer.OrdinalIgnoreCase);
                    foreach (var item in selectedItems)
                    {
                        updates[item.ProxiedObject.Id] = new ComponentMetadataUpdate
                        {
                            VersionStatus = VersionControlFileStatus.Unmodified.ToString()
                        };
                    }
                    _basketService.NotifyComponentMetadataUpdated(updates);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("CheckInChanges cancelled by user");
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            // Other failures, including those from the busy block, reach this handler after its
            // finally block has already run, so EndBusyOperation runs twice on this path.
            EndBusyOperation();
            _logger.LogError(ex, "CheckInChangesAsync - Exception occurred");
            // Show modern error dialog
            await VersionControlErrorDialog.FromErrorMessage(
                "Check In Failed",
                ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

#if LEFT_OUT_REPEATED_MEMBER // stray Git check-in, called nowhere (GetSelectedGitProjectPath, SelectedGitProjectItem, Occurrence, RequestRepositoryScan declared nowhere); CommitChangesAsync of ComponentViewModel.Commit.cs is the current copy
    private async Task CheckInChangesGitAsync()
    {
        System.Diagnostics.Debug.WriteLine("CheckInChangesGitAsync - Starting");
        _logger.LogInformation("CheckInChangesGitAsync - Starting");

        // Both checks return early with a warning before the dialog opens.
        var gitSession = _versionControlSessionService?.CurrentVersionControlSession as GitVersionControlSession;
        if (gitSession == null || !gitSession.IsValid)
        {
            _logger.LogWarning("No valid Git session available");
            await MessageBoxHelper.GetWarningMessageBox(
                "Version Control",
                "No valid Git repository is configured. Please configure Git to use this feature.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        var gitProjectPath = GetSelectedGitProjectPath();

        try
        {
            // Capture the modified OR untracked CSX files BEFORE opening the dialog.
            // After git add both become indistinguishable from each other, so this
            // snapshot is needed solely to know which files to push while the "Add
            // New" toggle is off.
            var selectedComponentPaths = ComponentSource.RowSelection?.SelectedItems
                .OfType<DynamicProxy<SqlComponent>>()
                .Where(item => item.ProxiedObject.VersionStatus == VersionControlFileStatus.Modified.ToString() ||
                               item.ProxiedObject.VersionStatus == VersionControlFileStatus.Untracked.ToString())
                .Select(item => $"components/{item.ProxiedObject.Occurrence.ToString("D4")}_{item.GetRelativeFileName('/')}")
                .Where(filePath => !string.IsNullOrEmpty(filePath))
                .ToList() ?? new List<string>();

            var gitViewModel = _viewModelFactory.CreateViewModel<VersionControlGitCheckInViewModel>();
            if (gitProjectPath != null)
            {
                gitViewModel.SelectedProjectPath = gitProjectPath;
            }
            await gitViewModel.Initialize();

            var gitView = new VersionControlGitCheckInView(gitViewModel);
            await gitView.ShowDialog(WindowHelper.Instance.MainWindow);

            if (gitViewModel.DialogResult == DialogResult.OK)
            {
                _logger.LogInformation("Git check-in completed successfully from component view");

                var project = gitViewModel.SelectedGitProjectItem;
                if (project != null)
                {
                    try
                    {
                        var projectPath = project.FullPath;
                        var stagingCount = project.StagingCount;

                        // "Add New" toggled off → push each selected CSX under
                        // <projectPath>/components/ individually with the status
                        // captured above after an `add .`; otherwise fall back to
                        // a directory-scoped commit (no `git add .` is issued so
                        // the rest of the working tree stays untouched).
                        var addNewFiles = gitView.ViewModel.AddNewFiles;
                        try
                        {
                            if (!addNewFiles)
                            {
                                var componentsDir = Path.Combine(projectPath, "components");
                                if (Directory.Exists(componentsDir))
                                {
                                    var csxFiles = Directory.GetFiles(componentsDir, "*.csx", SearchOption.AllDirectories);
                                    if (csxFiles.Length > 0)
                                    {
                                        _logger.LogInformation(
                                            "Component_CheckIn AddNewFiles=off: pushing {Count} captured CSX file(s) individually",
                                            csxFiles.Length);

                                        // Each selected CSX file under components is staged and
                                        // committed on its own, and a push
                                        // follows each commit. A failed push is logged and the
                                        // loop carries on, so the commits that remain still get
                                        // made.
                                        foreach (var csxFile in csxFiles)
                                        {
                                            var relPath = Path.GetRelativePath(projectPath, csxFile).Replace('\\', '/');
                                            var localFileName = Path.GetRelativePath(componentsDir, csxFile).Replace('\\', '/');
                                            // Matches by suffix against the paths captured before
                                            // the dialog, so a file counts as one of the user's
                                            // modified or untracked selections only if a captured
                                            // path ends with its name under components. Files with
                                            // no match are skipped.
                                            var resolved = selectedComponentPaths.FirstOrDefault(sc => sc.EndsWith(localFileName));
                                            if (resolved == null) continue;
                                            // Untracked selections are passed as Modified too:
                                            // after staging both look the same, and the snapshot
                                            // only records that the file was selected, not which
                                            // of the two it was.
                                            var resolvedStatus = resolved == null ? null : (VersionControlFileStatus?)VersionControlFileStatus.Modified;

                                            await gitSession.StageAndCommitGitFile(
                                                relPath,
                                                $"Committing {localFileName}",
                                                CancellationToken.None,
                                                "component-check-in",
                                                "component",
                                                resolvedStatus,
                                                generateSummary: false);

                                            try
                                            {
                                                // Pushes the project selected inside the dialog,
                                                // where the commits above were made.
                                                await gitSession.PushGitCommits(projectPath, CancellationToken.None);
                                            }
                                            catch (Exception pushEx)
                                            {
                                                _logger.LogWarning(pushEx, "Push skipped for {File} - {Message}", relPath, pushEx.Message);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        _logger.LogWarning("Component_CheckIn AddNewFiles=off: no CSX files found under {Dir}, nothing to push", componentsDir);
                                    }
                                }
                                else
                                {
                                    _logger.LogWarning("Component_CheckIn AddNewFiles=off: components directory does not exist at {Dir}", componentsDir);
                                }
                            }
                            else
                            {
                                _logger.LogInformation(
                                    "Component_CheckIn performing directory-scoped commit for project: {ProjectPath} at {Path}",
                                    project.ProjectName, projectPath);

                                // The commit is scoped to the project directory, so files
                                // elsewhere in the working tree are left as they are. A push
                                // happens only if the commit returns a value.
                                var result = await gitSession.CommitDirectoryQuick(
                                    projectPath,
                                    stagingCount,
                                    $"EldeTia commit",
                                    CancellationToken.None,
                                    "component-check-in");

                                if (result.HasValue)
                                {
                                    await gitSession.PushGitCommits(projectPath, CancellationToken.None);
                                }
                            }
                        }
                        finally
                        {
                            _logger.LogInformation("Component_CheckIn finally block - triggering repository scan");

                            // Trigger a definitive repo scan to snap the UI exactly to real Git state.
                            _basketService.RequestRepositoryScan();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Component_CheckIn pipeline failed - {Message}", ex.Message);
                    }
                }
            }

            // Runs whatever the dialog returns, matching the TFS path.
            UpdateVersionControlStatusGit();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CheckInChangesGitAsync - Exception occurred");
            await MessageBoxHelper.GetErrorMessageBox(
                "Check-In Failed",
                $"An error occurred during Git check-in:\n\n{ex.Message}")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }
#endif

    private async Task CloneSelectedComponentAsync()
    {
        try
        {
            // Only the first selected row is cloned, even when several rows are selected.
            var selected = ComponentSource?.RowSelection?.SelectedItems
                .OfType<DynamicProxy<SqlComponent>>()
                .FirstOrDefault();
            if (selected is null)
            {
                _cloneLogger.LogWarning("CloneSelectedComponent invoked with no selection");
                return;
            }

            // Pre-flight: refuse with an actionable message rather than letting the
            // wizard open with every input disabled and baffle the user.
            // Cloneable=false and non-data category are different root causes with
            // different fixes — surface the right one.
            var template = CloneIdentityResolver.ResolveTemplate(_templateService, selected.ProxiedObject);
            // Eligibility is checked before the wizard opens, so the user gets a message
            // explaining why instead of a wizard with every input disabled.
            var eligibility = CloneIdentityResolver.GetEligibility(template);
            if (eligibility != CloneIdentityResolver.CloneEligibility.Cloneable)
            {
                _cloneLogger.LogInformation(
                    "Refused to clone {Cat}/{Name}: {Reason}",
                    selected.ProxiedObject.Category, selected.ProxiedObject.Name, eligibility);
                // Each reason that makes a component ineligible gets its own message, because the
                // fixes differ. Any reason other than NotADataTemplate is reported as
                // Cloneable="false".
                var headline = eligibility == CloneIdentityResolver.CloneEligibility.NotADataTemplate
                    ? $"'{selected.ProxiedObject.Category}' is an Object component (function, procedure, trigger, etc.). The Clone wizard only supports Data components — " +
                      "Object component identifiers aren't single-quoted SQL literals so the rename rewrite would leave DROP/CREATE pointing at the original name."
                    : $"The template for '{selected.ProxiedObject.Category}' is marked Cloneable=\"false\" and cannot be cloned. " +
                      "This is usually because its alternate keys are not freely renameable (system identifiers, enum-bound codes, single-row config).";
                await MessageBoxHelper
                    .GetWarningMessageBox("Clone not available", headline)
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            _cloneLogger.LogInformation(
                "Opening Clone Wizard for {Cat}/{Name}",
                selected.ProxiedObject.Category, selected.ProxiedObject.Name);
            // The wizard is opened through an event, not directly from here.
            _eventAggregatorService.PublishOnCurrentThread(
                new OpenCloneWorkflowEvent(selected.ProxiedObject));
        }
        catch (Exception ex)
        {
            _cloneLogger.LogError(ex, "Failed to launch Clone Wizard");
        }
    }
}
