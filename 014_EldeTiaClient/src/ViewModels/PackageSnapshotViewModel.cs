/*
 * Shows a list of package-versus-snapshot results in a tab and lets the user inspect each entry.
 * The constructor loads the results into a DynamicData source list, filters them by file-name text
 * and status, sorts them by Order, and binds them into a grid source. Selecting a grid row sets
 * SelectedItem, which enables or disables four commands according to the item's status and
 * metadata. Two commands open read-only script tabs by publishing an event, and the other two read
 * files from disk and show a modal side-by-side diff over the main window. The summary line is
 * counted once, at construction.
 */
using System.Reactive;
using System.Reactive.Linq;


using Avalonia.Controls;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using IImage = Avalonia.Media.IImage;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Plain data holder: Name and Source default to empty strings, while TagsFilter stays null unless
/// it is set.
/// </summary>
public class PackageSourceItem
{
    public string Name { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string? TagsFilter { get; set; }
}

public class PackageSnapshotViewModel : TabControlViewModelBase
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IViewModelFactory _viewModelFactory;

    /// <summary>
    /// Holds the full, unfiltered result set; the grid only sees the filtered and sorted view bound
    /// from it.
    /// </summary>
    private readonly SourceList<SnapshotResultItem> _sourceList = new();

    public FlatTreeDataGridSource<SnapshotResultItem> GridSource { get; }

    private SnapshotResultItem? _selectedItem;
    public SnapshotResultItem? SelectedItem
    {
        get => _selectedItem;
        set => this.RaiseAndSetIfChanged(ref _selectedItem, value);
    }

    private string _summary = string.Empty;
    public string Summary
    {
        get => _summary;
        set => this.RaiseAndSetIfChanged(ref _summary, value);
    }

    private string _databaseName = string.Empty;
    public string DatabaseName
    {
        get => _databaseName;
        set => this.RaiseAndSetIfChanged(ref _databaseName, value);
    }

    private string _filterText = string.Empty;
    public string FilterText
    {
        get => _filterText;
        set => this.RaiseAndSetIfChanged(ref _filterText, value);
    }

    /// <summary>
    /// Compared directly against each item's Status; the value "All" turns status filtering off.
    /// </summary>
    private string _statusFilter = "All";
    public string StatusFilter
    {
        get => _statusFilter;
        set => this.RaiseAndSetIfChanged(ref _statusFilter, value);
    }

    /// <summary>
    /// Radio-style toggles: each setter acts only on true, so unchecking a button leaves
    /// StatusFilter unchanged, and the getters are refreshed by the StatusFilter subscription in
    /// the constructor.
    /// </summary>
    public bool IsFilterAll
    {
        get => StatusFilter == "All";
        set { if (value) StatusFilter = "All"; }
    }

    public bool IsFilterChanged
    {
        get => StatusFilter == "CHANGED";
        set { if (value) StatusFilter = "CHANGED"; }
    }

    public bool IsFilterNew
    {
        get => StatusFilter == "NEW";
        set { if (value) StatusFilter = "NEW"; }
    }

    public bool IsFilterMatch
    {
        get => StatusFilter == "MATCH";
        set { if (value) StatusFilter = "MATCH"; }
    }

    public ReactiveCommand<Unit, Unit> ViewPackageScriptCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewSnapshotScriptCommand { get; }
    public ReactiveCommand<Unit, Unit> CompareWithSnapshotCommand { get; }
    public ReactiveCommand<Unit, Unit> CompareWithWorkspaceCommand { get; }

