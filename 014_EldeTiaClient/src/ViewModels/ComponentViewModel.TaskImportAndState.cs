/*
 * Part of the component view model that moves a component basket between a task id and outside
 * systems, and holds the bindable state behind several panels and commands. Importing from commits
 * streams the task's versioned items from the version control session and adds matching .sql
 * components to the basket service. Export writes the basket as a "basket.xml" work item
 * attachment, and import reads that same name back, so the two round-trip through the task
 * tracking session. The busy flag and message are shared with the rest of the view model, and the
 * selected row count drives whether several commands are enabled. The delete dialog, warning
 * panel, row status and template opening members are mostly property-change wrappers over fields.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data.Common;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Dynamic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using EldeTia.Azure;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Repository.Model;
using EldeTia.Templates.Services;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Aggregation;
using FluentResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase,
    ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    /// Adds to the basket each versioned .sql item of the task whose path yields a non-empty
    /// category and file name, where the category is known. Every other item is counted as skipped.
    /// Components already in the basket are counted as neither added nor skipped.
    /// </summary>
    private async Task ImportFromTaskCommitsAsync()
    {
        // A blank or whitespace task id returns silently, with no dialog.
        if (string.IsNullOrWhiteSpace(BasketTaskId))
        {
            return;
        }

        // A missing service and a session that is not valid get the same warning, and no busy
        // state is entered.
        var vcsSession = _versionControlSessionService?.CurrentVersionControlSession;
        if (vcsSession is null || !vcsSession.IsValid)
        {
            var warnBox = MessageBoxHelper.GetWarningMessageBox(
                "Import from Commits",
                "No version control session connected.");
            await warnBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            await FindTaskAsync();
            // The task lookup runs before busy mode starts. The token returned here is passed both
            // to the query and to WithCancellation, so a user cancel surfaces as the
            // OperationCanceledException handled below.
            var cancellationToken = BeginBusyOperation($"Importing components from commits for '{BasketTaskId}'...");

            // Built once per import and then used as a filter, so categories added during the loop
            // do not change the result.
            var knownCategories = BuildKnownCategoriesSet();

            var versionSpec = new VersionSpec
            {
                Option = VersionOption.TASKID,
                TaskId = BasketTaskId,
                Recursive = true
            };

            var added = 0;
            var skipped = 0;

            await foreach (var item in vcsSession.GetVersionedItems(versionSpec, null, new List<LinkItem>(), cancellationToken)
                                                 .WithCancellation(cancellationToken))
            {
                // The extension check ignores case, so "proc/Foo.SQL" is treated as a component
                // while "proc/Foo.txt" is skipped.
                if (!item.Path.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    continue;
                }

                var category = _basketService.GetCategoryFromPath(item.Path);
                var fileName = _basketService.GetFileNameFromPath(item.Path);

                if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(fileName))
                {
                    skipped++;
                    continue;
                }

                // A path that parses but names a category outside the known set is counted as
                // skipped, the same as a non-SQL file.
                if (!knownCategories.Contains(category))
                {
                    skipped++;
                    continue;
                }

                // This check makes a repeat import add nothing for components already present, and
                // they are not counted as skipped.
                if (!_basketService.IsComponentInBasket(category, fileName))
                {
                    _basketService.AddComponent(category, fileName);
                    added++;
                }
            }

            _logger.LogInformation("Imported {Added} components from commits for task '{TaskId}' ({Skipped} non-component files skipped)",
                added, BasketTaskId, skipped);

            // A dialog appears only when nothing was added. For example, 3 non-SQL files with
            // every .sql file already in the basket gives added 0 and skipped 3, so the first
            // message is shown. With added 0 and skipped 0 the second message is shown. When
            // anything was added, only the log entry records it.
            if (added == 0)
            {
                var infoMessage = skipped > 0
                    ? $"No matching components found in commits for '{BasketTaskId}'. {skipped} non-component file(s) were skipped."
                    : $"No new components found in commits for '{BasketTaskId}'.";
                var infoBox = MessageBoxHelper.GetInformationMessageBox("Import from Commits", infoMessage);
                await infoBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Import from task commits cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import from task commits");
            var errorBox = MessageBoxHelper.GetErrorMessageBox("Import Failed", ex.Message);
            await errorBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Snapshots the task id, description and current basket items into a Basket, serializes it to
    /// XML and stores it as the task's "basket.xml" attachment. This path sets IsBusy directly and
    /// has no cancellation token.
    /// </summary>
    private async Task ExportToTaskAttachmentAsync()
    {
        if (string.IsNullOrWhiteSpace(BasketTaskId))
        {
            return;
        }

        var session = _activityService.ActivitySession;
        if (session is null)
        {
            var warnBox = MessageBoxHelper.GetWarningMessageBox(
                "Export to Task",
                "No task tracking session connected. Please connect to Jira or Azure DevOps first.");
            await warnBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            IsBusy = true;
            BusyMessage = $"Exporting basket to {session.TaskTrackingLabel} '{BasketTaskId}'...";

            // ToList copies the collection at this moment, so later basket edits do not change
            // what is serialized.
            var basket = new Basket
            {
                Id = BasketTaskId,
                Title = BasketTaskDescription,
                Items = _basketService.BasketModel.BasketCollection.ToList()
            };

            var basketXml = XmlUtils.SerializeObject(basket);
            // If serialization yields null or empty, nothing is uploaded, and neither a message
            // nor a log entry records it.
            if (!string.IsNullOrEmpty(basketXml))
            {
                await session.SetWorkItemAttachmentContent(BasketTaskId, "basket.xml", basketXml, comment: "EldeTia Basket");
                _logger.LogInformation("Exported basket with {Count} items to {System} '{TaskId}'",
                    basket.Items.Count, session.TaskTrackingLabel, BasketTaskId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export basket to task attachment");
            var box = MessageBoxHelper.GetErrorMessageBox("Export Failed", ex.Message);
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads the "basket.xml" attachment written by the export, deserializes it and hands it to
    /// ApplyBasketToCollection.
    /// </summary>
    private async Task ImportFromTaskAttachmentAsync()
    {
        if (string.IsNullOrWhiteSpace(BasketTaskId))
        {
            return;
        }

        var session = _activityService.ActivitySession;
        if (session is null)
        {
            var warnBox = MessageBoxHelper.GetWarningMessageBox(
                "Import from Task",
                "No task tracking session connected. Please connect to Jira or Azure DevOps first.");
            await warnBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return;
        }

        try
        {
            // The task lookup runs before the busy flag is set, so an exception here reaches the
            // catch without busy mode having been shown.
            await FindTaskAsync();

            IsBusy = true;
            BusyMessage = $"Importing basket from {session.TaskTrackingLabel} '{BasketTaskId}'...";

            var basketXml = await session.GetWorkItemAttachmentContent(BasketTaskId, "basket.xml");
            // When the attachment is missing or blank, a warning is shown and the method returns.
            // The finally block still clears IsBusy.
            if (string.IsNullOrWhiteSpace(basketXml))
            {
                var noAttachmentBox = MessageBoxHelper.GetWarningMessageBox(
                    "Import from Task",
                    $"No basket attachment found on {session.TaskTrackingLabel} '{BasketTaskId}'.");
                await noAttachmentBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            var basket = XmlUtils.DeserializeFromString<Basket>(basketXml);
            // If deserialization returns null, nothing is applied and no message is shown.
            if (basket is not null)
            {
                ApplyBasketToCollection(basket);
                _logger.LogInformation("Imported basket with {Count} items from {System} '{TaskId}'",
                    basket.Items.Count, session.TaskTrackingLabel, BasketTaskId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import basket from task attachment");
            var box = MessageBoxHelper.GetErrorMessageBox("Import Failed", ex.Message);
            await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    #region Clone Methods
    public ReactiveCommand<Unit, Unit> CloneComponentCommand { get; private set; }

    /// <summary>
    /// The command is enabled only with exactly one selected row and a database connection. It is
    /// re-evaluated whenever either value changes.
    /// </summary>
    private IObservable<bool> CanCloneSelectedComponent()
    {
        return this.WhenAnyValue(
            x => x.SelectedItemsCount,
            x => x.HasDatabaseConnection,
            (count, hasDb) => count == 1 && hasDb);
    }
    #endregion Clone Methods

    #region Cancellation Token Management

    /// <summary>
    /// Cancels any in-flight VCS status refresh and returns a new cancellation token.
    /// Thread-safe for concurrent calls.
    /// </summary>
    private CancellationToken ResetVcsStatusToken()
    {
        // The lock makes cancel, dispose and replace one step, so two concurrent callers cannot
        // both dispose the same source. Cancel runs before Dispose so that operations still
        // holding the old token see the cancellation.
        lock (_vcsStatusLock)
        {
            _vcsStatusCts?.Cancel();
            _vcsStatusCts?.Dispose();
            _vcsStatusCts = new CancellationTokenSource();
            return _vcsStatusCts.Token;
        }
    }

    #endregion Cancellation Token Management

    public event Action<int>? ScrollToRowRequested;

    #region Properties

    public string? WorkingDirectory
    {
        get => _workingDirectory;
        set => this.RaiseAndSetIfChanged(ref _workingDirectory, value);
    }

    public bool AsDelete
    {
        get => _asDelete;
        set => this.RaiseAndSetIfChanged(ref _asDelete, value);
    }

    public string? Filter
    {
        get => _filter;
        set => this.RaiseAndSetIfChanged(ref _filter, value);
    }

    public FlatTreeDataGridSource<DynamicProxy<SqlComponent>> ComponentSource { get; private set; }

    public int SelectedItemsCount
    {
        get => _selectedItemsCount;
        set => this.RaiseAndSetIfChanged(ref _selectedItemsCount, value);
    }

    /// <summary>
    /// Reads the grid's live row selection instead of the SelectedItemsCount property, and falls
    /// back to 0 when the source or selection is null.
    /// </summary>
    int ISelectionProvider.SelectedRows => ComponentSource?.RowSelection?.SelectedItems.Count ?? 0;

    /// <summary>
    /// Counts the backing collection instead of the grid rows, and gives 0 when it is null.
    /// </summary>
    int ISelectionProvider.TotalRows => _componentSource?.Count ?? 0;

    #endregion

    #region Delete Confirmation Dialog

    public bool IsDeleteConfirmationVisible
    {
        get => _isDeleteConfirmationVisible;
        set => this.RaiseAndSetIfChanged(ref _isDeleteConfirmationVisible, value);
    }

    public string? DeleteConfirmationMessage
    {
        get => _deleteConfirmationMessage;
        set => this.RaiseAndSetIfChanged(ref _deleteConfirmationMessage, value);
    }

    public string? DeleteConfirmationWarning
    {
        get => _deleteConfirmationWarning;
        set => this.RaiseAndSetIfChanged(ref _deleteConfirmationWarning, value);
    }

    public List<string>? DeleteConfirmationFileList
    {
        get => _deleteConfirmationFileList;
        set => this.RaiseAndSetIfChanged(ref _deleteConfirmationFileList, value);
    }

    public bool DeleteConfirmationShowFileList
    {
        get => _deleteConfirmationShowFileList;
        set => this.RaiseAndSetIfChanged(ref _deleteConfirmationShowFileList, value);
    }

    public ReactiveCommand<Unit, Unit> ConfirmDeleteCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> CancelDeleteCommand { get; private set; }

    #endregion

    #region Delete Error Dialog

    public string? DeleteErrorMessage
    {
        get => _deleteErrorMessage;
        set => this.RaiseAndSetIfChanged(ref _deleteErrorMessage, value);
    }

    public bool IsDeleteErrorVisible
    {
        get => _isDeleteErrorVisible;
        set => this.RaiseAndSetIfChanged(ref _isDeleteErrorVisible, value);
    }

    public ReactiveCommand<Unit, Unit> DismissDeleteErrorCommand { get; private set; }

    #endregion

    #region Warning Panel

    public bool HasWarning
    {
        get => _hasWarning;
        set => this.RaiseAndSetIfChanged(ref _hasWarning, value);
    }

    public string? WarningMessage
    {
        get => _warningMessage;
        set => this.RaiseAndSetIfChanged(ref _warningMessage, value);
    }

    public string? WarningTemplatePath
    {
        get => _warningTemplatePath;
        set => this.RaiseAndSetIfChanged(ref _warningTemplatePath, value);
    }

    public ReactiveCommand<Unit, Unit> OpenWarningTemplateCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> ClearWarningCommand { get; private set; }

    /// <summary>
    /// Shows the warning panel. The template path is optional, and when it is set it also enables
    /// the open-template command with no row selected.
    /// </summary>
    private void SetWarning(string message, string? templatePath = null)
    {
        HasWarning = true;
        WarningMessage = message;
        WarningTemplatePath = templatePath;
    }

    /// <summary>
    /// The message is reset to an empty string rather than null. Clearing the template path can
    /// disable the open-template command when no rows are selected.
    /// </summary>
    private void ClearWarning()
    {
        HasWarning = false;
        WarningMessage = string.Empty;
        WarningTemplatePath = null;
    }

    #endregion

    #region Clear Row Status

    public ReactiveCommand<Unit, Unit> ClearRowStatusCommand { get; set; }

    /// <summary>
    /// Resets the error and warning state of every selected row. The selection is copied to a list
    /// first, so the loop does not depend on a selection that changes while it runs. An empty
    /// selection returns without logging.
    /// </summary>
    private void ClearSelectedRowStatus()
    {
        var selectedItems = ComponentSource?.RowSelection?.SelectedItems?
            .OfType<DynamicProxy<SqlComponent>>()
            .ToList() ?? new List<DynamicProxy<SqlComponent>>();

        if (selectedItems.Count == 0)
            return;

        foreach (var item in selectedItems)
        {
            // Batches the four property sets and the error clear into one update per item. The
            // finally block pairs EndUpdate with BeginUpdate even when a setter throws.
            item.BeginUpdate();
            try
            {
                item.SetProperty("HasError", false);
                item.SetProperty("ErrorMessage", null);
                item.SetProperty("HasWarning", false);
                item.SetProperty("WarningMessage", null);
                item.ClearErrors();
            }
            finally
            {
                item.EndUpdate();
            }
        }

        _logger.LogDebug("Cleared error/warning status for {Count} components", selectedItems.Count);
    }

    /// <summary>
    /// The command is enabled whenever at least one row is selected.
    /// </summary>
    private IObservable<bool> CanClearRowStatus()
    {
        return this.WhenAnyValue(x => x.SelectedItemsCount,
            (count) => count > 0);
    }

    /// <summary>
    /// Publishes the open request only for a non-empty path. Otherwise nothing happens.
    /// </summary>
    private void OpenWarningTemplate()
    {
        if (!string.IsNullOrEmpty(WarningTemplatePath))
        {
            _eventAggregatorService.PublishOnCurrentThread(new OpenTemplateEvent(WarningTemplatePath));
        }
    }

    /// <summary>
    /// Opens the template for the first selected row. With no selection it falls back to the
    /// warning panel's template path.
    /// </summary>
    private void OpenSelectedTemplate()
    {
        var selectedItem = ComponentSource?.RowSelection?.SelectedItems?.OfType<DynamicProxy<SqlComponent>>().FirstOrDefault();
        if (selectedItem == null)
        {
            // If no selected item, fallback to WarningTemplatePath if set
            if (!string.IsNullOrEmpty(WarningTemplatePath))
            {
                _eventAggregatorService.PublishOnCurrentThread(new OpenTemplateEvent(WarningTemplatePath));
            }
            return;
        }

        // The first template in GetTemplates order wins. A template matches when its ComponentId
        // equals the component's DefinitionId (case-sensitive) or its Category equals the
        // component's Category (case-insensitive). So a category-only match listed earlier beats
        // an exact id match listed later.
        var component = selectedItem.ProxiedObject;

        // Find template by component's DefinitionId or Category
        var matchingTemplate = _templateService.GetTemplates().FirstOrDefault(t =>
            (t.ComponentId != null && t.ComponentId.Equals(component.DefinitionId, StringComparison.Ordinal)) ||
            (t.Category != null && t.Category.Equals(component.Category, StringComparison.OrdinalIgnoreCase)));

        // With a selected row but no matching template, or a match without a file name, nothing is
        // opened. The warning path fallback is not used in that case.
        if (matchingTemplate != null && !string.IsNullOrEmpty(matchingTemplate.FullFileName))
        {
            _eventAggregatorService.PublishOnCurrentThread(new OpenTemplateEvent(matchingTemplate.FullFileName));
        }
    }

    /// <summary>
    /// Also enabled with no selection when a warning template path is set, which mirrors the
    /// fallback in OpenSelectedTemplate.
    /// </summary>
    private IObservable<bool> CanOpenTemplate()
    {
        // can be enabled as soon as there is at least one row selected
        return this.WhenAnyValue(x => x.SelectedItemsCount, x => x.WarningTemplatePath,
            (count, warningPath) => count > 0 || !string.IsNullOrEmpty(warningPath));
    }
    #endregion

    public ReactiveCommand<Unit, Unit> CreateScriptCommand { get; set; }
    public ReactiveCommand<Unit, Unit> CreateDeleteScriptCommand { get; set; }
    public ReactiveCommand<Unit, Unit> CreateDraftCommand { get; set; }
    public ReactiveCommand<Unit, Unit> SaveDraftsCommand { get; set; }
    public ReactiveCommand<Unit, Unit> DeleteDraftCommand { get; set; }
    public ReactiveCommand<Unit, Unit> OpenDraftCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ExtractToLocationCommand { get; set; }
    public ReactiveCommand<Unit, Unit> CompareWithDraftCommand { get; set; }
    public ReactiveCommand<Unit, Unit> SelectAllCommand { get; set; }
    public ReactiveCommand<Unit, Unit> OpenCommand { get; set; }
    public ReactiveCommand<Unit, Unit> DeleteSelectedRowsCommand { get; set; }
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; set; }
    public ReactiveCommand<Unit, Unit> AddToBasketCommand { get; set; }
    public ReactiveCommand<Unit, Unit> RemoveFromBasketCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ApplySelectedChangesCommand { get; set; }
    public ReactiveCommand<Unit, Unit> DiscardSelectedChangesCommand { get; set; }
    public ReactiveCommand<Unit, Unit> OpenTemplateCommand { get; set; }
    public ReactiveCommand<Unit, Unit> LoadFromFileSystemCommand { get; set; }
    public ReactiveCommand<Unit, Unit> CopySelectedRowsCommand { get; set; }

    public bool CanLoadFromFileSystem
    {
        get => _canLoadFromFileSystem;
        set => this.RaiseAndSetIfChanged(ref _canLoadFromFileSystem, value);
    }

    public int SelectedDraftCount
    {
        get => _selectedDraftCount;
        set => this.RaiseAndSetIfChanged(ref _selectedDraftCount, value);
    }
}
