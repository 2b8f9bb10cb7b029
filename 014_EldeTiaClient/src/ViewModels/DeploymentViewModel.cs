/*
 * Builds and maintains the deployment list from the current version control branch, and keeps it
 * in step with that branch while sync is on. GenerateFromBranchAsync saves undo state, scans every
 * versioned item between a fixed early date and now into OrderedItems, and records the branch name
 * in _syncBranchName. Branch sync can only start once that name is set. A timer on the UI
 * scheduler then runs SyncWithBranchAsync every 10 seconds: it merges added, changed and deleted
 * files into the same OrderedItems, refreshes revision details and prunes entries no longer seen
 * on the branch. IsBusy, _syncBranchName and the per-cycle _branchSyncCts are shared between these
 * paths, so a busy generate run makes sync cycles return early. UpdateValidationBanner summarizes
 * item states into one banner line, and RequireUsableLicenseAsync gates an operation on license
 * state.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Database.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.LicenseManager;
using EldeTia.Repository;
using EldeTia.Templates.Services;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using Microsoft.Extensions.Configuration;
using Avalonia.Threading;
using EldeTia.Client.Utils;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.ViewModels;

public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
{
    private readonly IBasketService _basketService;
    private readonly IDatabaseService _databaseService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly IScriptService _scriptService;
    private readonly IVisualizerService _visualizerService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IConfiguration _configuration;
    private readonly ISelectionStateService _selectionStateService;
    private readonly ITemplateService _templateService;
    private readonly ITemplateProvider _templateProvider;
    private readonly IActivityService _activityService;
    private readonly IActiveTaskService _activeTaskService;
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IRecentlyUsedDeployFileService _recentlyUsedDeployFileService;
    private readonly ReadOnlyObservableCollection<DynamicProxy<DeploymentItem>> _deploymentSource;
    private string _documentFilePath;
    public string DocumentFilePath => _documentFilePath;
    private string _documentTaskId;
    public string DocumentTaskId => _documentTaskId;
    private string _documentTaskSystem;
    private string _snapshotTempPath;
    private string _snapshotTargetDatabase;
    public const string SNAPSHOT_STATUS_PROPERTY = "SnapshotStatus";
    public const string SNAPSHOT_VCS_FILE_PATH_PROPERTY = "SnapshotVcsFilePath";
    public const string SNAPSHOT_DB_FILE_PATH_PROPERTY = "SnapshotDbFilePath";

    private string _filter;
    public string Filter { get => _filter; set => this.RaiseAndSetIfChanged(ref _filter, value); }

    public FlatTreeDataGridSource<DynamicProxy<DeploymentItem>> DeploymentSource { get; }

    private int _selectedItemsCount;
    public int SelectedItemsCount
    {
        get => _selectedItemsCount;
        set => this.RaiseAndSetIfChanged(ref _selectedItemsCount, value);
    }

    /// <summary>
    /// Reads the grid's live row selection; if the source or its selection is null, it reports 0
    /// instead of throwing.
    /// </summary>
    int ISelectionProvider.SelectedRows => DeploymentSource?.RowSelection?.SelectedItems.Count ?? 0;
    /// <summary>
    /// Counts the read-only _deploymentSource collection, not OrderedItems.
    /// </summary>
    int ISelectionProvider.TotalRows => _deploymentSource?.Count ?? 0;

    private DynamicProxy<DeploymentItem> _selectedItem;
    public DynamicProxy<DeploymentItem> SelectedItem
    {
        get => _selectedItem;
        set => this.RaiseAndSetIfChanged(ref _selectedItem, value);
    }

    // Undo/Redo properties
    private bool _canUndo;
    public bool CanUndo
    {
        get => _canUndo;
        private set => this.RaiseAndSetIfChanged(ref _canUndo, value);
    }

    private bool _canRedo;
    public bool CanRedo
    {
        get => _canRedo;
        private set => this.RaiseAndSetIfChanged(ref _canRedo, value);
    }

    // Filters
    private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> _basketFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> _categoryFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> _validStatusFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> _versionFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> _onBranchFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> _isLatestFilter;
    private TreeDataGridColumnFilterService<DynamicProxy<DeploymentItem>> _dbSnapshotFilter;
    private TextColumnFilterService<DynamicProxy<DeploymentItem>> _pathTextFilter;

    // Branch sync
    private CancellationTokenSource _branchSyncCts;
    /// <summary>
    /// Subscription to the polling timer; disposing it stops further ticks.
    /// </summary>
    private IDisposable _branchSyncTimer;
    /// <summary>
    /// Set only by GenerateFromBranchAsync. While it is null or empty, StartBranchSync refuses to
    /// run, and a sync cycle stops if the current branch differs from it, compared ignoring case.
    /// </summary>
    private string _syncBranchName;
    private bool _isBranchSyncEnabled;
    private bool _hasBranchData;
    private bool _hasValidationWarnings;
    /// <summary>
    /// Once DismissValidationBanner sets this, UpdateValidationBanner keeps the banner hidden
    /// whatever the item counts are.
    /// </summary>
    private bool _validationBannerDismissed;
    private bool _hasSnapshotData;

    /// <summary>
    /// The working list that both generation and sync mutate in place; the setter raises change
    /// notification for when the whole collection is replaced.
    /// </summary>
    public ObservableCollection<DynamicProxy<DeploymentItem>> OrderedItems
    {
        get => _orderedItems;
        set => this.RaiseAndSetIfChanged(ref _orderedItems, value);
    }

    // --- GenerateFromBranchAsync ---

    private async Task GenerateFromBranchAsync(IList<LinkItem> basketFilter = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // IsBusy is raised first so that a sync tick arriving during generation returns early
            // instead of editing OrderedItems at the same time.
            IsBusy = true;
            BusyMessage = "Detecting branch changes...";

            IVersionControlSession vcsSession = _versionControlSessionService.CurrentVersionControlSession;
            if (vcsSession is null || !vcsSession.IsValid)
            {
                // IsBusy is cleared before the warning dialog opens; the finally block clears it
                // again on every exit path.
                IsBusy = false;
                await MessageBoxHelper.GetWarningMessageBox("Generate from Branch", "No valid version control session available. Please ensure a workspace is open with version control.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            IVersionControlBranch currentBranch = await vcsSession.GetCurrentBranch(cancellationToken);
            if (currentBranch is null)
            {
                IsBusy = false;
                await MessageBoxHelper.GetWarningMessageBox("Generate from Branch", "Could not determine the current branch.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            // Save state for undo before modifying
            SaveStateForUndo();

            // Workspace paths are set up before scanning; SyncWithBranchAsync calls this again on
            // each cycle.
            InitializeWorkspacePaths();

            _syncBranchName = currentBranch.BranchName;
            BusyMessage = $"Scanning changes on branch '{_syncBranchName}'...";

            // The version window runs from a fixed early UTC date to the current UTC time, so the
            // query takes in every change up to now. Sync builds the same window.
            VersionSpec versionFrom = new()
            {
                Option = VersionOption.DATE,
                DateTime = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                IsEnabled = true
            };

            VersionSpec versionTo = new()
            {
                Option = VersionOption.DATE,
                DateTime = DateTime.UtcNow,
                IsEnabled = true
            };

            BusyMessage = "Fetching branch changes and version information...";
            // A null basketFilter is replaced with an empty list before the query is made.
            await AddVersionedItemsAsync(
                vcsSession.GetVersionedItems(versionFrom, versionTo, basketFilter ?? [], cancellationToken),
                true, true, true, cancellationToken);

            // After this point _syncBranchName is set, which is the precondition StartBranchSync
            // checks before polling can begin.
            HasBranchData = true;
            SyncStatus = $"Generated from '{_syncBranchName}' — {OrderedItems.Count} items";

            _logger.LogInformation("Generated deployment from branch '{Branch}' with {Count} items", _syncBranchName, OrderedItems.Count);
        }
        catch (Exception ex)
        {
            // Any failure, including a cancellation from the passed token, is logged and shown in
            // an error dialog rather than rethrown.
            _logger.LogError(ex, "Error generating deployment from branch");
            await MessageBoxHelper.GetErrorMessageBox("Generate from Branch Failed", ex.Message)
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --- Branch Sync Methods ---

    public bool IsBranchSyncEnabled
    {
        get => _isBranchSyncEnabled;
        set
        {
            // The field is stored before Start or Stop runs, so SyncWithBranchAsync already sees
            // the new value. Enabling with no branch name re-enters this setter: StartBranchSync
            // sets it to false, which runs StopBranchSync and clears SyncStatus.
            this.RaiseAndSetIfChanged(ref _isBranchSyncEnabled, value);
            if (value)
                StartBranchSync();
            else
                StopBranchSync();
        }
    }

    public string SyncStatus
    {
        get => _syncStatus;
        private set => this.RaiseAndSetIfChanged(ref _syncStatus, value);
    }

    public bool HasBranchData
    {
        get => _hasBranchData;
        private set => this.RaiseAndSetIfChanged(ref _hasBranchData, value);
    }

    public bool HasValidationWarnings
    {
        get => _hasValidationWarnings;
        private set => this.RaiseAndSetIfChanged(ref _hasValidationWarnings, value);
    }

    public string ValidationBannerMessage
    {
        get => _validationBannerMessage;
        private set => this.RaiseAndSetIfChanged(ref _validationBannerMessage, value);
    }

    /// <summary>
    /// Counts four item states over OrderedItems, and an item can fall into more than one. An
    /// invalid item off the branch counts as both invalid and off-branch. Items marked WARNING are
    /// left out of the off-branch count, and an item only counts as outdated when it is not deleted
    /// and has a known LatestVersion. For example, 1 deleted and 3 outdated items give "1 item has
    /// been deleted in a subsequent commit  •  3 items are not at the latest version".
    /// </summary>
    private void UpdateValidationBanner()
    {
        if (_validationBannerDismissed)
        {
            HasValidationWarnings = false;
            return;
        }

        int deletedCount = OrderedItems.Count(p => p.ProxiedObject.IsDeletedAtLatest);
        int outdatedCount = OrderedItems.Count(p => !p.ProxiedObject.IsDeletedAtLatest && !p.ProxiedObject.IsLatestVersion && !string.IsNullOrEmpty(p.ProxiedObject.LatestVersion));
        int offBranchCount = OrderedItems.Count(p => !p.ProxiedObject.IsOnHead && p.ProxiedObject.ValidStatus != ValidStatus.WARNING);
        int invalidCount = OrderedItems.Count(p => ValidStatus.INVALID.Equals(p.ProxiedObject.ValidStatus));

        var parts = new List<string>();
        if (deletedCount > 0)
            parts.Add($"{deletedCount} item{(deletedCount == 1 ? " has" : "s have")} been deleted in a subsequent commit");
        if (outdatedCount > 0)
            parts.Add($"{outdatedCount} item{(outdatedCount == 1 ? " is" : "s are")} not at the latest version");
        if (offBranchCount > 0)
            parts.Add($"{offBranchCount} item{(offBranchCount == 1 ? " is" : "s are")} not on the current branch");
        if (invalidCount > 0)
            parts.Add($"{invalidCount} item{(invalidCount == 1 ? " is" : "s are")} invalid");

        if (parts.Count > 0)
        {
            ValidationBannerMessage = string.Join("  •  ", parts);
            HasValidationWarnings = true;
        }
        else
        {
            HasValidationWarnings = false;
            ValidationBannerMessage = string.Empty;
        }
    }

    /// <summary>
    /// Only hides the banner and sets the flag; later calls to UpdateValidationBanner keep it
    /// hidden.
    /// </summary>
    public void DismissValidationBanner()
    {
        _validationBannerDismissed = true;
        HasValidationWarnings = false;
    }

    /// <summary>
    /// Returns true silently for a valid license. For a license that is usable but not valid (the
    /// grace period), it warns with the days left and still returns true. Otherwise it warns and
    /// returns false, so callers should stop the operation. A null GraceDaysRemaining is shown as 0
    /// days, and exactly 1 day gives the singular "day".
    /// </summary>
    private static async Task<bool> RequireUsableLicenseAsync(string operationName)
    {
        var license = License.Instance;
        if (license.IsLicenseValid())
            return true;

        if (license.IsLicenseUsable())
        {
            // In grace period — warn but allow
            int daysRemaining = license.GraceDaysRemaining ?? 0;
            await MessageBoxHelper.GetWarningMessageBox(nameof(EldeTia),
                    $"Your license is {license.Status.ToDescription()}. " +
                    $"You have {daysRemaining} day{(daysRemaining == 1 ? "" : "s")} remaining before {operationName} is disabled.\n\n" +
                    "Please renew your license to avoid interruption.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            return true;
        }

        await MessageBoxHelper.GetWarningMessageBox(nameof(EldeTia),
                $"Your license is {license.Status.ToDescription()}. " +
                $"{operationName} is not available without a valid license.")
            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        return false;
    }

    /// <summary>
    /// Without a branch name, turning sync on is reversed through the property setter.
    /// </summary>
    private void StartBranchSync()
    {
        if (string.IsNullOrEmpty(_syncBranchName))
        {
            IsBranchSyncEnabled = false;
            return;
        }

        // Stopping first disposes any earlier timer and cycle token, so only one polling
        // subscription exists at a time.
        StopBranchSync();

        SyncStatus = $"Syncing with '{_syncBranchName}'...";
        _logger.LogInformation("Branch sync enabled for '{Branch}'", _syncBranchName);

        // TimeSpan.Zero makes the first cycle run right away and then every 10 seconds. ObserveOn
        // starts each cycle on the UI thread, where OrderedItems is mutated. SelectMany does not
        // wait for a cycle to finish, so a new tick can start while the last cycle is still
        // awaiting; SyncWithBranchAsync then cancels the older cycle's token.
        _branchSyncTimer = Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(10))
            .ObserveOn(RxApp.MainThreadScheduler)
            .SelectMany(_ => Observable.FromAsync(SyncWithBranchAsync))
            .Subscribe(_ => { }, ex => _logger.LogError(ex, "Branch sync error"));
    }

    private void StopBranchSync()
    {
        // Cancelling before disposing stops an in-flight cycle at its next token check; that cycle
        // ends in the suppressed OperationCanceledException.
        _branchSyncCts?.Cancel();
        _branchSyncCts?.Dispose();
        _branchSyncCts = null;

        _branchSyncTimer?.Dispose();
        _branchSyncTimer = null;

        // The status keeps the branch name when one exists, so the UI shows which branch sync
        // paused on.
        if (!string.IsNullOrEmpty(_syncBranchName))
            SyncStatus = $"Sync paused — '{_syncBranchName}'";
        else
            SyncStatus = string.Empty;
    }

    /// <summary>
    /// Runs one merge pass. It returns at once if sync has been turned off or a generate run holds
    /// IsBusy, so ticks during generation are skipped rather than queued.
    /// </summary>
    private async Task SyncWithBranchAsync()
    {
        if (!_isBranchSyncEnabled || IsBusy)
            return;

        try
        {
            // Cancel previous in-flight sync cycle (e.g. piled-up or stuck I/O)
            _branchSyncCts?.Cancel();
            // Each cycle gets a fresh token, which is then passed to every awaited call in this
            // pass.
            _branchSyncCts = new CancellationTokenSource();
            CancellationToken ct = _branchSyncCts.Token;

            IVersionControlSession vcsSession = _versionControlSessionService.CurrentVersionControlSession;
            if (vcsSession is null || !vcsSession.IsValid)
                return;

            IVersionControlBranch currentBranch = await vcsSession.GetCurrentBranch(ct);
            // A null branch or a different name, compared ignoring case, turns sync off through
            // the property, which also cancels this cycle's token source.
            if (currentBranch is null || !currentBranch.BranchName.Equals(_syncBranchName, StringComparison.OrdinalIgnoreCase))
            {
                SyncStatus = $"Branch changed to '{currentBranch?.BranchName}' — sync paused";
                IsBranchSyncEnabled = false;
                return;
            }

            InitializeWorkspacePaths();

            VersionSpec versionFrom = new()
            {
                Option = VersionOption.DATE,
                DateTime = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                IsEnabled = true
            };

            VersionSpec versionTo = new()
            {
                Option = VersionOption.DATE,
                DateTime = DateTime.UtcNow,
                IsEnabled = true
            };

            // Build basket filter from current basket
            var basketItems = _basketService.BasketModel.BasketCollection.ToList();
            List<LinkItem> basketFilter = [];
            if (basketItems.Count > 0)
            {
                // Each basket entry becomes a path of component path, category and file name with
                // forward slashes. For example "src", "Tables" and "A.sql" become
                // "src/Tables/A.sql". Without a workspace configuration the prefix is empty,
                // giving "Tables/A.sql". An empty basket leaves the filter as an empty list.
                string componentPath = _workspaceService.Current?.WorkspaceConfiguration?.ComponentPath ?? string.Empty;
                foreach (BasketItem item in basketItems)
                {
                    basketFilter.Add(new LinkItem
                    {
                        Category = item.Category,
                        Name = item.FileName,
                        Path = Path.Combine(componentPath, item.Category, item.FileName).Replace("\\", "/")
                    });
                }
            }

            // Build the complete branch path set during the same iteration used to update the deployment list
            HashSet<string> branchPaths = new(StringComparer.OrdinalIgnoreCase);

            // Query changes on branch and merge into existing deployment list
            await foreach (VcsItem vcsItem in vcsSession.GetVersionedItems(versionFrom, versionTo, basketFilter, ct))
            {
                // Returning here skips pruning, the metadata refresh and the status update; the
                // changes merged so far stay in the list.
                if (ct.IsCancellationRequested)
                    return;

                // Cloaked paths never reach branchPaths, so a matching entry already in the list
                // is pruned at the end unless it is marked deleted.
                if (IsCloaked(vcsItem.Path))
                    continue;

                // Double backslashes are collapsed first, then single ones, so "db\\Tables\X.sql"
                // becomes "db/Tables/X.sql" and matches the forward-slash paths stored on items.
                string itemPath = vcsItem.Path.Replace("\\\\", "/").Replace("\\", "/");
                branchPaths.Add(itemPath);

                // This is a linear scan with exact string equality on the normalized path.
                DynamicProxy<DeploymentItem> existingItem = OrderedItems.FirstOrDefault(p => p.ProxiedObject.Path == itemPath);

                if (vcsItem.ChangeType == VersionControlChangeKind.Delete)
                {
                    // Remove deleted items from the deployment list
                    if (existingItem is not null)
                        OrderedItems.Remove(existingItem);
                    // The path also leaves branchPaths, so if the same path was seen earlier in
                    // this pass, the pruning step treats it as off the branch.
                    branchPaths.Remove(itemPath);
                    continue;
                }

                if (existingItem is not null)
                {
                    // Update version on existing item
                    if (!string.Equals(existingItem.ProxiedObject.Version, vcsItem.CommitId, StringComparison.Ordinal))
                    {
                        existingItem.ProxiedObject.Version = vcsItem.CommitId ?? string.Empty;
                        existingItem.ProxiedObject.CheckinDateTime = vcsItem.CheckinDateTime;
                        existingItem.ProxiedObject.IsLatestVersion = true;
                        existingItem.ProxiedObject.LatestVersion = vcsItem.CommitId;
                        existingItem.ProxiedObject.LatestChangeDate = vcsItem.CheckinDateTime;
                        existingItem.ProxiedObject.ValidStatus = string.IsNullOrEmpty(vcsItem.CommitId) ? ValidStatus.INVALID : ValidStatus.VALID;

                        // These notifications go through the proxy so the bound grid cells for
                        // version and check-in time refresh.
                        existingItem.RaisePropertyChanged(nameof(DeploymentItem.Version));
                        existingItem.RaisePropertyChanged(nameof(DeploymentItem.ShortVersion));
                        existingItem.RaisePropertyChanged(nameof(DeploymentItem.CheckinDateTime));
                    }
                }
                else
                {
                    // New file — create a deployment entry
                    string normalizedPath = vcsItem.Path.Replace("\\\\", "/").Replace("\\", "/");
                    // Category and file name come from the basket service's parsing of the
                    // normalized path, and the same values feed SetBasketProperties.
                    string category = _basketService.GetCategoryFromPath(normalizedPath);
                    string fileName = _basketService.GetFileNameFromPath(normalizedPath);

                    // Weight starts at int.MinValue. The list passed on to
                    // ApplyDeploymentDependencies and then InsertItemsByWeight starts with only
                    // this proxy.
                    var newProxy = new DynamicProxy<DeploymentItem>(new DeploymentItem
                    {
                        Path = normalizedPath,
                        Version = vcsItem.CommitId ?? string.Empty,
                        CheckinDateTime = vcsItem.CheckinDateTime,
                        Category = category,
                        FileName = fileName,
                        IsOnHead = true,
                        IsLatestVersion = !string.IsNullOrWhiteSpace(vcsItem.CommitId),
                        LatestVersion = vcsItem.CommitId,
                        LatestChangeDate = vcsItem.CheckinDateTime,
                        ValidStatus = string.IsNullOrEmpty(vcsItem.CommitId) ? ValidStatus.INVALID : ValidStatus.VALID,
                        Weight = int.MinValue
                    });

                    SetBasketProperties(newProxy, category, fileName);

                    // Add dependencies for the new file
                    List<DynamicProxy<DeploymentItem>> newDependencies = [newProxy];
                    ApplyDeploymentDependencies(newDependencies, ct);

                    // Insert into list by weight
                    InsertItemsByWeight(newDependencies);
                }
            }

            // Refresh the latest revision details of the listed items
            {
                // Runs on every completed pass, not only after changes. It takes the distinct,
                // non-empty paths of all non-deleted items and passes the cycle token along.
                var pathsNeedingMetadata = OrderedItems.Where(p => !p.ProxiedObject.IsDeleted).Select(p => p.ProxiedObject.Path).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();
                if (pathsNeedingMetadata.Count > 0)
                {
                    await ApplyLatestRevisionDetails(pathsNeedingMetadata, ct);
                }
            }

            // Remove deployment items that are no longer on the branch (reverted/superseded)
            // Keep deleted items so the user can see them and include/exclude them
            foreach (DynamicProxy<DeploymentItem> item in OrderedItems.Where(p => !branchPaths.Contains(p.ProxiedObject.Path) && !p.ProxiedObject.IsDeleted).ToList())
            {
                // The Where result is materialized with ToList in the foreach header, so removing
                // from OrderedItems here does not change the collection being enumerated, which
                // would throw.
                OrderedItems.Remove(item);
            }

            // Called once, after all inserts, updates and removals of this pass are done.
            RefreshSourceCache();

            SyncStatus = $"Synced with '{_syncBranchName}' — {OrderedItems.Count} items — {DateTime.Now:HH:mm:ss}";
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer sync cycle or when sync stops — suppress.
        }
        catch (Exception ex)
        {
            // Other failures are logged and shown in SyncStatus, but sync stays enabled, so the
            // next tick tries again.
            _logger.LogWarning(ex, "Branch sync cycle failed");
            SyncStatus = $"Sync error — {ex.Message}";
        }
    }
}
