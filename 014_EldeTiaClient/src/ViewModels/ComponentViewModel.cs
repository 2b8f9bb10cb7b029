/*
 * Implements the basket side of the component grid view model. SetBasketMode switches an instance
 * into basket mode: it swaps out the column filters over the shared source cache, rebuilds the
 * grid with a category column and no basket column, tracks row selection, and creates the basket
 * commands. After that, basket collection changes reach BasketCollectionOnCollectionChanged. In
 * basket mode that method adds, removes or clears source-cache rows; otherwise it only keeps each
 * row's IsInBasket flag in step. The add and remove actions update the basket service, then the
 * row flag, then refresh the affected rows. The search text and category setters start a new
 * basket search on every change.
 */
using Avalonia.Controls.Selection;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates.Services;
using EldeTia.VersionControl;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    private bool _isBasketMode;
    private bool _isBasketSearchVisible;
    private bool _basketSearchIsSearching;
    private int _basketSearchAddedCount;
    /// <summary>
    /// Cancelled by BasketSearchCloseCommand when the search panel is hidden.
    /// </summary>
    private CancellationTokenSource? _basketSearchCts;
    private bool _hasActivitySession;
    private readonly IBasketService _basketService;
    private readonly IDatabaseService _databaseService;
    private readonly IDatabaseModelService _databaseModelService;
    private readonly ITemplateService _templateService;
    private readonly ISelectionStateService _selectionStateService;
    private readonly ILiteDbService _repositoryService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IConfiguration _configuration;
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IActivityService _activityService;
    private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
    private readonly IComponentDraftService _draftService;
    private readonly IComponentExtractionService _extractionService;
    private readonly IComponentQueryService _componentQueryService;
    private readonly IComponentProxyCache _proxyCache;
    private readonly IActiveTaskService _activeTaskService;

    // Version Control Status Checking
    private readonly ReadOnlyObservableCollection<DynamicProxy<SqlComponent>> _componentSource;
    private CancellationTokenSource? _vcsStatusCts;
    private CancellationTokenSource? _vcsDebounceCts;
    private const int VcsDebounceMs = 100;
    private const int SortResetThreshold = 100;
    private const int LargeDeleteRowCount = 100;
    /// <summary>
    /// Volatile, so a write on one thread is seen by reads on other threads without taking a lock.
    /// </summary>
    private volatile bool _isDisposed;
    private volatile bool _branchSwitchInProgress;

    // Branch switch transition state
    private Dictionary<string, string>? _preSwitchTemplateHashes;
    private string? _pendingSelectionFileName;

    private readonly string _category;
    private readonly IWorkspaceService _workspaceService;
    private readonly IScriptService _scriptService;
    private readonly IVisualizerService _visualizerService;
    private string _filter;
    private bool _asDelete;
    private IObservable<string>? _searchText;
    private int _selectedItemsCount;
    private bool _isDeleteConfirmationVisible;
    private List<string>? _deleteConfirmationFileList;
    private bool _deleteConfirmationShowFileList;
    private bool _isDeleteErrorVisible;
    private TaskCompletionSource<bool>? _deleteConfirmationTcs;
    private bool _hasWarning;
    private string? _warningTemplatePath;

    // Column-level filters using services for better separation of concerns
    private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _databaseStatusFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _workspaceStatusFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _versionStatusFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _basketFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _statusIndicatorFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>? _categoryFilter;

    private bool _canLoadFromFileSystem;
    private int _selectedDraftCount;
    private bool _isPreparedForClose;
    private bool _isGitSession;
    private bool _isTfsSession;
    private bool _hasVersionControl;
    private bool _hasDatabaseConnection;

    /// <summary>
    /// Volatile for the same reason as _isDisposed: it can be set and read from different threads
    /// without a lock.
    /// </summary>
    private volatile bool _suppressFileEvents;

    private IList<IVersionControlBranch>? _gitVersionControlBranches;
    private IList<IVersionControlBranch>? _gitVersionControlBranchesLimited;
    private bool _hasMoreBranches;
    private bool _hasSelectedItemsWithChanges;
    private const int MAX_BRANCHES_IN_MENU = 10;
    private const int DeleteConfirmationFileListLimit = 10;
    private const int DefaultMaxDegreeOfParallelism = 10;

    /// <summary>
    /// Stores the current component filter
    /// </summary>
    private List<SqlComponent>? _componentFilter;

    /// <summary>
    /// Set to true by SetBasketMode together with IsBasketMode.
    /// </summary>
    private bool _showCategoryColumn;

    public bool IsBasketMode
    {
        get => _isBasketMode;
        private set => this.RaiseAndSetIfChanged(ref _isBasketMode, value);
    }

    public ReactiveCommand<Unit, Unit> EmptyBasketCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> GoToComponentCommand { get; private set; } = null!;

    public void SetBasketMode()
    {
        // The flags and icon are set before the grid is rebuilt. BasketTaskId changes only when
        // the active task service has a non-blank task ID; otherwise it keeps its previous value.
        IsBasketMode = true;
        _showCategoryColumn = true;
        TabIconKey = "Basket";
        var taskId = _activeTaskService.CurrentTaskId;
        if (!string.IsNullOrWhiteSpace(taskId))
            BasketTaskId = taskId;

        // The old filters are removed from the filter manager while their references still exist.
        // The fields are reassigned below, and after that the previous instances could no longer
        // be unregistered.
        _filterManager.RemoveColumnFilter(_basketFilter);
        _filterManager.RemoveColumnFilter(_statusIndicatorFilter);
        _filterManager.RemoveColumnFilter(_databaseStatusFilter);
        _filterManager.RemoveColumnFilter(_workspaceStatusFilter);
        _filterManager.RemoveColumnFilter(_versionStatusFilter);
        _filterManager.RemoveColumnFilter(_categoryFilter);

        // Each column filter gets the source cache, a function that turns a row into its filter
        // key, a callback that refreshes the whole cache so every row is re-evaluated, and usually
        // a mapping from key to display text.
        _databaseStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            proxy => proxy?.GetProperty<string>("DatabaseStatus") ?? "",
            () => _sourceCache.Refresh(),
            MapDatabaseStatusToDisplayText);

        _workspaceStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            proxy =>
            {
                var fileStatus = proxy?.GetProperty<string>("FileStatus") ?? "";
                var hasDraft = proxy?.GetProperty<bool>("HasDraft") ?? false;
                // A draft is appended to the file status so that drafts form their own filter
                // values. For example, FileStatus "Clean" with HasDraft true gives the key
                // "Clean|Draft", while "Clean" without a draft stays "Clean".
                return hasDraft ? $"{fileStatus}|Draft" : fileStatus;
            },
            () => _sourceCache.Refresh(),
            MapWorkspaceStatusToDisplayText);

        _versionStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            proxy => proxy?.GetProperty<string>("VersionStatus") ?? "",
            () => _sourceCache.Refresh(),
            MapVersionStatusToDisplayText);

        _statusIndicatorFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            proxy => proxy == null ? "None" :
                proxy.GetProperty<bool>("HasError") ? "Error" :
                proxy.GetProperty<bool>("HasWarning") ? "Warning" : "None",
            () => _sourceCache.Refresh(),
            MapStatusIndicatorToDisplayText);


        // No display mapping is passed, so the raw category string is both the key and the shown
        // text.
        _categoryFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            proxy => proxy?.ProxiedObject.Category ?? "",
            () => _sourceCache.Refresh());

        // _basketFilter is removed above but is not recreated or passed to the builder, so in
        // basket mode there is no basket column or basket filter.
        ComponentSource = new ComponentGridBuilder(_componentSource, _basketService)
            .WithBasketColumn(false)
            .WithStatusIndicatorFilter(_statusIndicatorFilter)
            .WithDatabaseStatusFilter(_databaseStatusFilter)
            .WithWorkspaceStatusFilter(_workspaceStatusFilter)
            .WithVersionStatusFilter(_versionStatusFilter)
            .WithCategoryFilter(_categoryFilter)
            .WithCategoryColumn(true)
            .Build();

        _filterManager.AddColumnFilter(_statusIndicatorFilter);
        _filterManager.AddColumnFilter(_databaseStatusFilter);
        _filterManager.AddColumnFilter(_workspaceStatusFilter);
        _filterManager.AddColumnFilter(_versionStatusFilter);
        _filterManager.AddColumnFilter(_categoryFilter);

        // The selection handler below depends on RowSelection, so a grid without one fails right
        // here rather than later.
        var rowSelection = ComponentSource.RowSelection
            ?? throw new InvalidOperationException("RowSelection is not available on ComponentSource.");

        rowSelection.SingleSelect = false;
        // On every selection change the handler recomputes the selected count and the
        // selected-draft count. It then reports the selected count against the total of
        // _componentSource to the selection state service and updates the changes flag.
        // SelectedItemsCount is assigned first because both later calls read it.
        rowSelection.SelectionChanged += (_, _) =>
        {
            SelectedItemsCount = rowSelection.SelectedItems.Count;
            UpdateSelectedDraftCount();
            _selectionStateService.UpdateSelection(SelectedItemsCount, _componentSource.Count);
            UpdateHasSelectedItemsWithChanges();
        };

        // Basket-specific commands
        EmptyBasketCommand = ReactiveCommand.Create(
            EmptyBasket,
            _sourceCache.CountChanged.Select(count => count > 0)
                .StartWith(_sourceCache.Count > 0));

        GoToComponentCommand = ReactiveCommand.Create(
            GoToSelectedComponent,
            this.CanOpenComponent());

        // The same AddSelectedToBasket method serves both modes; in basket mode it opens the
        // search panel instead of adding rows.
        AddToBasketCommand = ReactiveCommand.Create(AddSelectedToBasket);

        BasketSearchCloseCommand = ReactiveCommand.Create(() =>
        {
            // Any running search is cancelled before the panel is hidden.
            _basketSearchCts?.Cancel();
            IsBasketSearchVisible = false;
        });
        BasketSearchAddSelectedCommand = ReactiveCommand.Create(AddSearchResultsToBasket);
        BasketSearchSelectAllCommand = ReactiveCommand.Create(() =>
        {
            // These two commands only toggle IsSelected on the current results; nothing is added
            // to the basket until BasketSearchAddSelectedCommand runs.
            foreach (var item in BasketSearchResults)
                item.IsSelected = true;
        });
        BasketSearchSelectNoneCommand = ReactiveCommand.Create(() =>
        {
            foreach (var item in BasketSearchResults)
                item.IsSelected = false;
        });

        InitializeBasketFileOpsCommands();
    }

    private void GoToSelectedComponent()
    {
        // Only the first selected row is used, so with several rows selected navigation goes to
        // the first one; with none selected nothing is published.
        var proxy = ComponentSource?.RowSelection?.SelectedItems
            ?.OfType<DynamicProxy<SqlComponent>>()
            .FirstOrDefault();

        if (proxy == null)
            return;

        var component = proxy.ProxiedObject;
        _eventAggregatorService.PublishOnCurrentThread(new GoToComponentEvent(component.Category, component.FileName));
    }

    private void EmptyBasket()
    {
        // Only the basket service's collection is cleared here. Grid rows follow through the
        // collection-change handling below, where a Reset clears the source cache in basket mode.
        _basketService.BasketModel.BasketCollection.Clear();
    }

    private void AddSelectedToBasket()
    {
        if (IsBasketMode)
        {
            ShowBasketSearch();
            return;
        }

        // The selection is copied into a list first, so the loop does not enumerate the live
        // selection while rows are changing. With no grid or no selection the list is empty and
        // only the basket filter is refreshed.
        var selectedItems = ComponentSource?.RowSelection?.SelectedItems
            ?.OfType<DynamicProxy<SqlComponent>>()
            .ToList() ?? [];

        foreach (var proxy in selectedItems)
        {
            var component = proxy.ProxiedObject;
            _basketService.AddComponent(component.Category, component.FileName);
            // The basket service is updated before the row flag, and the basket filter is
            // refreshed before the cache refresh. This way the filter sees the new IsInBasket
            // values when the changed rows are re-evaluated.
            proxy.SetProperty("IsInBasket", true);
        }

        _basketFilter?.Refresh();

        if (selectedItems.Count > 0)
        {
            _sourceCache.Refresh(selectedItems);
        }
    }

    private void RemoveSelectedFromBasket()
    {
        // Mirrors AddSelectedToBasket in reverse: it removes each selected row from the basket,
        // clears its flag, then refreshes the filter and only the affected rows.
        var selectedItems = ComponentSource?.RowSelection?.SelectedItems?.OfType<DynamicProxy<SqlComponent>>().ToList() ?? [];
        foreach (var proxy in selectedItems)
        {
            var component = proxy.ProxiedObject;
            _basketService.RemoveComponent(component.Category, component.FileName);
            proxy.SetProperty("IsInBasket", false);
        }

        _basketFilter?.Refresh();

        if (selectedItems.Count > 0)
        {
            _sourceCache.Refresh(selectedItems);
        }
    }


    private void BasketCollectionOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
    {
        if (IsBasketMode)
        {
            HandleBasketModeCollectionChanged(notifyCollectionChangedEventArgs);
            return;
        }

        // Outside basket mode the full set of basket IDs is rebuilt on every change, whatever the
        // action. The set compares case-insensitively, so a row's Id matches regardless of its
        // casing.
        var currentBasketIds = new HashSet<string>(
            _basketService.BasketModel.BasketCollection.Select(BasketItemToId),
            StringComparer.OrdinalIgnoreCase);

        var allItems = _sourceCache.Items;
        foreach (var proxy in allItems)
        {
            var isInBasket = currentBasketIds.Contains(proxy.ProxiedObject.Id);
            var currentValue = proxy.GetProperty<bool>("IsInBasket");

            // The flag is written only when it differs, so rows whose basket membership did not
            // change raise no property change.
            if (currentValue != isInBasket)
                proxy.SetProperty("IsInBasket", isInBasket);
        }
    }

    /// <summary>
    /// Builds the cache key for a basket item by joining category and file name, trimming and
    /// lower-casing. For example, Category "Views" with FileName "Orders.sql" gives
    /// "views_orders.sql".
    /// </summary>
    private static string BasketItemToId(BasketItem item)
        => (item.Category + "_" + item.FileName).Trim().ToLowerInvariant();

    private void HandleBasketModeCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Requires a current workspace; rows resolve their files under its project directory in
        // the "components" folder.
        var componentsDirectory = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");

        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
        {
            // Known database statuses are fetched once per batch of added items, not once per
            // item.
            var basketStatuses = _basketService.GetKnownDatabaseStatuses();

            foreach (BasketItem basketItem in e.NewItems)
            {
                // Items already in the cache under the same key are skipped, so adding the same
                // basket entry twice produces one row.
                var existing = _sourceCache.Lookup(BasketItemToId(basketItem));

                if (!existing.HasValue)
                {
                    try
                    {
                        var repositoryComponent = _repositoryService.GetComponent(
                            basketItem.Category, basketItem.FileName);

                        // If the component is not in the repository, a minimal component is built
                        // from the basket entry, with ".sql" stripped from the name; it keeps the
                        // basket item's own file name, so the row still appears.
                        var component = repositoryComponent != null
                            ? SqlComponentToComponent(repositoryComponent)
                            : new SqlComponent(basketItem.Category, basketItem.FileName.Replace(".sql", "")) { FileName = basketItem.FileName };

                        if (repositoryComponent == null)
                            _logger.LogDebug("Basket item {Category}/{FileName} not in repository, created from basket metadata", basketItem.Category, basketItem.FileName);

                        var dynamicProxy = _proxyCache.GetOrCreate(component);
                        // Property writes are bracketed by BeginUpdate and EndUpdate. The finally
                        // block ensures EndUpdate runs even if a setter or the file check throws.
                        dynamicProxy.BeginUpdate();
                        try
                        {
                            var lookupKey = component.Id.ToLowerInvariant();
                            // Status is chosen in order: the basket service's known status keyed
                            // by the lower-cased component Id, then the repository component's
                            // status if it is non-empty, and otherwise "Unknown".
                            var dbStatus = basketStatuses.TryGetValue(lookupKey, out var basketStatus)
                                ? basketStatus
                                : repositoryComponent is { DatabaseStatus: { Length: > 0 } repositoryStatus }
                                    ? repositoryStatus
                                    : "Unknown";
                            dynamicProxy.SetProperty("DatabaseStatus", dbStatus);
                            dynamicProxy.SetProperty("IsInBasket", true);

                            var componentPath = Path.Combine(componentsDirectory, component.RelativeFileName);
                            // FileStatus depends only on whether the file exists. An existing file
                            // is marked "Clean" with its last write time, without comparing
                            // contents; a missing one is "NotFound" with DateTime.MinValue.
                            if (File.Exists(componentPath))
                            {
                                var fileInfo = new FileInfo(componentPath);
                                dynamicProxy.SetProperty("FileStatus", "Clean");
                                dynamicProxy.SetProperty("LastModified", fileInfo.LastWriteTime);
                            }
                            else
                            {
                                dynamicProxy.SetProperty("FileStatus", "NotFound");
                                dynamicProxy.SetProperty("LastModified", DateTime.MinValue);
                            }
                        }
                        finally
                        {
                            dynamicProxy.EndUpdate();
                        }

                        // The proxy is added only after EndUpdate, so the cache receives it fully
                        // populated.
                        _sourceCache.AddOrUpdate(dynamicProxy);
                    }
                    catch (System.Exception ex)
                    {
                        // A failure is logged and that item is skipped; the remaining new items in
                        // the batch are still processed.
                        _logger.LogWarning(ex, "Failed to load basket component {Category}/{FileName}",
                            basketItem.Category, basketItem.FileName);
                    }
                }
            }
        }

        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems != null)
        {
            foreach (BasketItem basketItem in e.OldItems)
            {
                // Removal goes by the same key used when adding, so each removed basket entry
                // drops its own row.
                _sourceCache.RemoveKey(BasketItemToId(basketItem));
            }
        }

        // A Reset clears every row in the cache. Replace and Move actions match none of the three
        // branches and leave the cache unchanged.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            // Basket was emptied
            _sourceCache.Clear();
        }
    }

    #region Template Search Section

    public bool IsBasketSearchVisible
    {
        get => _isBasketSearchVisible;
        set => this.RaiseAndSetIfChanged(ref _isBasketSearchVisible, value);
    }

    public string? BasketSearchText
    {
        get => _basketSearchText;
        set
        {
            this.RaiseAndSetIfChanged(ref _basketSearchText, value);
            // Each assignment starts a new search with the new text. The task is not awaited, so
            // the setter returns at once.
            _ = ExecuteBasketSearchAsync(value);
        }
    }

    public string? BasketSearchSelectedCategory
    {
        get => _basketSearchSelectedCategory;
        set
        {
            this.RaiseAndSetIfChanged(ref _basketSearchSelectedCategory, value);
            // Changing the category reruns the search with the current text.
            _ = ExecuteBasketSearchAsync(BasketSearchText);
        }
    }

    public bool BasketSearchIsSearching
    {
        get => _basketSearchIsSearching;
        set => this.RaiseAndSetIfChanged(ref _basketSearchIsSearching, value);
    }

    public string? BasketSearchResultsSummary
    {
        get => _basketSearchResultsSummary;
        set => this.RaiseAndSetIfChanged(ref _basketSearchResultsSummary, value);
    }

    public int BasketSearchAddedCount
    {
        get => _basketSearchAddedCount;
        set => this.RaiseAndSetIfChanged(ref _basketSearchAddedCount, value);
    }

    /// <summary>
    /// These search commands are assigned only in SetBasketMode and stay null until that method has
    /// run.
    /// </summary>
    public ReactiveCommand<Unit, Unit> BasketSearchCloseCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> BasketSearchAddSelectedCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> BasketSearchSelectAllCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> BasketSearchSelectNoneCommand { get; private set; } = null!;

    #endregion Template Search Section
}