    public PackageSnapshotViewModel(
        List<SnapshotResultItem> results,
        string databaseName,
        IEventAggregatorService eventAggregatorService,
        IWorkspaceService workspaceService,
        IViewModelFactory viewModelFactory)
    {
        _eventAggregatorService = eventAggregatorService;
        _workspaceService = workspaceService;
        _viewModelFactory = viewModelFactory;

        Title = "Snapshot";
        TabIconKey = "DatabaseSearch";
        DatabaseName = databaseName;
        ToolTipText = $"Compare with Database — {databaseName}";

        // Build DynamicData pipeline: Filter → Sort → Bind
        var filterPredicate = this.WhenAnyValue(x => x.FilterText, x => x.StatusFilter)
            .Throttle(TimeSpan.FromMilliseconds(200))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(t =>
            {
                // Throttle waits until FilterText and StatusFilter have been quiet for 200 ms, so
                // typing rebuilds the predicate once per pause; ObserveOn moves the resulting list
                // update back to the UI thread.
                var (filterText, statusFilter) = t;
                // For example, status "NEW" and text "pkg" keeps only NEW items whose FileName
                // contains "pkg" in any letter case, while status "All" with empty text keeps
                // every item.
                return new Func<SnapshotResultItem, bool>(item =>
                    (statusFilter == "All" || item.Status == statusFilter) &&
                    (string.IsNullOrEmpty(filterText) ||
                     item.FileName.Contains(filterText, StringComparison.OrdinalIgnoreCase)));
            });

        // Each new predicate re-filters the whole list; the bound collection is what the grid
        // builder consumes below.
        _sourceList.Connect()
            .Filter(filterPredicate)
            .Sort(SortExpressionComparer<SnapshotResultItem>.Ascending(x => x.Order))
            .Bind(out var dataGridItems)
            .Subscribe();

        // Only RaisePropertyChanged on the computed filter properties — drives button highlight updates
        this.WhenAnyValue(x => x.StatusFilter)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(IsFilterAll));
                this.RaisePropertyChanged(nameof(IsFilterChanged));
                this.RaisePropertyChanged(nameof(IsFilterNew));
                this.RaisePropertyChanged(nameof(IsFilterMatch));
            });

        // The grid is built before the results are added, so the items reach it through change
        // notifications on the bound collection.
        GridSource = new SnapshotGridBuilder(dataGridItems).Build();

        // Load data
        _sourceList.AddRange(results);

        // Track selection
        GridSource.RowSelection!.SelectionChanged += (_, args) =>
        {
            // Only the first selected row is used, and an empty selection leaves SelectedItem as
            // it was.
            if (args.SelectedItems.Count > 0)
                SelectedItem = args.SelectedItems[0];
        };

        var hasFile = this.WhenAnyValue(x => x.SelectedItem)
            .Select(x => x?.PackageFilePath != null && x.PackageFilePath != "");

        // Viewing the database script requires a CHANGED or MATCH item with metadata; NEW items
        // are excluded.
        var hasDbFile = this.WhenAnyValue(x => x.SelectedItem)
            .Select(x => x is { HasMetadata: true, Status: "CHANGED" or "MATCH" });

        // Snapshot diffs allow NEW as well, because CompareWithSnapshotAsync supplies placeholder
        // text when the database side is missing.
        var hasBaselineDiff = this.WhenAnyValue(x => x.SelectedItem)
            .Select(x => x is { HasMetadata: true, Status: "CHANGED" or "NEW" });

        var hasMetadata = this.WhenAnyValue(x => x.SelectedItem)
            .Select(x => x is { HasMetadata: true });

        // Subscribing to ThrownExceptions routes command failures to the log; without a
        // subscriber, ReactiveUI passes them to its default exception handler.
        ViewPackageScriptCommand = ReactiveCommand.Create(ViewPackageScript, hasFile);
        ViewPackageScriptCommand.ThrownExceptions.Subscribe(ex =>
            _logger.LogError(ex, "Error viewing package script"));

        ViewSnapshotScriptCommand = ReactiveCommand.Create(ViewSnapshotScript, hasDbFile);
        ViewSnapshotScriptCommand.ThrownExceptions.Subscribe(ex =>
            _logger.LogError(ex, "Error viewing snapshot script"));

        CompareWithSnapshotCommand = ReactiveCommand.CreateFromTask(CompareWithSnapshotAsync, hasBaselineDiff);
        CompareWithSnapshotCommand.ThrownExceptions.Subscribe(ex =>
            _logger.LogError(ex, "Error during snapshot compare"));

        CompareWithWorkspaceCommand = ReactiveCommand.CreateFromTask(CompareWithWorkspaceAsync, hasMetadata);
        CompareWithWorkspaceCommand.ThrownExceptions.Subscribe(ex =>
            _logger.LogError(ex, "Error during workspace compare"));

        // Summary stats
        int match = 0, changed = 0, newCount = 0, na = 0;
        // Counts come from the full results list, not the filtered view, so Summary does not
        // change with the filters; any status other than the three known ones counts as n/a. For
        // example, MATCH, NEW, NEW and an empty status give "1 match, 0 changed, 2 new, 1 n/a".
        foreach (var r in results)
        {
            switch (r.Status)
            {
                case "MATCH": match++; break;
                case "CHANGED": changed++; break;
                case "NEW": newCount++; break;
                default: na++; break;
            }
        }

        Summary = $"{match} match, {changed} changed, {newCount} new, {na} n/a — {databaseName}";
    }

    private void ViewPackageScript()
    {
        // The pattern binds path only when it is non-null and non-empty; otherwise nothing opens.
        // The third factory argument is the tab icon key.
        if (SelectedItem?.PackageFilePath is not { Length: > 0 } path) return;
        var vm = _viewModelFactory.CreateViewModel<ReadOnlySqlViewerViewModel>(
            path, $"Package: {SelectedItem.FileName}", "DatabaseScript");
        _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(vm));
    }

    private void ViewSnapshotScript()
    {
        // Same flow as ViewPackageScript, but reads the database-side file and uses a different
        // icon key.
        if (SelectedItem?.DatabaseFilePath is not { Length: > 0 } path) return;
        var vm = _viewModelFactory.CreateViewModel<ReadOnlySqlViewerViewModel>(
            path, $"Snapshot: {SelectedItem.FileName}", "DatabaseSearch");
        _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(vm));
    }

    private async Task CompareWithSnapshotAsync()
    {
        // Repeats the can-execute metadata check at run time, since the method can be called
        // directly as well as through the command.
        if (SelectedItem is not { HasMetadata: true }) return;

        try
        {
            // A missing package file ends the command silently, whereas the workspace compare
            // shows a warning for its missing file.
            if (string.IsNullOrEmpty(SelectedItem.PackageFilePath) ||
                !File.Exists(SelectedItem.PackageFilePath)) return;

            var pkgContent = await File.ReadAllTextAsync(SelectedItem.PackageFilePath);

            string snapshotContent;
            // For NEW items the left pane gets a single comment line naming the database, so the
            // diff shows the whole package as added; other statuses need an existing database
            // file, and without one nothing is shown.
            if (SelectedItem.Status == "NEW")
            {
                snapshotContent = $"-- Component does not exist in {DatabaseName}";
            }
            else if (!string.IsNullOrEmpty(SelectedItem.DatabaseFilePath) &&
                     File.Exists(SelectedItem.DatabaseFilePath))
            {
                snapshotContent = await File.ReadAllTextAsync(SelectedItem.DatabaseFilePath);
            }
            else
            {
                return;
            }

            // Snapshot goes on the left and package on the right, so additions in the package
            // appear as right-side changes.
            var vm = new SideBySideDiffViewModel(
                snapshotContent, pkgContent,
                $"Snapshot: {SelectedItem.FileName}",
                $"Package: {SelectedItem.FileName}");

            var window = new SideBySideDiffWindow { DataContext = vm };
            // ShowDialog completes only when the window closes, so the command stays executing,
            // and therefore unavailable, until then.
            await window.ShowDialog(WindowHelper.Instance.MainWindow!);
        }
        catch (Exception ex)
        {
            // File and window errors are caught and logged here, so they do not reach the
            // command's ThrownExceptions.
            _logger.LogError(ex, "Error opening snapshot diff for {File}", SelectedItem.FileName);
        }
    }

    private async Task CompareWithWorkspaceAsync()
    {
        if (SelectedItem is not { HasMetadata: true }) return;

        try
        {
            if (string.IsNullOrEmpty(SelectedItem.PackageFilePath) ||
                !File.Exists(SelectedItem.PackageFilePath)) return;

            var workspacePath = ResolveWorkspacePath(SelectedItem);
            // Unlike the snapshot compare, a missing workspace file is reported to the user in a
            // warning box.
            if (workspacePath == null || !File.Exists(workspacePath))
            {
                await MessageBoxHelper.GetWarningMessageBox(
                    "Compare with Workspace",
                    $"Workspace file not found for '{SelectedItem.FileName}'.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
                return;
            }

            var pkgContent = await File.ReadAllTextAsync(SelectedItem.PackageFilePath);
            var workspaceContent = await File.ReadAllTextAsync(workspacePath);

            // Package goes on the left and workspace on the right, and only the right side
            // receives a file path.
            var vm = new SideBySideDiffViewModel(
                pkgContent, workspaceContent,
                $"Package: {SelectedItem.FileName}",
                $"Workspace: {SelectedItem.FileName}",
                rightFilePath: workspacePath);

            var window = new SideBySideDiffWindow { DataContext = vm };
            await window.ShowDialog(WindowHelper.Instance.MainWindow!);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error comparing with workspace for {File}", SelectedItem.FileName);
        }
    }

    private string? ResolveWorkspacePath(SnapshotResultItem item)
    {
        // Returns null when no workspace is open or it has no project directory; for example,
        // project "/p", category "Tables" and file "X.sql" resolve to
        // "/p/components/Tables/X.sql".
        var projectDir = _workspaceService.Current?.ProjectDirectory?.FullName;
        if (string.IsNullOrEmpty(projectDir)) return null;
        return Path.Combine(projectDir, "components", item.Category, item.FileName);
    }
}
