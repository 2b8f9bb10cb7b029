/*
 * Wires up the deployment tab's view model. It stores and null-checks the injected services. It
 * then builds a reactive pipeline: a cache of proxied deployment items keyed by path, filtered off
 * the UI thread by a throttled text filter plus per-column filters, and bound on the UI thread to
 * the collection behind the grid. Commands are created with can-execute observables based on the
 * current selection. The async commands have their exceptions routed to a shared handler. The
 * order of steps matters: the bound collection must exist before the selection counter and the
 * grid builder use it, and the filter lambdas read filter services that are only assigned later in
 * the constructor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using EldeTia.Common;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Templates.Services;
using EldeTia.VersionControl.Interfaces;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Keyed by each item's Path, with a null path mapped to the empty string. Items with equal
    /// paths, or with null paths, therefore share one cache entry, and a later add replaces the
    /// earlier one.
    /// </summary>
    private readonly SourceCache<DynamicProxy<DeploymentItem>, string> _sourceCache;
    private readonly List<IDisposable> _disposables;
    private readonly Stack<List<DynamicProxy<DeploymentItem>>> _undoStack;
    private readonly Stack<List<DynamicProxy<DeploymentItem>>> _redoStack;
    private readonly List<string> _cloakedPaths;
    private readonly Dictionary<string, double> _weightedPaths;
    private readonly List<string> _allowedPaths;
    private string _syncStatus = string.Empty;
    private string _validationBannerMessage = string.Empty;
    /// <summary>
    /// Created at field initialisation, so it already exists when the filter predicate below
    /// captures it. The column filters are registered into it later in the constructor.
    /// </summary>
    private readonly MultiColumnFilterManager<DynamicProxy<DeploymentItem>> _filterManager = new();

    private ObservableCollection<DynamicProxy<DeploymentItem>> _orderedItems = new();

    public DeploymentViewModel(
        IWorkspaceService workspaceService,
        IScriptService scriptService,
        IVisualizerService visualizerService,
        IBasketService basketService,
        IDatabaseService databaseService,
        IVersionControlSessionService versionControlSessionService,
        IEventAggregatorService eventAggregatorService,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ISelectionStateService selectionStateService,
        ITemplateService templateService,
        ITemplateProvider templateProvider,
        IActivityService activityService,
        IActiveTaskService activeTaskService,
        IViewModelFactory viewModelFactory,
        IRecentlyUsedDeployFileService recentlyUsedDeployFileService)
    {
        // All checks run before any field is assigned, so a null service fails construction
        // outright instead of leaving a half-initialised instance.
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(scriptService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        ArgumentNullException.ThrowIfNull(basketService);
        ArgumentNullException.ThrowIfNull(databaseService);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(selectionStateService);
        ArgumentNullException.ThrowIfNull(templateService);
        ArgumentNullException.ThrowIfNull(templateProvider);
        ArgumentNullException.ThrowIfNull(activityService);
        ArgumentNullException.ThrowIfNull(activeTaskService);
        ArgumentNullException.ThrowIfNull(viewModelFactory);
        ArgumentNullException.ThrowIfNull(recentlyUsedDeployFileService);

        _workspaceService = workspaceService;
        _scriptService = scriptService;
        _visualizerService = visualizerService;
        _basketService = basketService;
        _databaseService = databaseService;
        _recentlyUsedDeployFileService = recentlyUsedDeployFileService;
        _versionControlSessionService = versionControlSessionService;
        _eventAggregatorService = eventAggregatorService;
        _configuration = configuration;
        _selectionStateService = selectionStateService;
        _templateService = templateService;
        _templateProvider = templateProvider;
        _activityService = activityService;
        _activeTaskService = activeTaskService;
        _viewModelFactory = viewModelFactory;
        Title = "Deployment";

        // The key selector decides identity inside DynamicData. Changing it changes which rows
        // merge or replace each other on add or update.
        _sourceCache = new SourceCache<DynamicProxy<DeploymentItem>, string>(x => x.ProxiedObject.Path ?? string.Empty);

        _disposables = new List<IDisposable>();

        // Initialize undo/redo stacks
        _undoStack = new Stack<List<DynamicProxy<DeploymentItem>>>();
        _redoStack = new Stack<List<DynamicProxy<DeploymentItem>>>();

        _cloakedPaths = new List<string>();
        _weightedPaths = new Dictionary<string, double>();
        _allowedPaths = new List<string>();

        // Each change of Filter produces a new predicate, but only after 300 ms without further
        // changes. Typing "abc" quickly therefore yields one predicate for "abc", not three. The
        // trimmed, lower-cased text is computed once per filter value, not once per row.
        IObservable<Func<DynamicProxy<DeploymentItem>, bool>> mainFilter =
            this
                .WhenAnyValue(vm => vm.Filter)
                .Throttle(TimeSpan.FromMilliseconds(300), RxApp.MainThreadScheduler)
                .Select<string, Func<DynamicProxy<DeploymentItem>, bool>>(filterText =>
                {
                    // A null Filter gives a null filterLower, which the whitespace check below
                    // treats as "no text filter".
                    var filterLower = filterText?.Trim().ToLowerInvariant();

                    return (DynamicProxy<DeploymentItem> proxy) =>
                    {
                        // Column filters are evaluated first, so rows they reject never reach the
                        // path-text or free-text checks.
                        var passesColumnFilters = _filterManager.CombinedPredicate(proxy);

                        if (!passesColumnFilters)
                            return false;

                        // _pathTextFilter is assigned later in the constructor and is not
                        // registered with _filterManager, so it is applied here on its own. The
                        // null check covers any evaluation before that assignment.
                        if (_pathTextFilter is not null && !_pathTextFilter.Filter(proxy))
                            return false;

                        if (string.IsNullOrWhiteSpace(filterLower))
                            return true;

                        // The match is a case-insensitive substring test on Path. For example, the
                        // filter " Tables/ " becomes "tables/", which matches
                        // "Db/Tables/Users.sql". A row with a null Path fails whenever filter text
                        // is present.
                        var path = proxy.ProxiedObject.Path?.ToLowerInvariant();
                        return path is not null && path.Contains(filterLower);
                    };
                });

        // Filtering runs on the task pool to keep the UI responsive. AutoRefreshOnObservable
        // re-runs the filter for each item whenever Filter changes, alongside the predicate
        // replacement from mainFilter.
        var filteredConnection = _sourceCache
            .Connect()
            .ObserveOn(RxApp.TaskpoolScheduler)
            .AutoRefreshOnObservable(_ => this.WhenAnyValue(x => x.Filter))
            .Filter(mainFilter);

        // Changes are moved back to the main thread before Bind because _deploymentSource feeds
        // the grid. DisposeMany disposes items as they leave the cache. The subscription is kept
        // in _disposables so it can be torn down with the view model.
        _disposables.Add(
            filteredConnection
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out _deploymentSource)
                .DisposeMany()
                .Subscribe());

        // Every add or remove in the bound collection reports the selected count and total row
        // count to the selection state service. DeploymentSource is only assigned further down, so
        // during any earlier change the selected count falls back to 0.
        _disposables.Add(
            _deploymentSource
                .ToObservableChangeSet()
                .OnItemAdded(_ => _selectionStateService.UpdateSelection(
                    DeploymentSource?.RowSelection?.SelectedItems.Count ?? 0, _deploymentSource.Count))
                .OnItemRemoved(_ => _selectionStateService.UpdateSelection(
                    DeploymentSource?.RowSelection?.SelectedItems.Count ?? 0, _deploymentSource.Count))
                .Subscribe());

        // Gives each row a filter key of "InBasket" or "NotInBasket". The refresh callback re-runs
        // the cache filter when the column selection changes, and the last lambda turns the key
        // into header text.
        _basketFilter = new TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>(
            _sourceCache,
            proxy =>
            {
                var category = proxy?.ProxiedObject.Category;

                // When FileName is empty, the file name is derived from Path through the basket
                // service, so rows without a stored file name can still match basket entries.
                var fileName = proxy?.ProxiedObject.FileName;
                if (string.IsNullOrEmpty(fileName))
                    if (!string.IsNullOrEmpty(proxy?.ProxiedObject.Path))
                        fileName = _basketService.GetFileNameFromPath(proxy.ProxiedObject.Path);

                // A row lacking either a category or a resolvable file name is always classed as
                // "NotInBasket".
                if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(fileName))
                    return "NotInBasket";

                // Both category and file name are compared case-insensitively. For example,
                // category "Tables" with file "users.sql" matches a basket entry
                // "TABLES"/"Users.sql". The basket collection is scanned once per row on each
                // evaluation.
                var isInBasket = _basketService.BasketModel.BasketCollection.Any(b =>
                    b.Category.Equals(category, StringComparison.OrdinalIgnoreCase) &&
                    b.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

                return isInBasket ? "InBasket" : "NotInBasket";
            },
            () => _sourceCache.Refresh(),
            status => status == "InBasket" ? "In Basket" : "Not in Basket"
        );

        _categoryFilter = new TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>(
            _sourceCache,
            proxy => proxy?.ProxiedObject.Category ?? "",
            () => _sourceCache.Refresh()
        );

        // The key is ValidStatus's enum name, and MapValidStatusToDisplayText converts that name
        // to the header text shown to the user.
        _validStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>(
            _sourceCache,
            proxy => proxy?.ProxiedObject.ValidStatus.ToString() ?? "",
            () => _sourceCache.Refresh(),
            MapValidStatusToDisplayText
        );

        _versionFilter = new TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>(
            _sourceCache,
            proxy => proxy?.ProxiedObject.ShortVersion ?? "",
            () => _sourceCache.Refresh()
        );

        // Only IsOnHead == true yields "OnBranch". Every other value, including a null proxy,
        // falls into "NotOnBranch".
        _onBranchFilter = new TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>(
            _sourceCache,
            proxy => proxy?.ProxiedObject.IsOnHead == true ? "OnBranch" : "NotOnBranch",
            () => _sourceCache.Refresh(),
            status => status == "OnBranch" ? "On Branch" : "Not On Branch"
        );

        // As with the branch filter, only IsLatestVersion == true gives "IsLatest". Everything
        // else becomes "NotLatest".
        _isLatestFilter = new TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>(
            _sourceCache,
            proxy => proxy?.ProxiedObject.IsLatestVersion == true ? "IsLatest" : "NotLatest",
            () => _sourceCache.Refresh(),
            status => status == "IsLatest" ? "Is Latest" : "Not Latest"
        );

        // A free-text filter on the full path, kept outside _filterManager and checked directly
        // inside mainFilter's predicate.
        _pathTextFilter = new TextColumnFilterService<DynamicProxy<DeploymentItem>>(
            _sourceCache,
            proxy => proxy?.ProxiedObject.Path ?? "",
            () => _sourceCache.Refresh()
        );

        // Reads the snapshot status stored as a dynamic property on the proxy. Rows with no stored
        // status get the empty-string key.
        _dbSnapshotFilter = new TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>>(
            _sourceCache,
            proxy => proxy?.GetProperty<string>(SNAPSHOT_STATUS_PROPERTY) ?? "",
            () => _sourceCache.Refresh()
        );

        // Only these seven filters feed CombinedPredicate. Adding a column filter here without
        // also passing it to the grid builder would filter rows with no visible header control.
        _filterManager.AddColumnFilter(_basketFilter);
        _filterManager.AddColumnFilter(_categoryFilter);
        _filterManager.AddColumnFilter(_validStatusFilter);
        _filterManager.AddColumnFilter(_versionFilter);
        _filterManager.AddColumnFilter(_onBranchFilter);
        _filterManager.AddColumnFilter(_isLatestFilter);
        _filterManager.AddColumnFilter(_dbSnapshotFilter);

        // Built only after _deploymentSource is bound by the pipeline above. GetItemIndex lets the
        // grid ask for a row's position, and all eight filters, including the path text filter,
        // are attached to their columns.
        DeploymentSource = new DeploymentGridBuilder(_deploymentSource, _basketService, GetItemIndex)
            .WithBasketFilter(_basketFilter)
            .WithCategoryFilter(_categoryFilter)
            .WithValidStatusFilter(_validStatusFilter)
            .WithVersionFilter(_versionFilter)
            .WithOnBranchFilter(_onBranchFilter)
            .WithIsLatestFilter(_isLatestFilter)
            .WithDbSnapshotFilter(_dbSnapshotFilter)
            .WithPathTextFilter(_pathTextFilter)
            .Build();

        // Basic commands
        var canExecuteSelection = this.WhenAnyValue(x => x.SelectedItem, x => x.SelectedItemsCount).Select(_ => CanMoveItemsUp());
        // Both move conditions are recomputed whenever the selected item or the selection count
        // changes. They call CanMoveItemsUp/CanMoveItemsDown rather than relying on the count
        // alone.
        var canExecuteSelectionDown =
            this.WhenAnyValue(x => x.SelectedItem, x => x.SelectedItemsCount).Select(_ => CanMoveItemsDown());
        // Commands that act on the selection are enabled as soon as at least one row is selected.
        var canExecuteItem = this.WhenAnyValue(x => x.SelectedItemsCount).Select(count => count > 0);

        MoveUpCommand = ReactiveCommand.Create(MoveSelectedUp, canExecuteSelection);
        MoveDownCommand = ReactiveCommand.Create(MoveSelectedDown, canExecuteSelectionDown);
        MoveToCommand = ReactiveCommand.Create<int>(MoveSelectedTo, canExecuteItem);
        DeleteSelectedRowsCommand = ReactiveCommand.Create(DeleteSelectedRows, canExecuteItem);
        AddToBasketCommand = ReactiveCommand.Create(AddSelectedToBasket, canExecuteItem);
        // Undo and Redo follow the CanUndo/CanRedo properties, so those properties must raise
        // change notifications whenever the stacks change.
        UndoCommand = ReactiveCommand.Create(Undo, this.WhenAnyValue(x => x.CanUndo));
        RedoCommand = ReactiveCommand.Create(Redo, this.WhenAnyValue(x => x.CanRedo));
        SelectAllCommand = ReactiveCommand.Create(SelectAll);

        // Async commands
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        AddFromBasketCommand = ReactiveCommand.CreateFromTask(AddFromBasketAsync);
        GenerateFromBranchCommand = ReactiveCommand.CreateFromTask(() => GenerateFromBranchAsync());
        VerifyCommand = ReactiveCommand.CreateFromTask(VerifyAsync);
        DatabaseSnapshotCommand = ReactiveCommand.CreateFromTask(DatabaseSnapshotAsync);
        WhatIfCommand = ReactiveCommand.CreateFromTask(WhatIfAsync);
        ExportScriptCommand = ReactiveCommand.CreateFromTask(ExportScriptAsync);
        DeployCommand = ReactiveCommand.CreateFromTask(DeployAsync);
        SaveCommand = ReactiveCommand.CreateFromTask(async () => { await SaveAsync(); });
        SaveAsCommand = ReactiveCommand.CreateFromTask(SaveAsAsync);
        var canExecuteAnyItems = this.WhenAnyValue(x => x.SelectedItemsCount).Select(count => count > 0);
        UpdateToLatestCommand = ReactiveCommand.CreateFromTask(UpdateToLatestAsync, canExecuteAnyItems);
        DismissValidationBannerCommand = ReactiveCommand.Create(DismissValidationBanner);
        UpdateAllToLatestCommand = ReactiveCommand.CreateFromTask(UpdateAllToLatestAsync);

        // Compare commands - can execute when a version control session is valid and an item is selected
        var canExecuteWithValidSession = this.WhenAnyValue(x => x.SelectedItem)
            .Select(item =>
                item != null &&
                _versionControlSessionService.CurrentVersionControlSession is { IsValid: true });

        // Compare-with-latest also requires that the item is not already the latest version and
        // that a latest version string is known. Like canExecuteWithValidSession, the session's
        // validity is re-read only when SelectedItem changes.
        var canExecuteCompareWithLatest = this.WhenAnyValue(x => x.SelectedItem)
            .Select(item =>
                item != null &&
                !item.ProxiedObject.IsLatestVersion &&
                !string.IsNullOrEmpty(item.ProxiedObject.LatestVersion) &&
                _versionControlSessionService.CurrentVersionControlSession is { IsValid: true });

        CompareWithLatestCommand = ReactiveCommand.CreateFromTask(CompareWithLatestAsync, canExecuteCompareWithLatest);
        CompareWithWorkspaceCommand = ReactiveCommand.CreateFromTask(CompareWithWorkspaceAsync, canExecuteWithValidSession);
        ViewHistoryCommand = ReactiveCommand.CreateFromTask(ViewHistoryAsync, canExecuteWithValidSession);
        OpenScriptCommand = ReactiveCommand.CreateFromTask(OpenScriptAsync, canExecuteWithValidSession);

        // Snapshot comparison command: enabled when an item has snapshot data and a snapshot status other than N/A.
        var canExecuteCompareWithDbSnapshot = this.WhenAnyValue(x => x.SelectedItem, x => x.HasSnapshotData)
            .Select(t => t.Item1 != null &&
                         t.Item2 &&
                         !string.IsNullOrEmpty(t.Item1.GetProperty<string>(SNAPSHOT_STATUS_PROPERTY)) &&
                         t.Item1.GetProperty<string>(SNAPSHOT_STATUS_PROPERTY) != "N/A");

        // Enabled only when snapshot data exists and the selected row's snapshot status is neither
        // empty nor "N/A".
        CompareWithDbSnapshotCommand =
            ReactiveCommand.CreateFromTask(CompareWithDbSnapshotAsync, canExecuteCompareWithDbSnapshot);

        // The activity session is checked once, here. Observable.Return fixes
        // SaveAsExportCommand's enablement for the lifetime of this instance.
        var canExecuteAddComponents = _activityService.ActivitySession is not null;
        SaveAsExportCommand = ReactiveCommand.CreateFromTask(SaveAsExportAsync, Observable.Return(canExecuteAddComponents));
        // No can-execute observable is given, so this command is always enabled.
        AddComponentsCommand = ReactiveCommand.CreateFromTask(AddComponentsAsync);

        // Subscribe to command exceptions to prevent app crashes
        SubscribeCommandExceptions(RefreshCommand, nameof(RefreshCommand));
        SubscribeCommandExceptions(AddFromBasketCommand, nameof(AddFromBasketCommand));
        SubscribeCommandExceptions(GenerateFromBranchCommand, nameof(GenerateFromBranchCommand));
        SubscribeCommandExceptions(VerifyCommand, nameof(VerifyCommand));
        SubscribeCommandExceptions(DatabaseSnapshotCommand, nameof(DatabaseSnapshotCommand));
        SubscribeCommandExceptions(WhatIfCommand, nameof(WhatIfCommand));
        SubscribeCommandExceptions(ExportScriptCommand, nameof(ExportScriptCommand));
        SubscribeCommandExceptions(DeployCommand, nameof(DeployCommand));
        SubscribeCommandExceptions(SaveCommand, nameof(SaveCommand));
        SubscribeCommandExceptions(SaveAsCommand, nameof(SaveAsCommand));
        SubscribeCommandExceptions(UpdateToLatestCommand, nameof(UpdateToLatestCommand));
        SubscribeCommandExceptions(UpdateAllToLatestCommand, nameof(UpdateAllToLatestCommand));
        SubscribeCommandExceptions(CompareWithLatestCommand, nameof(CompareWithLatestCommand));
        SubscribeCommandExceptions(CompareWithWorkspaceCommand, nameof(CompareWithWorkspaceCommand));
        SubscribeCommandExceptions(ViewHistoryCommand, nameof(ViewHistoryCommand));
        SubscribeCommandExceptions(OpenScriptCommand, nameof(OpenScriptCommand));
        SubscribeCommandExceptions(CompareWithDbSnapshotCommand, nameof(CompareWithDbSnapshotCommand));
        SubscribeCommandExceptions(SaveAsExportCommand, nameof(SaveAsExportCommand));
        SubscribeCommandExceptions(AddComponentsCommand, nameof(AddComponentsCommand));

        // Subscribe to TreeDataGrid selection changes
        if (DeploymentSource?.RowSelection != null)
        {
            // The handler is attached only if the built grid source exposes a row selection;
            // otherwise no selection events reach this view model.
            DeploymentSource.RowSelection.SelectionChanged += OnSelectionChanged;
        }
    }
}
