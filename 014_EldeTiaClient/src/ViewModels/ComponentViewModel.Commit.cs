using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using EldeTia.Client.Views;
using System.Linq;
using System.IO;
using System.Reactive;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using EldeTia.Repository.Model;
using EldeTia.Common.Interfaces;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Git;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase,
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
    #region Methods and commands from base class

    private async Task CommitChangesAsync()
    {
        _logger.LogInformation("CommitChangesAsync - Starting");

        // Get upfront the info we need to track
        var versionControlSession = _versionControlSessionService?.CurrentVersionControlSession;
        if (versionControlSession is not GitVersionControlSession gitSession || !gitSession.IsValid)
        {
            _logger.LogWarning("No valid Git session available");
            await MessageBoxHelper.GetWarningMessageBox(
                "Version Control",
                "No valid Git session is configured. Please configure Git to use this feature.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            // Get selected items using ComponentSource - filter to only those with uncommitted changes
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems
                                     .OfType<DynamicProxy<SqlComponent>>()
                                     .Where(HasRevertableChanges)
                                     .ToList() ?? new List<DynamicProxy<SqlComponent>>();

            // If nothing to commit after filtering, show message and return
            if (selectedItems.Count == 0)
            {
                _logger.LogWarning("No items with uncommitted changes selected");
                await MessageBoxHelper.GetInformationMessageBox(
                    "No Changes",
                    "The selected items have no uncommitted changes to commit.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // Begin busy operation for staging
            var stagingCancellationToken =
                BeginBusyOperation($"Staging {selectedItems.Count} file(s)...");

            try
            {
                // Stage each file
                var filesToCommit = new List<string>();
                foreach (var item in selectedItems)
                {
                    // Git paths are repository-relative under "components" with forward slashes,
                    // so Path.Combine's backslashes on Windows are replaced. For example,
                    // "proc\a.sql" becomes "components/proc/a.sql".
                    var relativePath = Path.Combine("components", item.ProxiedObject.RelativeFileName)
                        .Replace("\\", "/");
                    filesToCommit.Add(relativePath);
                }

                _logger.LogInformation("Staging {Count} files for commit", filesToCommit.Count);
                // Only selected items that pass HasRevertableChanges are staged. Unchanged files
                // never reach the check-in dialog.
                await gitSession.Stage(filesToCommit.ToArray(), stagingCancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Staging cancelled by user");
                // On cancel this call runs and then the finally block runs EndBusyOperation again,
                // so the busy operation is ended twice on this path.
                EndBusyOperation();
                return;
            }
            finally
            {
                EndBusyOperation();
            }

            // Instantiate and prepare the ViewModel
            var checkInViewModel = _viewModelFactory.CreateViewModel<VersionControlGitCheckInViewModel>();

            // Instantiate the View
            var checkInDialog = new VersionControlGitCheckInView { DataContext = checkInViewModel };

            // The view model is initialized before the dialog is shown, so the dialog opens with
            // the staged state already loaded.
            await checkInViewModel.Initialize();

            // Show dialog as modal
            _logger.LogInformation("Opening check-in dialog");
            await checkInDialog.ShowDialog(WindowHelper.Instance.MainWindow);

            _logger.LogInformation("Check-in dialog closed with result: {Result}, ShouldPush: {ShouldPush}",
                checkInViewModel.DialogResult, checkInViewModel.ShouldPush);

            // Handle push if requested
            if (checkInViewModel.DialogResult == DialogResult.OK && checkInViewModel.ShouldPush)
            {
                var pushCancellationToken = BeginBusyOperation("Pushing to remote...");
                // Push failures are caught here and shown in their own dialog. The commit has
                // already happened, so the outer "Commit Failed" handler must not report them.
                try
                {
                    await gitSession.Push(pushCancellationToken);
                    _logger.LogInformation("Successfully pushed to remote");

                    await MessageBoxHelper.GetInformationMessageBox(
                        "Push Complete",
                        "Successfully pushed changes to remote repository.")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Push cancelled by user");
                }
                catch (Exception pushEx)
                {
                    _logger.LogError(pushEx, "Failed to push to remote");
                    await VersionControlErrorDialog.FromErrorMessage(
                        "Push Failed",
                        pushEx.Message)
                        .ShowDialog(WindowHelper.Instance.MainWindow);
                }
                finally
                {
                    EndBusyOperation();
                }
            }

            // Update version control status for all components
            UpdateVersionControlStatus();

            if (checkInViewModel.DialogResult != DialogResult.OK) return;

            // Notify metadata update so the bar is refreshed
            var metadataUpdates = new Dictionary<string, ComponentMetadataUpdate>(selectedItems.Count, StringComparer.OrdinalIgnoreCase);
            // Every committed item is reported as UpToDate, whether or not the push ran. The
            // dictionary ignores case, so ids that differ only in letter case share one entry.
            foreach (var item in selectedItems)
            {
                metadataUpdates[item.ProxiedObject.Id] = new ComponentMetadataUpdate
                {
                    VersionStatus = VersionControlFileStatus.UpToDate.ToString()
                };
            }
            _basketService.NotifyComponentMetadataUpdated(metadataUpdates);
        }
        catch (Exception ex)
        {
            // Cleanup on error
            IsBusy = false;

            _logger.LogError(ex, "CommitChangesAsync - Exception occurred");

            await VersionControlErrorDialog.FromErrorMessage(
                "Commit Failed",
                ex.Message)
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
    }

#if LEFT_OUT_REPEATED_MEMBER // stray member from foreign code, called nowhere (BasketCacheFacade, _databaseContext, _sourceTypeLocator declared nowhere); RevertChangesAsync is the current revert
    /// <summary>
    /// Each component is reverted on its own. A failure on one is logged and shown to the user, and
    /// the loop goes on with the rest.
    /// </summary>
    private async Task PerformForcedRevertChangesAsync(DynamicProxy<SqlComponent>[] selectedItems)
    {
        // Begin busy operation
        var cancellationToken = BeginBusyOperation($"Reverting {selectedItems.Length} component(s)...");

        try
        {
            foreach (var item in selectedItems)
            {
                string relativePath = null;

                try
                {
                    // Construct the relative path: components/filename
                    relativePath = Path.Combine("components", item.ProxiedObject.RelativeFileName);

                    // The path is registered as a pending change before the cache rollback, so the
                    // basket cache knows about the file before the rollback runs. Unlike the
                    // commit path, the backslashes are left in place here.
                    BasketCacheFacade.Instance.AddPendingChange(relativePath);

                    await _databaseContext.RollbackComponentCache(_sourceTypeLocator.CurrentSourceKey,
                        item.ProxiedObject);

                    _logger.LogInformation("Reverted changes for component: {Component}", item.Id);

                    // The basket is updated by component name, but the metadata notification below
                    // is keyed by component id.
                    await _basketService.UpdateBasketForComponent(item.ComponentName);

                    _basketService.NotifyComponentMetadataUpdated(new Dictionary<string, ComponentMetadataUpdate>
                    {
                        [item.ProxiedObject.Id] = new()
                        { Name = item.ProxiedObject.RelativeFileName, ChangeStatus = ChangeStatus.None }
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to revert component: {Component}", item.Id);
                    await _notificationService.ShowErrorAsync($"Failed to revert {item.Id}: {ex.Message}");
                }
            }
        }
        finally
        {
            // The busy operation ends before the version control status refresh, so the refresh
            // does not run under the revert's busy message.
            EndBusyOperation();
        }

        // The count logged here is every selected item, including any that failed to revert.
        _logger.LogInformation("Completed revert operation for {Count} components", selectedItems.Length);

        // Update version control status for all components
        UpdateVersionControlStatus();
    }
#endif

    #endregion Methods from base class

#if LEFT_OUT_REPEATED_MEMBER // repeats Handle(ActivitySessionChangedEvent) of ComponentViewModel.Basket.cs, the fuller copy
    public void Handle(ActivitySessionChangedEvent message)
    {
        // Session is now mutable - just refresh the UI
        UpdateVersionControlStatus();
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // stray member from foreign code, called nowhere (BranchManagementViewModel/View declared nowhere); ManageBranchesViewModel creates branches
    public async Task CreateBranchAsync()
    {
        var viewModel = _viewModelFactory.CreateViewModel<BranchManagementViewModel>();
        viewModel.Initialize(Guid.NewGuid());

        var branchWindow = new BranchManagementView
        { DataContext = viewModel };

        _logger.LogInformation("Opening branch management window");

        var result = await branchWindow.ShowDialog<DialogResult?>(WindowHelper.Instance.MainWindow);
        _logger.LogInformation("Branch dialog closed with result: {Result}", result ?? DialogResult.None);

        // The view model is disposed only when the dialog returns OK. On any other result it is
        // left undisposed.
        if (result == DialogResult.OK) viewModel.Dispose();
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // stray member from foreign code, called nowhere (ComponentBranchSwitcherViewModel, TemplateBranchSwitcherView, _notificationService declared nowhere)
    public async Task SwitchComponentBranchAsync()
    {
        // Get the currently selected items directly from the DataGrid
        var selectedItems = ComponentSource?.RowSelection?.SelectedItems
            .OfType<DynamicProxy<SqlComponent>>()
            .ToList() ?? new List<DynamicProxy<SqlComponent>>();

        // With nothing selected the method returns silently, without showing a message.
        if (!selectedItems.Any())
        {
            _logger.LogInformation("No items selected for branch switch");
            return;
        }

        var viewModel = _viewModelFactory.CreateViewModel<ComponentBranchSwitcherViewModel>();

        // The script type is taken from the first selected item only, so a mixed selection uses
        // that item's type for every file.
        viewModel.Initialize(selectedItems.First().ProxiedObject.ScriptType.Id,
            selectedItems.Select(x => x.ProxiedObject.RelativeFileName).ToArray());

        var switcherWindow = new TemplateBranchSwitcherView { DataContext = viewModel };

        _logger.LogInformation("Opening component branch switcher window");

        try
        {
            var result = await switcherWindow.ShowDialog<DialogResult?>(WindowHelper.Instance.MainWindow);
            _logger.LogInformation("Component switcher dialog closed with result: {Result}", result ?? DialogResult.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during component branch switch");
            await _notificationService.ShowErrorAsync("Failed to switch component branch.");
        }
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // stray member from foreign code, called nowhere (SelectComponent declared nowhere)
    public void SelectTemplateById(Guid templateId)
    {
        if (ComponentSource == null) return;

        // The Guid is turned into a string and compared ignoring case, because component ids are
        // held as strings.
        var found = ComponentSource.Items.FirstOrDefault(r =>
            string.Equals(r.ProxiedObject?.Id, templateId.ToString(), StringComparison.OrdinalIgnoreCase));

        if (found != null)
            SelectComponent(found);
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // repeats Handle(ComponentDraftChangedEvent) of ComponentViewModel.BranchSwitchAndEvents.cs, the fuller copy
    public void Handle(ComponentDraftChangedEvent message)
    {
        if (ComponentSource == null) return;

        foreach (var item in ComponentSource.Items)
        {
            // This comparison is case-sensitive, unlike SelectTemplateById. The loop stops at the
            // first match, so only one row is refreshed.
            if (item?.ProxiedObject?.Id == message.ComponentId)
            {
                item.Refresh();
                break;
            }
        }
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // stray member from foreign code, called nowhere (_databaseContext, ModelStatus, ScriptType, UpdateBranchStatusAsync declared nowhere)
    public bool DisableComponent(IList? selectedItems)
    {
        // A null list and an empty list both return false, because a null count never compares as
        // >= 1.
        if (selectedItems?.Count >= 1)
        {
            selectedItems.Cast<DynamicProxy<SqlComponent>>().Select(x => x.ProxiedObject).ToList().ForEach(x =>
            {
                // The status update is started and not awaited, so the refresh below may run
                // before the stored status has changed.
                _ = _databaseContext.UpdateComponentStatus(x.ScriptType.Id, x.RelativeFileName, ModelStatus.Disabled);
                _logger.LogInformation("Component  {ComponentName} disabled", x.Name);
            });

            ComponentSource?.Update();

            // Update branch status after changes
            _ = UpdateBranchStatusAsync();

            return true;
        }

        return false;
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // stray member from foreign code, called nowhere (_databaseContext, ModelStatus, ScriptType, UpdateBranchStatusAsync declared nowhere)
    public bool EnableComponent(IList? selectedItems)
    {
        if (selectedItems?.Count >= 1)
        {
            selectedItems.Cast<DynamicProxy<SqlComponent>>().Select(x => x.ProxiedObject).ToList().ForEach(x =>
            {
                // The status update is started and not awaited, so the refresh below may run
                // before the stored status has changed.
                _ = _databaseContext.UpdateComponentStatus(x.ScriptType.Id, x.RelativeFileName, ModelStatus.Enable);
                _logger.LogInformation("Component  {Component} Enabled", x.Name);
            });

            ComponentSource?.Update();

            // Update branch status after changes
            _ = UpdateBranchStatusAsync();

            return true;
        }

        return false;
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // repeats Handle(WorkspaceFileChangedEvent) of ComponentViewModel.DraftsAndFileEvents.cs, the fuller copy
    /// <summary>
    ///     Event signaling that the workspace file watcher has detected a file change.
    ///     Publishing this event will cause all interested objects to update.
    /// </summary>
    /// <param name="message"></param>
    public void Handle(WorkspaceFileChangedEvent message)
    {
        // File changes are ignored while there is no database connection.
        if (_currentDatabaseConnection == null) return;

        // Update version control status directly - it uses its own queries
        UpdateVersionControlStatus();
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // repeats Handle(ComponentsClonedEvent) of ComponentViewModel.DraftsAndFileEvents.cs, the fuller copy
    /// <summary>
    /// Tabs for cloned components are closed because their contents have been replaced. Only SQL
    /// script tabs whose Detail is listed in the event are affected.
    /// </summary>
    public void Handle(ComponentsClonedEvent message)
    {
        // 1. Close any open tabs for cloned components
        var tabsToClose = TabList.OfType<TabItemViewModel>()
            .Where(t => t.IsSqlScriptTab && message.ClonedComponents.Contains(t.Detail))
            .ToList();

        foreach (var tab in tabsToClose)
            tab.ShouldClose = true;

        // 2. Refresh the entire component list to ensure all [Continued] items are properly visible
        UpdateComponentSource(ApplyDefaultFilter());

        // Clear selection to avoid stale references
        ComponentSource?.RowSelection?.Clear();
    }
#endif

#if LEFT_OUT_REPEATED_MEMBER // repeats Handle(ComponentsDiscardedEvent) of ComponentViewModel.DraftsAndFileEvents.cs, the fuller copy
    public void Handle(ComponentsDiscardedEvent message)
    {
        // Close any open tabs for deleted components
        var tabsToClose = TabList.OfType<TabItemViewModel>()
            .Where(t => t.IsSqlScriptTab && message.DeletedComponents.Contains(t.Detail))
            .ToList();

        // Tabs are marked with ShouldClose rather than removed here, and the list was copied with
        // ToList first, so TabList is not changed while it is being enumerated.
        foreach (var tab in tabsToClose)
            tab.ShouldClose = true;

        // Refresh the component list to completely remove the deleted components
        // Using the standard filter that will now also handle showing leftover [Continued] components
        UpdateComponentSource(ApplyDefaultFilter());

        // Clear selection to avoid stale references
        ComponentSource?.RowSelection?.Clear();
    }
#endif
}
