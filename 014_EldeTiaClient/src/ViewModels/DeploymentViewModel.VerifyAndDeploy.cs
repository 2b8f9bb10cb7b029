/*
 * Verifies, repairs, compares and exports the items of a deployment document kept in OrderedItems.
 * It checks each item against the current version control session, and against a live database
 * through a generated snapshot. Most long steps run between BeginBusyOperation and
 * EndBusyOperation, and read that call's cancellation token. The snapshot step stores a status and
 * two file paths on each item proxy, keeps the files in a temp folder, and sets HasSnapshotData.
 * CompareWithDbSnapshotAsync reads those values, so it only does anything after a snapshot has
 * run. What-if and deploy both go through RunDeploymentCoreAsync and differ only in whether the
 * run may commit.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using EldeTia.Client.Contracts.Models;
using EldeTia.Common;
using EldeTia.Client.Services;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Client.Utils;
using EldeTia.Common.Models;
using EldeTia.Database.Model;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using FluentResults;
using Avalonia.ReactiveUI;
using EldeTia.Git;
using EldeTia.VersionControl;
using AvaloniaEdit.Document;
using EldeTia.Client.Views;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Database;
using EldeTia.Database.Helper;
using EldeTia.Database.Services;
using DynamicData;
using DynamicData.PLinq;
using MsBox.Avalonia.Dto;
using AvaloniaEdit.Rendering;
using EldeTia.Foundation;
using EldeTia.Foundation.Deployment;
using DeploymentService = EldeTia.Database.Services.DeploymentService;
using System.Text.RegularExpressions;
using EldeTia.LicenseManager.Services;
using ScriptMode = EldeTia.Database.ScriptMode;
using System.ComponentModel;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.ViewModels;

public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
{
    /// <summary>
    /// Pre-flight walk-back: for every item with a non-empty pinned version, ask the VCS
    /// whether the file actually exists at that pinned version. If not, walk the
    /// file's history and replace the pin with the latest non-deleted version it's reachable
    /// at. Items whose walk-back fails entirely stay where they are and are flagged invalid.
    /// Lookup errors are logged and skipped.
    /// </summary>
    private async Task ValidateAndRepairVersionsAsync(CancellationToken cancellationToken)
    {
        // With no session, or an invalid one, the method returns quietly: no item is repaired and
        // none is flagged.
        var vcs = _versionControlSessionService.CurrentVersionControlSession;
        if (vcs is null || !vcs.IsValid)
        {
            return;
        }

        // Items without a path are dropped here. Items without a pinned version are dropped by the
        // grouping filter below, so only items with both are probed.
        var items = OrderedItems
            .Where(i => !string.IsNullOrWhiteSpace(i.ProxiedObject.Path))
            .ToList();
        if (items.Count == 0)
        {
            return;
        }

        // Group by pinned version string so we only probe each unique version once.
        foreach (var group in items.Where(i => !string.IsNullOrWhiteSpace(i.ProxiedObject.Version)).GroupBy(i => i.ProxiedObject.Version))
        {
            // Cancellation is checked once per version group, not per item, and surfaces to the
            // caller as OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();

            // Several items in one group can share a path, so duplicates are removed before the
            // single existence query for that version.
            var paths = group.Select(i => i.ProxiedObject.Path).Distinct().ToList();
            IReadOnlySet<string> existing;
            try
            {
                existing = await vcs.GetPathsExistingAtVersion(paths, group.Key, cancellationToken);
            }
            catch (Exception ex)
            {
                // A failed existence check skips the whole group, so its items are neither
                // repaired nor marked invalid.
                _logger.LogWarning(ex, "Validate/repair: pinned-version existence check failed for {Version}", group.Key);
                continue;
            }

            // Walk-back is per-item — different paths need different resolutions once the
            // pinned version proves invalid.
            foreach (var item in group)
            {
                var path = item.ProxiedObject.Path;
                if (existing.Contains(path))
                {
                    continue;
                }
                // This starts as null so that a walk-back that throws ends in the invalid branch
                // below, the same as one that returns nothing.
                string repaired = null;
                try
                {
                    repaired = await vcs.GetLatestNonDeletedVersion(path, fromVersion: item.ProxiedObject.Version, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Nothing else happens after logging; repaired is still null, so the item is
                    // flagged invalid below.
                    _logger.LogWarning(ex, "Validate/repair: walk-back failed for {Path}@{Version}", path, item.ProxiedObject.Version);
                }

                // Sanity-check the walk-back answer before trusting it: only accept a version
                // that looks plausible for the current version control system.
                if (!string.IsNullOrWhiteSpace(repaired) &&
                    IsPlausibleVersion(repaired, vcs.VersionControlSystem) &&
                    !string.Equals(repaired, item.ProxiedObject.Version, StringComparison.OrdinalIgnoreCase))
                {
                    // There are three outcomes: a plausible version that differs from the pin is
                    // applied here; an empty answer flags the item invalid; a non-empty answer
                    // that is implausible, or equal to the pin ignoring case, leaves the item
                    // untouched and unflagged.
                    _logger.LogInformation("Validate/repair: {Path} pinned at {Old} (file not in tree) — repaired to {New}",
                        path, item.ProxiedObject.Version, repaired);
                    // The pin is written on the proxied object itself, so the proxy raises no
                    // change notifications for it.
                    item.ProxiedObject.Version = repaired;
                    // The latest flag is recomputed for the new pin: it is false whenever the file
                    // is deleted at latest, and otherwise it depends on VersionsMatch against
                    // LatestVersion.
                    item.ProxiedObject.IsLatestVersion = !item.ProxiedObject.IsDeletedAtLatest &&
                                                         VersionsMatch(item.ProxiedObject.Version,
                                                             item.ProxiedObject.LatestVersion);
                    // These notifications are raised by hand because the write went past the
                    // proxy; bound views would otherwise keep the old values.
                    item.RaisePropertyChanged(nameof(DeploymentItem.Version));
                    item.RaisePropertyChanged(nameof(DeploymentItem.ShortVersion));
                    item.RaisePropertyChanged(nameof(DeploymentItem.IsLatestVersion));
                    // The repair counts as an edit, so the document is marked modified and needs
                    // saving.
                    IsDirty = true;
                }
                else if (string.IsNullOrWhiteSpace(repaired))
                {
                    // Only an empty or failed walk-back reaches here; the item keeps its old pin
                    // but is marked invalid and gets a visible error message.
                    item.ProxiedObject.ValidStatus = ValidStatus.INVALID;
                    item.AddErrorMessage("Pinned version does not contain this file and no earlier non-deleted version was found");
                    item.RaisePropertyChanged(nameof(DeploymentItem.ValidStatus));
                }
            }
        }
    }
    /// <summary>
    /// Adds new items to OrderedItems while keeping it in ascending weight order, which the binary
    /// search below requires. Paths already present are skipped; the check ignores case and treats
    /// a null path as empty.
    /// </summary>
    private void InsertItemsByWeight(List<DynamicProxy<DeploymentItem>> items)
    {
        // Sort the new items themselves first so we insert them in stable order.
        var sorted = items.OrderBy(x => x.ProxiedObject.Weight)
            .ThenBy(x => x.ProxiedObject.Path)  // Add path as secondary sort for stability
            .ToList();

        // Cache existing paths to avoid repeated lookups.
        var existingPaths = new HashSet<string>(
            OrderedItems.Select(x => x.ProxiedObject.Path ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);

        // Insert each item.
        foreach (var item in sorted)
        {
            // The set grows at the end of each pass, so duplicates inside the incoming batch are
            // skipped as well as paths already listed. Because of the null-to-empty mapping, at
            // most one item with no path gets in.
            if (existingPaths.Contains(item.ProxiedObject.Path ?? string.Empty))
            {
                continue;
            }

            // Binary search for insert position.
            var insertPos = 0;
            // The search finds the first index whose weight is strictly greater than the new
            // item's weight. For weights [1,2,2,5] and a new weight of 2: mid=1 gives left=2,
            // mid=2 gives left=3, mid=3 (weight 5) gives right=2, so the item goes in at index 3,
            // after the existing 2s.
            var left = 0;
            var right = OrderedItems.Count - 1;

            while (left <= right)
            {
                var mid = (left + right) / 2;
                if (OrderedItems[mid].ProxiedObject.Weight > item.ProxiedObject.Weight)
                {
                    right = mid - 1;
                }
                else
                {
                    left = mid + 1;
                }
            }

            // On an empty list right starts at -1, the loop never runs, and the item goes in at 0.
            // Among equal weights, new items land after existing ones, in the path order of the
            // pre-sorted batch.
            insertPos = left;
            OrderedItems.Insert(insertPos, item);
            existingPaths.Add(item.ProxiedObject.Path ?? string.Empty);
        }
    }
    /// <summary>
    /// Reloads the document from where it was last saved. A task source needs both a task id and a
    /// task system, and it wins over a file path when both are set.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            // If we have a TaskID, reload from the task system
            if (!string.IsNullOrEmpty(_documentTaskId) && !string.IsNullOrEmpty(_documentTaskSystem))
            {
                // With no tracking session, only a warning dialog is shown; no busy operation has
                // started at this point.
                var session = _activityService.ActivitySession;
                if (session is null)
                {
                    await MessageBoxHelper.GetWarningMessageBox("Refresh", "No active task tracking session. Connect to task tracking first.")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }

                _logger.LogInformation("Refreshing deployment from {System} '{TaskId}'", _documentTaskSystem, _documentTaskId);
                BeginBusyOperation($"Reloading from {_documentTaskSystem} '{_documentTaskId}'...");
                try
                {
                    // The deployment is read from a work-item attachment named "deployment.xml" on
                    // the stored task.
                    var xmlContent = await session.GetWorkItemAttachmentContent(_documentTaskId, "deployment.xml");
                    if (string.IsNullOrEmpty(xmlContent))
                    {
                        EndBusyOperation();
                        await MessageBoxHelper.GetWarningMessageBox("Refresh", $"No deployment attachment found on {_documentTaskSystem} '{_documentTaskId}'.")
                            .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                        return;
                    }

                    await LoadFromXmlStringAsync(xmlContent, _documentTaskId, _documentTaskSystem);
                }
                finally
                {
                    EndBusyOperation();
                }
                return;
            }

            // If we have a file path, reload from file
            if (!string.IsNullOrEmpty(_documentFilePath) && File.Exists(_documentFilePath))
            {
                _logger.LogInformation("Refreshing deployment from file: {FilePath}", _documentFilePath);
                // The token belongs to this busy operation; cancelling it ends up in the
                // OperationCanceledException handler below.
                var ct = BeginBusyOperation("Reloading deployment file...");
                try
                {
                    await LoadFromFileAsync(_documentFilePath);
                    BusyMessage = "Validating version information...";
                    // Validate versions after the load has finished.
                    await ValidateDeploymentItemVersions(ct);
                    // The source cache is rebuilt only after validation has finished, so it shows
                    // the updated version status.
                    RefreshSourceCache();
                }
                finally
                {
                    EndBusyOperation();
                }
                return;
            }

            _logger.LogWarning("No saved deployment file or task to refresh from");
            await MessageBoxHelper.GetWarningMessageBox("Refresh", "No saved deployment file or task to refresh from. Use Save first, or Open a file.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged, with no dialog; the busy state is ended here too, in
            // addition to the inner finally blocks.
            _logger.LogInformation("Refresh cancelled by user");
            EndBusyOperation();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing deployment view");
            EndBusyOperation();
            // Any other failure is shown to the user with the exception message, after the busy
            // state ends.
            await MessageBoxHelper.GetErrorMessageBox("Refresh Failed", ex.Message)
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }
    /// <summary>
    /// The name serves the refresh and verify paths; the work is done entirely by
    /// CheckLatestVersionStatusAsync.
    /// </summary>
    private Task ValidateDeploymentItemVersions(CancellationToken cancellationToken) =>
        CheckLatestVersionStatusAsync(cancellationToken);
    /// <summary>
    /// An empty document, or no usable session, returns before any busy state starts; only the
    /// session case is logged.
    /// </summary>
    private async Task VerifyAsync()
    {
        if (OrderedItems.Count == 0)
        {
            return;
        }

        var vcs = _versionControlSessionService.CurrentVersionControlSession;
        if (vcs is null || !vcs.IsValid)
        {
            _logger.LogWarning("No valid VCS session for verification");
            return;
        }

        // Refresh, cache rebuild and banner update all share one busy operation and its
        // cancellation token.
        var ct = BeginBusyOperation("Verifying deployment items...");
        try
        {
            await ValidateDeploymentItemVersions(ct);
            RefreshSourceCache();
            // User explicitly re-ran verification — clear any prior dismissal and let the banner
            // reflect the fresh results.
            _validationBannerDismissed = false;
            UpdateValidationBanner();
            _logger.LogInformation("Deployment verification completed");
        }
        catch (OperationCanceledException)
        {
            // Cancellation and errors are only logged; in that case the dismissal flag and the
            // banner keep their earlier state.
            _logger.LogInformation("Verify cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during deployment verification");
        }
        finally
        {
            EndBusyOperation();
        }
    }
    /// <summary>
    /// Produces the per-item snapshot status. It downloads the pinned files, asks a
    /// DeploymentService to script the same components from a chosen database, and compares each
    /// pair of files.
    /// </summary>
    private async Task DatabaseSnapshotAsync()
    {
        var vcs = _versionControlSessionService.CurrentVersionControlSession;
        if (vcs is null || !vcs.IsValid)
        {
            _logger.LogWarning("No valid VCS session for database snapshot");
            return;
        }
        // The gate runs before the connection dialog, so a failed validation never asks for a
        // database.
        if (!await ValidateAndGateAsync("Database Snapshot"))
        {
            return;
        }

        // Open database connection dialog
        var dbViewModel = new DatabaseConnectionViewModel(_databaseService)
        {
            IsExecutionModeEnabled = false,
            ShowDisconnect = false,
            UsageMode = EldeTia.Foundation.UsageMode.Online
        };
        // The dialog is modal; the snapshot goes on only if it returns OK and a connected session.
        await _visualizerService.ShowDialog(dbViewModel);

        if (dbViewModel.DialogResult != Services.DialogResult.OK || dbViewModel.DatabaseSession is null)
        {
            return;
        }

        var databaseSession = dbViewModel.DatabaseSession;
        // The target is remembered for the summary log and for the placeholder text that
        // CompareWithDbSnapshotAsync shows for NEW items.
        _snapshotTargetDatabase = databaseSession.ConnectionSummary;
        var ct = BeginBusyOperation("Downloading versioned files...");
        try
        {
            // Create temp folder for snapshot
            CleanupSnapshotTempDirectory();
            // Each run uses a new folder named with a fixed prefix plus the first 8 hex characters
            // of a GUID in "N" format, which has no hyphens. The previous run's folder is deleted
            // first.
            _snapshotTempPath = Path.Combine(Path.GetTempPath(), "EldeTia_Snapshot_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(_snapshotTempPath);
            // Download versioned files
            var allScriptItems = await DownloadVersionedFilesAsync(vcs, ct);
            BusyMessage = "Comparing with database...";

            // Filter out non-database scripts (no @metadata tag = PowerShell, HTML, etc.)
            var scriptItems = new List<IScriptItem>();
            var skippedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in allScriptItems)
            {
                // A file counts as a database script only if it yields metadata. The rest are
                // recorded by full path, ignoring case, so the comparison loop can mark them N/A.
                var metadata = ScriptMetadataHelper.GetScriptMetadata(item.FilePath);
                if (metadata is not null)
                {
                    scriptItems.Add(item);
                }
                else
                {
                    skippedPaths.Add(item.FilePath);
                }
            }
            if (skippedPaths.Count > 0)
            {
                _logger.LogInformation("Skipped {Count} script(s) without valid metadata for snapshot", skippedPaths.Count);
            }
            // Generate scripts from database into a subdirectory of the snapshot temp folder.
            var snapshotOutputDir = Path.Combine(_snapshotTempPath, "snapshots");
            Directory.CreateDirectory(snapshotOutputDir);
            // Every snapshot run is given a new GUID as its run id.
            var snapshotRunId = Guid.NewGuid().ToString();
            List<DatabaseScriptItem> snapshots = null;

            // Generate all scripts from database snapshot.
            await Task.Run(() =>
            {
                // The factory is created with no providers, so whatever this DeploymentService
                // logs is discarded. Generation runs on the thread pool so the UI stays
                // responsive.
                var tempLoggerFactory = LoggerFactory.Create(_ => { });
                var logger = tempLoggerFactory.CreateLogger<DeploymentService>();
                var deploymentService = new DeploymentService(
                    _scriptService,
                    _eventAggregatorService,
                    _templateProvider,
                    logger);
                snapshots = deploymentService.GenerateScripts(
                    snapshotOutputDir, scriptItems, databaseSession,
                    snapshotRunId, null, ScriptMode.Snapshot, ct);
            }, ct);

            // Compare each script with its snapshot
            BusyMessage = "Comparing scripts...";

            // The counters only feed the summary log line.
            int matchCount = 0, changedCount = 0, newCount = 0, naCount = 0;

            // Every branch sets all three snapshot properties, so values from an earlier run are
            // always overwritten for each item.
            foreach (var proxy in OrderedItems)
            {
                var item = proxy.ProxiedObject;

                // Find matching script item — match by context suffix (OrderedItems paths are relative)
                var scriptItem = allScriptItems.FirstOrDefault(s =>
                    s.FilePath != null && s.Context != null &&
                    item.Path != null && item.Path.EndsWith(s.Context.Replace("\\", "/"), StringComparison.OrdinalIgnoreCase));

                // Matching is by suffix: for example, a context of "tables\Users.sql" becomes
                // "tables/Users.sql" and matches an item path "db/tables/Users.sql", ignoring
                // case. The first match wins, and the search covers skipped files too.
                var vcsFilePath = scriptItem?.FilePath;

                // No downloaded file → mark as N/A.
                if (vcsFilePath is null || !File.Exists(vcsFilePath))
                {
                    // With both paths null, CompareWithDbSnapshotAsync has nothing to open, and it
                    // also returns early on N/A.
                    proxy.SetProperty(SNAPSHOT_STATUS_PROPERTY, "N/A");
                    proxy.SetProperty(SNAPSHOT_VCS_FILE_PATH_PROPERTY, null);
                    proxy.SetProperty(SNAPSHOT_DB_FILE_PATH_PROPERTY, null);
                    naCount++;
                    continue;
                }

                // Script metadata was rejected — not a database-templated script.
                if (skippedPaths.Contains(vcsFilePath))
                {
                    proxy.SetProperty(SNAPSHOT_STATUS_PROPERTY, "N/A");
                    proxy.SetProperty(SNAPSHOT_VCS_FILE_PATH_PROPERTY, vcsFilePath);
                    proxy.SetProperty(SNAPSHOT_DB_FILE_PATH_PROPERTY, null);
                    naCount++;
                    continue;
                }

                // Metadata is read again from the downloaded file to decide whether it takes part
                // in the snapshot.
                var metadata = ScriptMetadataHelper.GetScriptMetadata(vcsFilePath);

                // Static, custom, or template-less files don't participate in the snapshot → N/A.
                if (metadata is null || metadata.Static || metadata.Custom || string.IsNullOrEmpty(metadata.Template))
                {
                    proxy.SetProperty(SNAPSHOT_STATUS_PROPERTY, "N/A");
                    proxy.SetProperty(SNAPSHOT_VCS_FILE_PATH_PROPERTY, vcsFilePath);
                    proxy.SetProperty(SNAPSHOT_DB_FILE_PATH_PROPERTY, null);
                    naCount++;
                    continue;
                }

                // A category set in metadata takes priority; otherwise it is derived from the
                // item's path.
                var category = metadata.Category ?? FileUtils.GetCategoryFromPath(item.Path ?? string.Empty);
                var fileName = Path.GetFileName(item.Path);

                // The generated script is matched by category and file name, both ignoring case. A
                // null snapshot list simply gives no match.
                var snapshot = snapshots?.FirstOrDefault(s =>
                    s.Component is not null &&
                    string.Equals(s.Component.Category, category, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.Component.FileName, fileName, StringComparison.OrdinalIgnoreCase));

                if (snapshot is null || snapshot.NotFound || snapshot.FilePath is null || !File.Exists(snapshot.FilePath))
                {
                    // A component that wasn't found or produced no file on disk counts as NEW. The
                    // database path is still stored when one exists.
                    proxy.SetProperty(SNAPSHOT_STATUS_PROPERTY, "NEW");
                    proxy.SetProperty(SNAPSHOT_VCS_FILE_PATH_PROPERTY, vcsFilePath);
                    proxy.SetProperty(SNAPSHOT_DB_FILE_PATH_PROPERTY, snapshot?.FilePath);
                    newCount++;
                    continue;
                }

                // Compare file contents.
                var vcsFileInfo = new FileInfo(vcsFilePath);
                var dbFileInfo = new FileInfo(snapshot.FilePath);
                var isEqual = await FileUtils.TextFilesAreEqualAsync(vcsFileInfo, dbFileInfo);
                // MATCH or CHANGED depends only on the result of TextFilesAreEqualAsync for the
                // two files.
                proxy.SetProperty(SNAPSHOT_STATUS_PROPERTY, isEqual ? "MATCH" : "CHANGED");
                proxy.SetProperty(SNAPSHOT_VCS_FILE_PATH_PROPERTY, vcsFilePath);
                proxy.SetProperty(SNAPSHOT_DB_FILE_PATH_PROPERTY, snapshot.FilePath);
                if (isEqual) matchCount++; else changedCount++;
            }
            // Flip flag and rebuild the source cache from the new snapshot values.
            HasSnapshotData = true;
            RefreshSourceCache();
            _logger.LogInformation(
                "Database snapshot completed against {Database}: {Match} match, {Changed} changed, {New} new, {NA} n/a",
                _snapshotTargetDatabase, matchCount, changedCount, newCount, naCount);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and errors are only logged; the temp folder created for this run stays
            // until the next cleanup.
            _logger.LogInformation("Database snapshot cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during database snapshot");
        }
        finally
        {
            EndBusyOperation();
        }
    }
    /// <summary>
    /// Opens a side-by-side diff for the selected item. It needs a finished snapshot and a status
    /// other than N/A, and returns quietly otherwise.
    /// </summary>
    private async Task CompareWithDbSnapshotAsync()
    {
        if (SelectedItem is null || !HasSnapshotData)
        {
            return;
        }

        var status = SelectedItem.GetProperty<string>(SNAPSHOT_STATUS_PROPERTY);
        if (string.IsNullOrEmpty(status) || status == "N/A")
        {
            return;
        }

        var vcsPath = SelectedItem.GetProperty<string>(SNAPSHOT_VCS_FILE_PATH_PROPERTY);
        var dbPath = SelectedItem.GetProperty<string>(SNAPSHOT_DB_FILE_PATH_PROPERTY);

        try
        {
            var fileName = Path.GetFileName(SelectedItem.ProxiedObject.Path);

            // Read VCS version
            string vcsContent;
            // Without the downloaded VCS file no diff opens; only a warning is logged.
            if (!string.IsNullOrEmpty(vcsPath) && File.Exists(vcsPath))
            {
                vcsContent = await File.ReadAllTextAsync(vcsPath);
            }
            else
            {
                _logger.LogWarning("VCS script file not found for snapshot diff: {Path}", vcsPath);
                return;
            }

            // Read DB snapshot version
            string dbContent;
            if (status == "NEW")
            {
                // A NEW item has no database script, so the right-hand side becomes a one-line SQL
                // comment naming the target, or the word "database" if none is stored.
                dbContent = $"-- Component does not exist in {_snapshotTargetDatabase ?? "database"}";
            }
            else if (!string.IsNullOrEmpty(dbPath) && File.Exists(dbPath))
            {
                dbContent = await File.ReadAllTextAsync(dbPath);
            }
            else
            {
                _logger.LogWarning("DB snapshot file not found for diff: {Path}", dbPath);
                return;
            }

            // The deployment version is on the left and the database version on the right, both
            // titled with the item's file name.
            var sideBySideVm = new SideBySideDiffViewModel(
                vcsContent,
                dbContent,
                $"Deployment: {fileName}",
                $"Database: {fileName}");

            var window = new Views.SideBySideDiffWindow { DataContext = sideBySideVm };
            // The diff window is modal and owned by the main window.
            await window.ShowDialog(WindowHelper.Instance.MainWindow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening snapshot diff for {Path}", SelectedItem.ProxiedObject.Path);
        }
    }
    private void CleanupSnapshotTempDirectory()
    {
        if (!string.IsNullOrEmpty(_snapshotTempPath) && Directory.Exists(_snapshotTempPath))
        {
            try
            {
                // A failed delete is logged at debug level only; the path is cleared anyway, so
                // that folder is not tried again.
                Directory.Delete(_snapshotTempPath, recursive: true);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to delete snapshot temp folder {Path}", _snapshotTempPath);
            }
        }
        _snapshotTempPath = null;
    }
    /// <summary>
    /// Cleans up the workspace temp directory.
    /// </summary>
    private void CleanupTempDirectory()
    {
        // Without a current workspace or its data directory there is nothing to delete.
        var containingDir = _workspaceService.Current?.ApplicationDataDirectory;
        if (string.IsNullOrEmpty(containingDir))
        {
            return;
        }

        var tempDir = Path.Combine(containingDir, "temp");
        if (Directory.Exists(tempDir))
        {
            try
            {
                // The whole "temp" subfolder under the workspace data directory is removed
                // recursively, and failures are only logged at debug level.
                Directory.Delete(tempDir, recursive: true);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to delete temp folder {Path}", tempDir);
            }
        }
    }
    private async Task WhatIfAsync()
    {
        // A dry run: the same core as deploying, but it is not allowed to commit.
        await RunDeploymentCoreAsync(canCommit: false);
    }
    private async Task ExportScriptAsync()
    {
        try
        {
            // The checks run in order: license, VCS session, validation gate, then the save
            // dialog. Any refusal ends the export without a message from this method.
            if (!await RequireUsableLicenseAsync("Script Export"))
            {
                return;
            }
            var vcs = _versionControlSessionService.CurrentVersionControlSession;
            if (vcs is null || !vcs.IsValid)
            {
                _logger.LogWarning("No valid VCS session for script export");
                return;
            }
            if (!await ValidateAndGateAsync("Export Script"))
            {
                return;
            }

            // Show save file dialog
            var topLevel = WindowHelper.Instance.MainWindow;
            var storageProvider = topLevel.StorageProvider;
            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Deployment Script",
                DefaultExtension = "sql",
                FileTypeChoices =
                [
                    new FilePickerFileType("SQL File")
                    {
                        Patterns = ["*.sql"]
                    }
                ],
                SuggestedFileName = "deployment.sql"
            });
            // If the save dialog is dismissed, nothing is downloaded or written.
            if (file is null)
            {
                return;
            }

            var ct = BeginBusyOperation("Downloading versioned files...");
            try
            {
                // Files are downloaded only once a target file has been chosen.
                var scriptItems = await DownloadVersionedFilesAsync(vcs, ct);
                BusyMessage = "Writing export file...";
                var outputPath = file.Path.LocalPath;
                // An existing file is overwritten, not appended to. Encoding.UTF8 makes the
                // StreamWriter write a byte-order mark.
                await using var writer = new StreamWriter(outputPath, false, System.Text.Encoding.UTF8);
                foreach (var item in scriptItems)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each file present on disk is written as a comment line with its context, its
                    // content, a GO separator and a blank line. Missing files are skipped without
                    // notice, yet the logged count includes them.
                    if (File.Exists(item.FilePath))
                    {
                        var content = await File.ReadAllTextAsync(item.FilePath, ct);
                        await writer.WriteLineAsync($"-- {item.Context}");
                        await writer.WriteLineAsync(content.AsMemory(), ct);
                        await writer.WriteLineAsync("GO");
                        await writer.WriteLineAsync();
                    }
                }
                _logger.LogInformation("Exported {Count} scripts to {Path}", scriptItems.Count, outputPath);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Export script cancelled by user");
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            // The outer handler covers the gates and the picker; any failure there or in writing
            // is only logged.
            _logger.LogError(ex, "Error exporting deployment script");
        }
    }
    /// <summary>
    /// Executes the deployment against the database.
    /// </summary>
    private async Task DeployAsync()
    {
        // Real deployment: the same core as WhatIfAsync, but allowed to commit.
        await RunDeploymentCoreAsync(canCommit: true);
    }
    public override async Task Initialize()
    {
        // Repeated calls after the first do nothing.
        if (IsInitialized)
        {
            return;
        }

        await base.Initialize();
        _logger.LogInformation("Initializing DeploymentViewModel");
        // Selection state starts at zero selected out of all items in the deployment source.
        _selectionStateService.UpdateSelection(0, _deploymentSource.Count);
    }
}
