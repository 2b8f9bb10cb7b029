/*
 * Builds the component browser view model: it checks and stores its injected services, hooks
 * basket, version control, template and application events, and wires a reactive pipeline that
 * turns the live component cache into the sorted, filtered collection shown in the grid. Items
 * enter through _sourceCache, are sorted by name and filtered on the task pool, then bound on the
 * UI thread into _componentSource, which the grid builder wraps as ComponentSource. The text
 * filter and six column filter services feed one predicate, and every column filter change
 * refreshes the cache so that predicate runs again. Commands and the row selection handler are set
 * up after the grid exists, because SelectAll and the selection handler read
 * ComponentSource.RowSelection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using EldeTia.Client.Events;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Models;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates.Services;
using EldeTia.VersionControl;
using EldeTia.VersionControl.Interfaces;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Avalonia.Controls.Selection;

namespace EldeTia.Client.ViewModels;

/// <summary>
///     ViewModel for the component browser that displays components in a data grid with database status tracking.
/// </summary>
public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<EldeTia.VersionControl.VersionControl.VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    private string _basketSearchText = string.Empty;

    // Basket search fields
    private string _basketSearchSelectedCategory = "All Categories";
    private string _basketSearchResultsSummary = string.Empty;

    /// <summary>
    /// Get-only and created when the instance is built, so the collection instance never changes;
    /// anything bound to it sees later changes only through the collection's change notifications.
    /// </summary>
    public ObservableCollection<BasketSearchResultItem> BasketSearchResults { get; } = new();

    public ObservableCollection<string> BasketSearchCategories { get; } = new();

    private string _basketTaskId = string.Empty;
    private string _basketTaskDescription = string.Empty;
    private string _activityLabel = string.Empty;

    /// <summary>
    /// Holds the six column filter services registered in the constructor; its CombinedPredicate is
    /// the first check made by the grid's filter predicate, so a row must pass every column filter
    /// before the text filter is considered.
    /// </summary>
    private readonly MultiColumnFilterManager<DynamicProxy<SqlComponent>> _filterManager = new();
    /// <summary>
    /// _cloneLogger, _databaseLogger and _lookupsLogger are obtained by the same
    /// GetCurrentClassLogger call as this field.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    // Dedicated logger for clone operations
    private readonly ILogger _cloneLogger = LogManager.GetCurrentClassLogger();

    private readonly ILogger _databaseLogger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Keeps the constructor's subscriptions, including the one that binds the sorted, filtered
    /// rows; that binding stays live only while its subscription in this list is not disposed.
    /// </summary>
    private readonly List<IDisposable> _disposables = [];

    // Live SourceCache<DynamicProxy<T>, string> sitting above all filtering.
    private readonly SourceCache<DynamicProxy<SqlComponent>, string> _sourceCache =
        new(x => x.ProxiedObject.Id);

    // Serialises concurrent loads.
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    private readonly object _vcsStatusLock = new();
    private readonly object _vcsDebounceLock = new();
    /// <summary>
    /// Uses ordinal case-insensitive comparison, so two ids that differ only in letter case count
    /// as the same id.
    /// </summary>
    private readonly HashSet<string> _duplicateComponentIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts as an already completed task, so awaiting it before any background database work has
    /// been assigned returns at once.
    /// </summary>
    private Task _backgroundDatabaseTask = Task.CompletedTask;
    private string _workingDirectory = string.Empty;

    // Delete confirmation & error state
    private string _deleteConfirmationMessage = string.Empty;
    private string _deleteConfirmationWarning = string.Empty;
    private string _deleteErrorMessage = string.Empty;
    private string _warningMessage = string.Empty;

    private readonly ILogger _lookupsLogger = LogManager.GetCurrentClassLogger();

    /// <summary>
    ///     Initializes a new instance of the ViewModel class.
    /// </summary>
    /// <param name="category">Component category name.</param>
    /// <param name="title">Component browser title.</param>
    /// <param name="workspaceService">Workspace service for component file operations.</param>
    /// <param name="scriptService">Service for executing SQL scripts on databases.</param>
    /// <param name="visualizerService">Service for displaying text Visualizer windows.</param>
    /// <param name="basketService">Service for managing selected component baskets.</param>
    /// <param name="databaseService">Service for managing database connections.</param>
    /// <param name="databaseModelService">Database model service for schema validation.</param>
    /// <param name="templateService">Service for managing code generation templates.</param>
    /// <param name="selectionStateService">Service for tracking current selection state.</param>
    /// <param name="repositoryService">Data service for persistent data storage.</param>
    /// <param name="eventAggregatorService">Event aggregator for subscribing to application events.</param>
    /// <param name="configuration">Platform configuration provider.</param>
    /// <param name="versionControlSessionService">Version control repository access service.</param>
    /// <param name="viewModelFactory">Factory for creating newly cloned component preview view models.</param>
    public ComponentViewModel(
        string category,
        string title,
        IWorkspaceService workspaceService,
        IScriptService scriptService,
        IVisualizerService visualizerService,
        IBasketService basketService,
        IDatabaseService databaseService,
        IDatabaseModelService databaseModelService,
        ITemplateService templateService,
        ISelectionStateService selectionStateService,
        ILiteDbService repositoryService,
        IEventAggregatorService eventAggregatorService,
        IConfiguration configuration,
        IVersionControlSessionService versionControlSessionService,
        IViewModelFactory viewModelFactory,
        IComponentProxyCache proxyCache,
        IActiveTaskService activeTaskService,
        IActivityService activityService,
        IRecentlyUsedTasksService recentlyUsedTasksService,
        IComponentDraftService draftService,
        IComponentExtractionService extractionService,
        IComponentQueryService componentQueryService)
    {
        // Every service argument is checked, but category and title are not; a missing service
        // fails here, before any event subscription below is attached to this instance.
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(scriptService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        ArgumentNullException.ThrowIfNull(basketService);
        ArgumentNullException.ThrowIfNull(databaseService);
        ArgumentNullException.ThrowIfNull(databaseModelService);
        ArgumentNullException.ThrowIfNull(templateService);
        ArgumentNullException.ThrowIfNull(selectionStateService);
        ArgumentNullException.ThrowIfNull(repositoryService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(viewModelFactory);
        ArgumentNullException.ThrowIfNull(proxyCache);
        ArgumentNullException.ThrowIfNull(activeTaskService);
        ArgumentNullException.ThrowIfNull(activityService);
        ArgumentNullException.ThrowIfNull(recentlyUsedTasksService);
        ArgumentNullException.ThrowIfNull(draftService);
        ArgumentNullException.ThrowIfNull(extractionService);
        ArgumentNullException.ThrowIfNull(componentQueryService);

        _workspaceService             = workspaceService;
        _scriptService                = scriptService;
        _visualizerService            = visualizerService;
        _basketService                = basketService;
        _databaseService              = databaseService;
        _databaseModelService         = databaseModelService;
        _templateService              = templateService;
        _selectionStateService        = selectionStateService;
        _repositoryService            = repositoryService;
        _eventAggregatorService       = eventAggregatorService;
        _configuration                = configuration;
        _versionControlSessionService = versionControlSessionService;
        _viewModelFactory             = viewModelFactory;
        _activityService              = activityService;
        _recentlyUsedTasksService     = recentlyUsedTasksService;
        _draftService                 = draftService;
        _extractionService            = extractionService;
        _componentQueryService        = componentQueryService;
        _proxyCache                   = proxyCache;
        _activeTaskService            = activeTaskService;

        // Subscribe to basket collection changes
        _basketService.BasketModel.BasketCollection.CollectionChanged += BasketCollectionOnCollectionChanged;

        // Subscribe to database lookup results
        _basketService.DatabaseStatusUpdated += OnBasketDatabaseStatusUpdated;

        // Subscribe to component metadata updates (task ID, description)
        _basketService.ComponentMetadataUpdated += OnComponentMetadataUpdated;

        // Subscribe to version control session updates to sync VCS indicators
        versionControlSessionService.VersionControlSessionModel.PropertyChanged += OnVcsSessionModelPropertyChanged;

        // Subscribe to application events
        _eventAggregatorService.Subscribe(this);

        // Subscribe to template reloads from the file system to update the Templates menu.
        _templateService.TemplateReloaded += OnTemplateReloadedFromFileSystem;

        _category  = category;
        // Needs _templateService to be assigned above; the icon configuration is looked up once,
        // from the category passed in.
        CategoryIconConfig = _templateService.GetCategoryIconConfig(category);

        Title = title;

        // Setup reactive search filtering with throttle
        _searchText = ReactiveUI.WhenAnyMixin.WhenAnyValue(this, vm => vm.Filter)
            .Throttle(TimeSpan.FromMilliseconds(300), RxApp.MainThreadScheduler)
            .Select(t => t?.Trim().ToLowerInvariant())
            .DistinctUntilChanged();

        // This second subscription to Filter produces a new predicate function after 300 ms
        // without typing; DynamicData's Filter overload that takes an observable of predicates
        // re-applies the newest predicate to every cached item each time one arrives.
        var filterPredicateChanged = ReactiveUI.WhenAnyMixin.WhenAnyValue(this, vm => vm.Filter)
            .Throttle(TimeSpan.FromMilliseconds(300), RxApp.MainThreadScheduler)
            .Select(filterText =>
            {
                // A null separator splits on any whitespace and RemoveEmptyEntries drops runs of
                // spaces; for example "  order  insert " gives the tokens order and insert, while
                // null or blank text gives no tokens.
                var tokens = (filterText ?? string.Empty)
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.ToLowerInvariant())
                    .ToArray();

                // The tokens array is captured by this closure, so each filter text gets its own
                // predicate and nothing mutable is shared between successive predicates.
                return new Func<DynamicProxy<SqlComponent>, bool>(proxy =>
                {
                    // The filter manager is read on every call rather than when the predicate is
                    // built, so column filters registered later in the constructor, and any later
                    // change to them, still apply.
                    if (!_filterManager.CombinedPredicate(proxy))
                    {
                        return false;
                    }

                    // With no tokens there is no text filter, so every row that passes the column
                    // filters is shown.
                    if (tokens.Length == 0)
                    {
                        return true;
                    }

                    var component = proxy.ProxiedObject;
                    // A null FileName or Name becomes an empty string, which contains no non-empty
                    // token, so such a field never produces a match.
                    var fileName  = component.FileName?.ToLowerInvariant() ?? string.Empty;
                    var name      = component.Name?.ToLowerInvariant() ?? string.Empty;
                    // Every token must match, but each may match either field: tokens order and
                    // insert match a FileName of order_insert.sql, while order and xyz pass only
                    // if xyz appears in FileName or Name.
                    return tokens.All(t => fileName.Contains(t) || name.Contains(t));
                });
            });

        // Sorting and filtering run on the task pool, off the UI thread; SortResetThreshold is the
        // change count above which DynamicData resets the sorted list instead of applying each
        // move.
        var filteredPageAndSortChanged = _sourceCache.Connect()
            .ObserveOn(RxApp.TaskpoolScheduler)
            .SortBy(x => x.ProxiedObject.Name, SortDirection.Ascending, SortOptimisations.None, SortResetThreshold)
            .Filter(filterPredicateChanged);

        // The ObserveOn before Bind makes every change to _componentSource happen on the UI
        // thread. DisposeMany disposes items that implement IDisposable once a change set removes
        // them, which includes rows hidden by the filter, and when this subscription is disposed.
        _disposables.Add(filteredPageAndSortChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out _componentSource)
            .DisposeMany()
            .Subscribe());

        // This subscription follows the bound collection, so the counts are read on the UI thread
        // after each change is bound. Its handlers only publish the selected and visible counts.
        _disposables.Add(_componentSource
            .ToObservableChangeSet()
            .OnItemAdded(_ =>     _selectionStateService.UpdateSelection(ComponentSource?.RowSelection?.SelectedItems.Count ?? 0, _componentSource.Count))
            .OnItemRemoved(_ =>   _selectionStateService.UpdateSelection(ComponentSource?.RowSelection?.SelectedItems.Count ?? 0, _componentSource.Count))
            .Subscribe());

        // A new predicate need not add or remove any row, so the counts are also published on each
        // filter text change; this runs on its own throttle, while the item added and removed
        // handlers above publish counts once refiltered rows are bound.
        _disposables.Add(filterPredicateChanged
            .Subscribe(_ => _selectionStateService.UpdateSelection(ComponentSource?.RowSelection?.SelectedItems.Count ?? 0, _componentSource.Count)));

        // Initialize column filter services using generic service
        _databaseStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            valueSelector: proxy => proxy?.GetProperty<string>("DatabaseStatus") ?? "",
            onFilterChanged: () => _sourceCache.Refresh(),
            displayTextMapper: MapDatabaseStatusToDisplayText);

        // The workspace value adds a Draft marker to the file status, so rows with drafts get
        // their own filter value: a FileStatus of S with HasDraft true yields "S|Draft", and
        // without a draft just "S". Like every filter here, its change refreshes the cache so the
        // predicate runs again for all items.
        _workspaceStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            valueSelector: proxy =>
            {
                var stateText = proxy?.GetProperty<string>("FileStatus") ?? "";
                var hasDraft  = proxy?.GetProperty<bool>("HasDraft") ?? false;
                return hasDraft ? $"{stateText}|Draft" : stateText;
            },
            onFilterChanged: () => _sourceCache.Refresh(),
            displayTextMapper: MapWorkspaceStatusToDisplayText);

        _versionStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            valueSelector: proxy => proxy?.GetProperty<string>("VersionStatus") ?? "",
            onFilterChanged: () => _sourceCache.Refresh(),
            displayTextMapper: MapVersionStatusToDisplayText);

        // Every row maps to InBasket or NotInBasket; a null proxy gives a null comparison result,
        // which is not true, so it counts as not in the basket.
        _basketFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            valueSelector: proxy => proxy?.GetProperty<bool>("IsInBasket") == true
                ? "InBasket"
                : "NotInBasket",
            onFilterChanged: () => _sourceCache.Refresh(),
            displayTextMapper: status => status == "InBasket"
                ? "In Basket"
                : "Not in Basket");

        // Error takes precedence over Warning, so a row with both HasError and HasWarning set maps
        // to Error; a null proxy maps to None.
        _statusIndicatorFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            valueSelector: proxy => proxy == null
                ? "None"
                : proxy.GetProperty<bool>("HasError")
                    ? "Error"
                    : proxy.GetProperty<bool>("HasWarning")
                        ? "Warning"
                        : "None",
            onFilterChanged: () => _sourceCache.Refresh(),
            displayTextMapper: MapStatusIndicatorToDisplayText);

        _categoryFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
            _sourceCache,
            valueSelector: proxy => proxy?.ProxiedObject.Category ?? "",
            onFilterChanged: () => _sourceCache.Refresh());

        // Build the DataGrid using the builder pattern
        ComponentSource = new ComponentGridBuilder(_componentSource, _basketService)
            .WithBasketFilter(_basketFilter)
            .WithStatusIndicatorFilter(_statusIndicatorFilter)
            .WithDatabaseStatusFilter(_databaseStatusFilter)
            .WithWorkspaceStatusFilter(_workspaceStatusFilter)
            .WithVersionStatusFilter(_versionStatusFilter)
            .WithCategoryFilter(_categoryFilter)
            .WithCategoryColumn(_showCategoryColumn)
            .Build();

        // Add all filter services to the filter manager
        _filterManager.AddColumnFilter(_basketFilter);
        // These are the same six services passed to the grid builder above, so the filters shown
        // on the columns are the ones the predicate enforces.
        _filterManager.AddColumnFilter(_statusIndicatorFilter);
        _filterManager.AddColumnFilter(_databaseStatusFilter);
        _filterManager.AddColumnFilter(_workspaceStatusFilter);
        _filterManager.AddColumnFilter(_versionStatusFilter);
        _filterManager.AddColumnFilter(_categoryFilter);

        // Initialize commands
        CreateScriptCommand             = ReactiveCommand.CreateFromTask(CreateScriptAsync, CanCreateScript());
        // Script, delete script, draft extraction and extraction to a location each get their own
        // CanCreateScript observable, built from the same condition, so they are enabled and
        // disabled together.
        CreateDeleteScriptCommand       = ReactiveCommand.CreateFromTask(CreateDeleteScriptAsync, CanCreateScript());
        CreateDraftCommand              = ReactiveCommand.CreateFromTask(ExtractDraftAsync, CanCreateScript());
        SaveDraftsCommand               = ReactiveCommand.CreateFromTask(ApplyDraftChangesAsync, CanSaveDrafts());
        DeleteDraftCommand              = ReactiveCommand.CreateFromTask(DiscardDraftChanges, CanDeleteDraft());
        OpenDraftCommand                = ReactiveCommand.Create(OpenDraft, CanOpenDraft());
        ExtractToLocationCommand        = ReactiveCommand.CreateFromTask(ExtractComponentsToLocationAsync, CanCreateScript());
        CompareWithDraftCommand         = ReactiveCommand.CreateFromTask(() => CompareWithDraftAsync(null), CanCompareWithDraft());
        ClearWarningCommand             = ReactiveCommand.Create(ClearWarning);
        ClearRowStatusCommand           = ReactiveCommand.Create(ClearSelectedRowStatus, CanClearRowStatus());
        OpenTemplateCommand             = ReactiveCommand.Create(OpenSelectedTemplate, CanOpenTemplate());
        OpenWarningTemplateCommand      = ReactiveCommand.Create(OpenWarningTemplate);
        // Has no can-execute observable, so it is always enabled; it does nothing while the grid
        // has no row selection model or no rows.
        SelectAllCommand                = ReactiveCommand.Create(() =>
        {
            if (ComponentSource?.RowSelection != null && _componentSource.Count > 0)
            {
                // The batch update defers selection change notifications until EndBatchUpdate, so
                // the SelectionChanged handler below recounts once instead of once per row.
                ComponentSource.RowSelection.BeginBatchUpdate();
                // The loop is bounded by the bound collection's count, which holds only the rows
                // left after filtering, so hidden rows are never selected.
                for (int i = 0; i < _componentSource.Count; i++)
                {
                    ComponentSource.RowSelection.Select(i);
                }
                ComponentSource.RowSelection.EndBatchUpdate();
            }
        });
        OpenCommand                     = ReactiveCommand.Create(OpenSelectedComponent, CanOpenComponent());
        DeleteSelectedRowsCommand       = ReactiveCommand.CreateFromTask(DeleteComponentAsync, CanDeleteSelectedRows());
        RefreshCommand                  = ReactiveCommand.CreateFromTask(RefreshAsync);
        LoadFromFileSystemCommand       = ReactiveCommand.CreateFromTask(LoadFromFileSystemAsync);
        AddToBasketCommand              = ReactiveCommand.Create(AddSelectedToBasket, CanAddOrRemoveFromBasket());
        RemoveFromBasketCommand         = ReactiveCommand.Create(RemoveSelectedFromBasket, CanAddOrRemoveFromBasket());
        ApplySelectedChangesCommand     = ReactiveCommand.CreateFromTask(ApplyChanged, CanApplyOrDiscardSelected());
        DiscardSelectedChangesCommand   = ReactiveCommand.CreateFromTask(DiscardSelectedChangesAsync, CanApplyOrDiscardSelected());
        CopySelectedRowsCommand         = ReactiveCommand.CreateFromTask(CopySelectedRowsAsync, CanDeleteSelectedRows()); // Reuse same condition
        ConfirmDeleteCommand            = ReactiveCommand.Create(() =>
        {
            IsDeleteConfirmationVisible = false;
            // Completes whatever task is waiting for the confirmation with true, and the cancel
            // command below completes it with false; the null-conditional call skips the step when
            // no confirmation was ever started, and TrySetResult leaves an already completed task
            // unchanged.
            _deleteConfirmationTcs?.TrySetResult(true);
        });
        CancelDeleteCommand             = ReactiveCommand.Create(() =>
        {
            IsDeleteConfirmationVisible = false;
            _deleteConfirmationTcs?.TrySetResult(false);
        });
        DismissDeleteErrorCommand       = ReactiveCommand.Create(() =>
        {
            IsDeleteErrorVisible = false;
            DeleteErrorMessage   = string.Empty;
        });

        // Subscribe to selection changes from the TreeDataGrid if available
        if (ComponentSource.RowSelection != null)
        {
            // The selected count comes from this handler, while the collection and filter
            // subscriptions above publish counts when rows change; together they keep the
            // selection state service in step with both the selection and the visible rows.
            ComponentSource.RowSelection.SelectionChanged += (_, _) =>
            {
                SelectedItemsCount = ComponentSource.RowSelection.SelectedItems.Count;
                UpdateSelectedDraftCount();
                _selectionStateService.UpdateSelection(SelectedItemsCount, _componentSource.Count);
            };
        }

        // These three initializers run after the grid, the filters and the other commands have
        // been created.
        InitializeGitCommands();
        InitializeDatabaseCommands();
        InitializeCloneCommand();
    }
}
