/*
 * Runs a package-manager tab: it searches configured package sources, shows the results in a
 * filterable grid, and installs the selected package into the open workspace to deploy, dry-run,
 * snapshot-compare or export its SQL scripts. Search results stream into a keyed cache. A reactive
 * pipeline filters that cache through three column text filters and binds the survivors to the
 * grid on the UI thread. Deploy, What-If, Snapshot and Export each start with
 * InstallSelectedPackageAsync, which either returns the installed file set or tells the user why
 * there is none. IsBusy and StatusMessage are shared by every command and are reset on each exit
 * path.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using Avalonia.Platform.Storage;
using EldeTia.Client.Utils;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Selection;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using PkgDefinition = EldeTia.PackageManager.PackageSourceDefinition;
using ReactiveUI;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Database;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.PackageManager;
using EldeTia.Templates.Services;

namespace EldeTia.Client.ViewModels;

public class PackageManagerViewModel : TabControlViewModelBase
{
    private readonly IPreferencesService _preferencesService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IDatabaseService _databaseService;
    private readonly IVisualizerService _visualizerService;
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IScriptService _scriptService;
    private readonly ITemplateService _templateService;
    private readonly ITemplateProvider _templateProvider;
    private readonly ILogger _logger = EldeTia.Common.Logging.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Keyed by package id, so two results with the same id collapse into one entry and the last
    /// AddOrUpdate wins. An entry without an identity gets a fresh random GUID key, so such entries
    /// never replace each other.
    /// </summary>
    private readonly SourceCache<PackageEntry, string> _sourceCache = new(p => p.Identity?.Id ?? Guid.NewGuid().ToString());
    /// <summary>
    /// Holds the filter-pipeline subscription that the constructor creates.
    /// </summary>
    private readonly List<IDisposable> _disposables = [];
    private readonly MultiColumnFilterManager<PackageEntry> _filterManager = new();
    /// <summary>
    /// Filled only by the Bind in the constructor. The grid reads this collection, not the cache
    /// directly.
    /// </summary>
    private readonly ReadOnlyObservableCollection<PackageEntry> _filteredPackages;
    /// <summary>
    /// Replaced on every search. Cancelling the previous source stops an earlier search that is
    /// still enumerating results.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Always begins with the "All" item added by LoadPackageSources, followed by one item per
    /// configured source.
    /// </summary>
    public ObservableCollection<PackageSourceItem> PackageSources { get; } = [];
    public FlatTreeDataGridSource<PackageEntry> PackageSource { get; }
    /// <summary>
    /// Each column filter reads one text field of an entry, with null mapped to an empty string.
    /// Its callback refreshes the cache, which makes the pipeline re-run the predicate over every
    /// entry.
    /// </summary>
    private TextColumnFilterService<PackageEntry>? _identityTextFilter;
    private TextColumnFilterService<PackageEntry>? _titleTextFilter;
    private TextColumnFilterService<PackageEntry>? _descriptionTextFilter;
    public PackageSourceItem? SelectedPackageSource
    {
        get => _selectedPackageSource;
        set => this.RaiseAndSetIfChanged(ref _selectedPackageSource, value);
    }

    private PackageSourceItem? _selectedPackageSource;
    public PackageEntry? SelectedPackage
    {
        get => _selectedPackage;
        set => this.RaiseAndSetIfChanged(ref _selectedPackage, value);
    }

    private PackageEntry? _selectedPackage;
    /// <summary>
    /// Serves as both the query sent to the package sources and the trigger that rebuilds the grid
    /// predicate. When it is blank, SearchCommand is disabled.
    /// </summary>
    public string SearchFilter
    {
        get => _searchFilter;
        set => this.RaiseAndSetIfChanged(ref _searchFilter, value);
    }

    private string _searchFilter = string.Empty;
    /// <summary>
    /// Read only when a search starts. Changing it does not re-run the current search.
    /// </summary>
    public bool IncludePreRelease
    {
        get => _includePreRelease;
        set => this.RaiseAndSetIfChanged(ref _includePreRelease, value);
    }

    private bool _includePreRelease;
    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    private string _statusMessage = string.Empty;
    public ReactiveCommand<Unit, Unit> SearchCommand { get; }
    public ReactiveCommand<Unit, Unit> DeployCommand { get; }
    public ReactiveCommand<Unit, Unit> WhatIfCommand { get; }
    public ReactiveCommand<Unit, Unit> SnapshotCommand { get; }
    public ReactiveCommand<Unit, Unit> ExportScriptCommand { get; }
    public ReactiveCommand<Unit, Unit> PackageSourceSettingsCommand { get; }

    /// <summary>
    /// Order matters here. The three filters must exist before the predicate, the pipeline and the
    /// grid builder capture them. PackageSource must exist before the selection handler is
    /// attached. LoadPackageSources runs last so the source list and the default selection are
    /// ready once construction ends.
    /// </summary>
    public PackageManagerViewModel(
        IPreferencesService preferencesService,
        IWorkspaceService workspaceService,
        IDatabaseService databaseService,
        IVisualizerService visualizerService,
        IViewModelFactory viewModelFactory,
        IEventAggregatorService eventAggregatorService,
        IScriptService scriptService,
        ITemplateService templateService,
        ITemplateProvider templateProvider
        )
    {
        _preferencesService = preferencesService;
        _workspaceService = workspaceService;
        _databaseService = databaseService;
        _visualizerService = visualizerService;
        _viewModelFactory = viewModelFactory;
        _eventAggregatorService = eventAggregatorService;
        _scriptService = scriptService;
        _templateService = templateService;
        _templateProvider = templateProvider;

        Title = "Package Manager";
        TabIconKey = "PackageVariant";
        // Refresh is needed because the pipeline's Filter re-applies to existing items only when a
        // new predicate arrives or the cache is refreshed. Without it, changing a column filter's
        // text would not update the grid.
        _identityTextFilter = new TextColumnFilterService<PackageEntry>(
            _sourceCache,
            x => x.Identity?.Id ?? "",
            () => _sourceCache.Refresh()
        );

        _titleTextFilter = new TextColumnFilterService<PackageEntry>(
            _sourceCache,
            x => x.Title ?? "",
            () => _sourceCache.Refresh()
        );

        _descriptionTextFilter = new TextColumnFilterService<PackageEntry>(
            _sourceCache,
            x => x.Description ?? "",
            () => _sourceCache.Refresh()
        );

        // Each SearchFilter change is throttled to 100 ms on the main scheduler and then emits a
        // new predicate object, which forces Filter to re-evaluate all entries. The predicate
        // ignores the search text itself and ANDs the three column filters, so an entry shows only
        // if every filter accepts it. For example, typing "abc" quickly yields a single predicate
        // 100 ms after the last keystroke.
        var searchFilter = this.WhenAnyValue(vm => vm.SearchFilter)
            .Throttle(TimeSpan.FromMilliseconds(100), RxApp.MainThreadScheduler)
            .Select(_ => new Func<PackageEntry, bool>(entry =>
            {
                if (_identityTextFilter != null && !_identityTextFilter.Filter(entry)) return false;
                if (_titleTextFilter != null && !_titleTextFilter.Filter(entry)) return false;
                if (_descriptionTextFilter != null && !_descriptionTextFilter.Filter(entry)) return false;
                return true;
            }));

        // Filtering runs on the task pool, and the changes are then marshalled back to the main
        // thread before Bind writes the collection the grid reads. With resetThreshold 25, a
        // change set of more than 25 changes is applied as one reset instead of item-by-item
        // notifications.
        var filteredPackages = _sourceCache
            .Connect()
            .ObserveOn(RxApp.TaskpoolScheduler)
            .Filter(searchFilter)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out _filteredPackages, resetThreshold: 25)
            .DisposeMany()
            .Subscribe();
        _disposables.Add(filteredPackages);

        // The same filter instances are handed to the grid builder, so filter text entered in the
        // grid columns drives the cache refresh wired above.
        PackageSource = new PackageGridBuilder(_filteredPackages)
            .WithIdentityTextFilter(_identityTextFilter)
            .WithTitleTextFilter(_titleTextFilter)
            .WithDescriptionTextFilter(_descriptionTextFilter)
            .Build();

        // Mirrors the grid's row selection into SelectedPackage so that canDeploy follows it. If
        // the grid has no row selection model, SelectedPackage stays null and all package commands
        // stay disabled.
        if (PackageSource.RowSelection != null)
        {
            PackageSource.RowSelection.SelectionChanged += (_, _) =>
                SelectedPackage = PackageSource.RowSelection.SelectedItem;
        }

        // SearchCommand needs non-blank text. Deploy, What-If, Snapshot and Export need a selected
        // package. The settings command is always enabled.
        var canSearch = this.WhenAnyValue(x => x.SearchFilter)
            .Select(x => !string.IsNullOrWhiteSpace(x));
        var canDeploy = this.WhenAnyValue(x => x.SelectedPackage)
            .Select(x => x != null);

        SearchCommand = ReactiveCommand.CreateFromTask(SearchPackagesAsync, canSearch);
        DeployCommand = ReactiveCommand.CreateFromTask(DeployAsync, canDeploy);
        WhatIfCommand = ReactiveCommand.CreateFromTask(WhatIfAsync, canDeploy);
        SnapshotCommand = ReactiveCommand.CreateFromTask(SnapshotAsync, canDeploy);
        ExportScriptCommand = ReactiveCommand.CreateFromTask(ExportScriptAsync, canDeploy);
        PackageSourceSettingsCommand = ReactiveCommand.CreateFromTask(OpenPackageSourceSettingsAsync);

        // Exceptions that escape a ReactiveCommand are routed to ThrownExceptions. Subscribing
        // here keeps them from reaching ReactiveUI's default exception handler, which would
        // rethrow them.
        SearchCommand.ThrownExceptions.Subscribe(ex => OnCommandError(ex, nameof(SearchCommand)));
        DeployCommand.ThrownExceptions.Subscribe(ex => OnCommandError(ex, nameof(DeployCommand)));
        WhatIfCommand.ThrownExceptions.Subscribe(ex => OnCommandError(ex, nameof(WhatIfCommand)));
        SnapshotCommand.ThrownExceptions.Subscribe(ex => OnCommandError(ex, nameof(SnapshotCommand)));
        ExportScriptCommand.ThrownExceptions.Subscribe(ex => OnCommandError(ex, nameof(ExportScriptCommand)));
        PackageSourceSettingsCommand.ThrownExceptions.Subscribe(ex => OnCommandError(ex, nameof(PackageSourceSettingsCommand)));

        LoadPackageSources();
    }

    /// <summary>
    /// Invoked from the Rx subscriptions above, which cannot await it. It clears the busy and
    /// status state before showing the modal error, so the UI is not left in a busy state behind
    /// the dialog.
    /// </summary>
    private async void OnCommandError(Exception ex, string commandName)
    {
        _logger.LogError(ex, "Unhandled exception in {Command}", commandName);
        IsBusy = false;
        StatusMessage = string.Empty;
        await MessageBoxHelper.GetErrorMessageBox("Package Manager", $"An error occurred during {commandName}: {ex.Message}")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
    }

    /// <summary>
    /// Rebuilds the list from preferences, copying each source's name, URL and tag filter. The
    /// selection resets to "All" every time, including after the settings dialog closes.
    /// </summary>
    private void LoadPackageSources()
    {
        PackageSources.Clear();
        PackageSources.Add(new PackageSourceItem { Name = "All", Source = "All" });
        foreach (var source in _preferencesService.Preferences.PackageSources)
        {
            PackageSources.Add(new PackageSourceItem
            {
                Name = source.Name,
                Source = source.Source,
                TagsFilter = source.TagsFilter
            });
        }
        SelectedPackageSource = PackageSources.FirstOrDefault();
    }

    private async Task SearchPackagesAsync()
    {
        if (string.IsNullOrWhiteSpace(SearchFilter))
        {
            return;
        }

        // Cancels a still-running earlier search, so its results stop arriving after the cache is
        // cleared below.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;

        IsBusy = true;
        StatusMessage = "Searching...";
        // The old results are cleared before the sources are checked, so a search with no
        // configured sources still leaves the grid empty.
        _sourceCache.Clear();

        try
        {
            var definitions = BuildPackageSourceDefinitions();

            if (definitions.Count == 0)
            {
                StatusMessage = "No package sources configured. Use the settings button to add sources.";
                return;
            }

            // One service queries every chosen definition. Packages are added as the async stream
            // yields them, so the grid fills progressively. count tallies yielded packages, not
            // cache entries: if two sources both return id X, the status reads 2 while the grid
            // shows 1.
            var packageManager = new PackageManagerService(definitions);
            var count = 0;

            await foreach (var package in packageManager.ListPackages(SearchFilter, IncludePreRelease).WithCancellation(ct))
            {
                _sourceCache.AddOrUpdate(package);
                count++;
            }

            StatusMessage = $"Found {count} package(s)";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Search cancelled";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search packages");
            StatusMessage = string.Empty;
            await MessageBoxHelper.GetErrorMessageBox("Package Manager", $"Search failed: {ex.Message}")
                .ShowWindowDialogAsync(EldeTia.Client.Utils.WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// With no selection, or with the "All" item selected, the method builds one definition per
    /// configured source, each with its own tags. Otherwise it builds only the selected item's
    /// definition. The result is empty when "All" is selected and nothing is configured.
    /// </summary>
    private List<PkgDefinition> BuildPackageSourceDefinitions()
    {
        var result = new List<PkgDefinition>();
        var configuredSources = _preferencesService.Preferences.PackageSources;

        if (SelectedPackageSource == null || SelectedPackageSource.Source == "All")
        {
            foreach (var source in configuredSources)
            {
                var tags = ParseTags(source.TagsFilter);
                result.Add(new PkgDefinition(source.Source, tags));
            }
        }
        else
        {
            var tags = ParseTags(SelectedPackageSource.TagsFilter);
            result.Add(new PkgDefinition(SelectedPackageSource.Source, tags));
        }

        return result;
    }

    /// <summary>
    /// A blank input yields null rather than an empty list. For example, " sql, , core " becomes
    /// ["sql", "core"], because empty pieces are dropped and each piece is trimmed.
    /// </summary>
    private static List<string>? ParseTags(string? tagsFilter)
    {
        if (string.IsNullOrWhiteSpace(tagsFilter))
            return null;
        return tagsFilter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Returns null after telling the user why when there is no selected package, no open workspace
    /// directory, or no files after install. On success it returns the service and file set but
    /// leaves IsBusy true, so each caller must reset it. Exceptions from the install propagate to
    /// the caller's catch.
    /// </summary>
    private async Task<(PackageManagerService packageManager, HashSet<string> files)?> InstallSelectedPackageAsync()
    {
        if (SelectedPackage == null)
        {
            StatusMessage = "No package selected.";
            return null;
        }

        var workspacePath = _workspaceService.Current?.ProjectDirectory?.FullName;
        if (string.IsNullOrEmpty(workspacePath))
        {
            await MessageBoxHelper.GetWarningMessageBox("Package Manager", "Please open a workspace first.")
                .ShowWindowDialogAsync(EldeTia.Client.Utils.WindowHelper.Instance.MainWindow);
            return null;
        }

        StatusMessage = $"Installing package {SelectedPackage.Identity?.Id}...";
        IsBusy = true;

        // Installs from the package's own source into the workspace project directory, not from
        // the definitions used for the search.
        var packageManager = new PackageManagerService(SelectedPackage.PackageSource, workspacePath);
        await packageManager.TryInstallPackagesAsync(SelectedPackage);

        HashSet<string> files = null!;
        // Count is read only when GetFilesFromPackages returned true. An empty set is treated the
        // same as a failure.
        if (!packageManager.GetFilesFromPackages(SelectedPackage, out files) || files.Count == 0)
        {
            IsBusy = false;
            StatusMessage = string.Empty;
            await MessageBoxHelper.GetWarningMessageBox("Package Manager", $"No scripts found in package '{SelectedPackage.Identity?.Id}'. The package may not contain any content items.")
                .ShowWindowDialogAsync(EldeTia.Client.Utils.WindowHelper.Instance.MainWindow);
            return null;
        }

        return (packageManager, files);
    }

    /// <summary>
    /// Keeps only files ending in ".sql" (case-insensitive) that ScriptMetadataHelper finds
    /// metadata for. The others are logged at debug level and skipped, so the result can be empty
    /// even when the package has SQL files.
    /// </summary>
    private List<IScriptItem> BuildScriptItems(HashSet<string> files)
    {
        var scriptItems = new List<IScriptItem>();

        foreach (var filePath in files.Where(f => f.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)))
        {
            var metadata = ScriptMetadataHelper.GetScriptMetadata(filePath);
            if (metadata == null)
            {
                _logger.LogDebug("Skipping script without metadata: {File}", Path.GetFileName(filePath));
                continue;
            }

            // Context is just the file name, without the folder.
            scriptItems.Add(new ScriptItem
            {
                FilePath = filePath,
                Context = Path.GetFileName(filePath)
            });
        }

        return scriptItems;
    }

    /// <summary>
    /// Commit-enabled run: the user chooses the execution and reversal modes in the connection
    /// dialog.
    /// </summary>
    private async Task DeployAsync()
    {
        await RunPackageDeploymentAsync(canCommit: true);
    }

    /// <summary>
    /// Same flow as Deploy but with canCommit false, which disables the mode choices and fixes the
    /// commit mode below.
    /// </summary>
    private async Task WhatIfAsync()
    {
        await RunPackageDeploymentAsync(canCommit: false);
    }

    private async Task RunPackageDeploymentAsync(bool canCommit)
    {
        try
        {
            var result = await InstallSelectedPackageAsync();
            if (result == null) return;

            var files = result.Value.files;
            var scriptItems = BuildScriptItems(files);

            // Distinct from the no-files case handled in InstallSelectedPackageAsync: here SQL
            // files exist, but none has a metadata header.
            if (scriptItems.Count == 0)
            {
                IsBusy = false;
                await MessageBoxHelper.GetWarningMessageBox("Package Manager",
                        "No deployable SQL scripts found in the package. Scripts must contain a -- METADATA header.")
                    .ShowWindowDialogAsync(EldeTia.Client.Utils.WindowHelper.Instance.MainWindow);
                return;
            }

            await ExecutePackageDeployment(scriptItems, canCommit);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during package deployment");
            StatusMessage = string.Empty;
            await MessageBoxHelper.GetErrorMessageBox("Package Manager", $"Deployment failed: {ex.Message}")
                .ShowWindowDialogAsync(EldeTia.Client.Utils.WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// IsBusy is cleared first so the modal connection dialog is not shown over a busy UI. Reversal
    /// is offered only when committing and the workspace configuration has a non-blank
    /// ReversalPath.
    /// </summary>
    private async Task ExecutePackageDeployment(List<IScriptItem> scriptItems, bool canCommit)
    {
        IsBusy = false;

        var dbViewModel = new DatabaseConnectionViewModel(_databaseService)
        {
            IsExecutionModeEnabled = canCommit,
            IsReversalModeEnabled = canCommit && !string.IsNullOrWhiteSpace(_workspaceService.Current?.WorkspaceConfiguration?.ReversalPath),
            ShowDisconnect = false,
            UsageMode = EldeTia.Foundation.UsageMode.Legacy
        };

        await _visualizerService.ShowDialog(dbViewModel);

        // If the dialog is cancelled or no session was opened, the method ends quietly without any
        // message.
        if (dbViewModel.DialogResult != Services.DialogResult.OK || dbViewModel.DatabaseSession == null)
        {
            return;
        }

        // For What-If, the execution-mode choice was disabled in the dialog, and CommitMode.Always
        // is passed in its place.
        var executionMode = canCommit ? dbViewModel.SelectedExecutionMode : CommitMode.Always;
        var reversalMode = dbViewModel.SelectedReversalMode;

        var deploymentLogViewModel = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();

        // The log tab is opened on the UI thread before the run starts, so the run's output has a
        // visible target.
        await Dispatcher.UIThread.InvokeAsync(() =>
            _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(deploymentLogViewModel)));

        // This call is not awaited. The status line below is set as soon as the run has been
        // started, and the run's progress is shown in the log tab.
        deploymentLogViewModel.RunDeploymentAsync(
            $"Package: {SelectedPackage!.Identity!.Id}",
            scriptItems,
            executionMode,
            reversalMode,
            dbViewModel.DatabaseSession,
            _workspaceService.Current
            );

        StatusMessage = canCommit ? "Deployment started..." : "What-If (rollback) started...";
    }

    /// <summary>
    /// Compares package SQL against scripts generated from the chosen database. Every package .sql
    /// file gets one result: N/A when it has no metadata, NEW when no usable generated script
    /// matches it, and MATCH or CHANGED by file comparison otherwise. The results open in a new
    /// tab.
    /// </summary>
    private async Task SnapshotAsync()
    {
        try
        {
            var result = await InstallSelectedPackageAsync();
            if (result == null) return;
            var files = result.Value.files;

            // Sorted by full path, ignoring case, so Order numbers follow path order. For example,
            // "x/b.sql" and "x/A.sql" become 1 = A.sql and 2 = b.sql.
            var allSqlFiles = files
                .Where(f => f.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (allSqlFiles.Count == 0)
            {
                IsBusy = false;
                await MessageBoxHelper.GetWarningMessageBox("Package Manager", "No SQL scripts found in the package.")
                    .ShowWindowDialogAsync(EldeTia.Client.Utils.WindowHelper.Instance.MainWindow);
                return;
            }
            // Only these metadata-bearing files are sent to script generation. The rest of
            // allSqlFiles are reported as N/A.
            var metadataScriptItems = BuildScriptItems(files);

            IsBusy = false;

            var dbViewModel = new DatabaseConnectionViewModel(_databaseService)
            {
                IsExecutionModeEnabled = false,
                ShowDisconnect = false,
                UsageMode = EldeTia.Foundation.UsageMode.Legacy
            };

            await _visualizerService.ShowDialog(dbViewModel);

            if (dbViewModel.DialogResult != Services.DialogResult.OK || dbViewModel.DatabaseSession == null)
            {
                return;
            }

            var databaseSession = dbViewModel.DatabaseSession;
            var databaseName = databaseSession.ConnectionSummary;

            // Paired with EndBusyOperation in the finally block. The returned token cancels both
            // the Task.Run and the generation.
            var ct = BeginBusyOperation("Comparing with database...");

            // Each run gets its own temp folder named with the first 8 hex characters of a new
            // GUID, such as EldeTia_PkgSnapshot_3f2a9c1b.
            var snapshotOutputDir = Path.Combine(Path.GetTempPath(), "EldeTia_PkgSnapshot_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(snapshotOutputDir);

            var eventNamespace = Guid.NewGuid().ToString();
            List<DatabaseScriptItem>? snapshots = null;

            // When no file has metadata, generation is skipped and snapshots stays null. In that
            // case every result below is N/A.
            if (metadataScriptItems.Count > 0)
            {
                // Generation runs on the thread pool. The logger comes from a factory with no
                // providers, so the deployment service's log output is discarded.
                await Task.Run(() =>
                {
                    var deploymentService = new DeploymentService(
                        _scriptService, _eventAggregatorService, _templateProvider,
                        LoggerFactory.Create(_ => { }).CreateLogger<DeploymentService>());

                    snapshots = deploymentService.GenerateScripts(
                        snapshotOutputDir, metadataScriptItems, databaseSession, eventNamespace, null, ScriptMode.Snapshot, ct);
                }, ct);
            }

            StatusMessage = "Comparing scripts...";

            // The case-insensitive set lets a package path match regardless of casing.
            var metadataPaths = new HashSet<string>(metadataScriptItems.Select(s => s.FilePath), StringComparer.OrdinalIgnoreCase);
            var results = new List<SnapshotResultItem>();
            var index = 0;

            foreach (var pkgFilePath in allSqlFiles)
            {
                index++;
                var fileName = Path.GetFileName(pkgFilePath);
                var category = FileUtils.GetCategoryFromPath(pkgFilePath);

                if (!metadataPaths.Contains(pkgFilePath))
                {
                    results.Add(new SnapshotResultItem
                    {
                        Order = index,
                        FileName = fileName,
                        Category = category,
                        Status = "N/A",
                        PackageFilePath = pkgFilePath,
                        DatabaseFilePath = null,
                        HasMetadata = false
                    });
                    continue;
                }

                // Takes the first generated script whose file name equals the package file's name,
                // ignoring both folder and case.
                var snap = snapshots?.FirstOrDefault(s =>
                    s.FilePath != null &&
                    Path.GetFileName(s.FilePath).Equals(fileName, StringComparison.OrdinalIgnoreCase));

                // NEW covers four cases: no generated script, one flagged NotFound, one without a
                // path, or one whose file is missing on disk. DatabaseFilePath keeps whatever path
                // was reported.
                if (snap == null || snap.NotFound || snap.FilePath == null || !File.Exists(snap.FilePath))
                {
                    results.Add(new SnapshotResultItem
                    {
                        Order = index,
                        FileName = fileName,
                        Category = category,
                        Status = "NEW",
                        PackageFilePath = pkgFilePath,
                        DatabaseFilePath = snap?.FilePath,
                        HasMetadata = true
                    });
                    continue;
                }

                var pkgFileInfo = new FileInfo(pkgFilePath);
                var snapFileInfo = new FileInfo(snap.FilePath);
                // Only a generated file that exists reaches this point. FileUtils.FilesAreEqual
                // decides between MATCH and CHANGED.
                var filesEqual = FileUtils.FilesAreEqual(pkgFileInfo, snapFileInfo);

                results.Add(new SnapshotResultItem
                {
                    Order = index,
                    FileName = fileName,
                    Category = category,
                    Status = filesEqual ? "MATCH" : "CHANGED",
                    PackageFilePath = pkgFilePath,
                    DatabaseFilePath = snap.FilePath,
                    HasMetadata = true
                });
            }

            IsBusy = false;

            // The factory receives the results and the connection summary, and the resulting view
            // model's Summary becomes the status line.
            var snapshotVm = _viewModelFactory.CreateViewModel<PackageSnapshotViewModel>(results, databaseName);

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(snapshotVm)));

            StatusMessage = snapshotVm.Summary;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Snapshot cancelled by user");
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during package snapshot");
            StatusMessage = string.Empty;
            await MessageBoxHelper.GetErrorMessageBox("Package Manager", $"Snapshot failed: {ex.Message}")
                .ShowWindowDialogAsync(EldeTia.Client.Utils.WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Writes every .sql file in the package into one script, including files without metadata,
    /// sorted with the default culture-aware string comparison. Each file is emitted as a "-- name"
    /// line, its content, a "GO" line and a blank line.
    /// </summary>
    private async Task ExportScriptAsync()
    {
        try
        {
            var result = await InstallSelectedPackageAsync();
            if (result == null) return;

            var files = result.Value.files;
            // Busy is cleared while the save picker is open and set again only for the write. A
            // cancelled picker returns null and exits without writing.
            IsBusy = false;

            var storageProvider = WindowHelper.Instance.MainWindow.StorageProvider;
            var saveFile = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Package Script",
                DefaultExtension = "sql",
                FileTypeChoices =
                [
                    new FilePickerFileType("SQL File") { Patterns = ["*.sql"] }
                ],
                SuggestedFileName = $"{SelectedPackage!.Identity!.Id}.sql"
            });

            if (saveFile == null) return;

            IsBusy = true;
            StatusMessage = "Writing export file...";

            var outputPath = saveFile.Path.LocalPath;
            // An existing file is overwritten (append is false). Encoding.UTF8 makes StreamWriter
            // write a byte-order mark first.
            await using var writer = new StreamWriter(outputPath, false, Encoding.UTF8);

            foreach (var scriptFile in files.Where(f => f.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f))
            {
                var content = await File.ReadAllTextAsync(scriptFile);
                await writer.WriteLineAsync($"-- {Path.GetFileName(scriptFile)}");
                await writer.WriteLineAsync(content);
                await writer.WriteLineAsync("GO");
                await writer.WriteLineAsync();
            }

            StatusMessage = $"Exported to {Path.GetFileName(outputPath)}";
            _logger.LogInformation("Exported package scripts to {Path}", outputPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting package script");
            StatusMessage = string.Empty;
            await MessageBoxHelper.GetErrorMessageBox("Package Manager", $"Export failed: {ex.Message}")
                .ShowWindowDialogAsync(EldeTia.Client.Utils.WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// After the settings dialog closes, the sources are reloaded so that added or removed sources
    /// appear, and the selection returns to "All". Errors are only logged and are not rethrown, so
    /// no message box is shown.
    /// </summary>
    private async Task OpenPackageSourceSettingsAsync()
    {
        try
        {
            var viewModel = new PackageSourceSettingsViewModel(_preferencesService, _eventAggregatorService);
            var window = new PackageSourceSettingsWindow { ViewModel = viewModel };
            var parentWindow = WindowHelper.Instance.MainWindow;
            await window.ShowDialog(parentWindow);
            LoadPackageSources();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening package source settings");
        }
    }
}
