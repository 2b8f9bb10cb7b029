/*
 * Builds and checks the deployment list. Items are added from pending commits or basket entries.
 * Selected or all items can be moved to their latest revisions. A deploy or what-if run downloads
 * each item's version to a temp folder and hands the scripts to a new log tab. Side-by-side diffs
 * can be opened against the latest revision or the workspace file. The add and update paths save
 * undo state first, then do their VCS and dependency work between BeginBusyOperation and
 * EndBusyOperation, logging OperationCanceledException as a user cancel. The compare paths share
 * ExtractVersionToTempAsync, which writes a version under a folder named after the VCS and a
 * version key.
 */
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Workspace;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.LicenseManager.Model;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using DiffPlex.Model;
using Microsoft.Extensions.Logging;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Client.Views;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Main ViewModel for the Deployment feature.
/// Manages deployment items with reordering, dependency validation, and database operations.
/// </summary>
public partial class DeploymentViewModel
    : TabControlViewModelBase, ISelectionProvider
{
    /// <summary>
    /// Returns the first 7 characters of a SHA1 for display.
    /// </summary>
    private static string ShortSha(string? sha) =>
        string.IsNullOrEmpty(sha) ? "?" : sha.Length > 7 ? sha[..7] : sha;

    /// <summary>
    /// Validates whether a version string is a plausible identifier for the given VCS type.
    /// TFVC changesets are pure integers; Git SHAs are hex strings of at least 7 characters.
    /// Values like "Latest" or "Custom" are display placeholders and are not valid commit IDs.
    /// </summary>
    private static bool IsPlausibleVersion(string value, VersionControlSystem vcs)
    {
        // Null, empty or whitespace-only input is rejected before any VCS-specific rule runs.
        if (string.IsNullOrWhiteSpace(value)) return false;

        // For TFVC the value must parse as an int greater than zero, so "1234" passes while "0",
        // "-5" and "abc" fail.
        if (vcs == VersionControlSystem.Tfvc)
            return int.TryParse(value, out var cs) && cs > 0;

        // Git: must be at least 7 chars and look like a hex SHA or short SHA
        if (value.Length < 7) return false;
        // Every character must be a hex digit in either case, and there is no upper length limit.
        // A 40-character SHA passes, "abc123g" fails on 'g', and "1234567" passes as hex.
        foreach (var c in value)
            if (!System.Uri.IsHexDigit(c)) return false;

        return true;
    }

    /// <summary>
    /// Adds deployment items from commit records returned by GetPendingCommitChangesAsync.
    /// Each commit's SHA is used as the version; all .sql files are included regardless of category.
    /// </summary>
    public async Task AddItemsFromCommittedFilesAsync(IReadOnlyList<CommitRecord> commits)
    {
        // The log reads commits.Count before the empty check.
        _logger?.LogInformation("AddItemsFromCommittedFiles: {CommitCount} commits received", commits.Count);
        // An empty list returns before SaveStateForUndo, so nothing is added to undo and no busy
        // state starts.
        if (commits.Count == 0)
        {
            return;
        }

        // The undo snapshot is taken before the loop, because the loop below can change existing
        // items in place as well as add new ones.
        SaveStateForUndo();
        // Runs before _allowedPaths is logged and before IsCloaked and IsAllowedPath are used in
        // the loop below.
        InitializeWorkspacePaths();

        _logger?.LogInformation("AddItemsFromCommittedFiles: AllowedPaths={AllowedPaths}", string.Join("; ", _allowedPaths));

        // Collect SHAs already in the deployment so we can skip re-adding the exact same commit pointer.
        var existingVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The set ignores case, so "ABC1234" and "abc1234" count as one version. Items with a null
        // or blank Version contribute nothing.
        foreach (var e in OrderedItems)
        {
            var v = e.ProxiedObject?.Version;
            if (!string.IsNullOrWhiteSpace(v))
                existingVersions.Add(v);
        }
        _logger?.LogInformation("AddItemsFromCommittedFiles: {ExistingCount} existing versions in deployment", existingVersions.Count);

        // All changed files from pending commits are added without category filtering
        var newItems = new List<DynamicProxy<DeploymentItem>>();

        foreach (var record in commits)
        {
            // A commit whose SHA already appears as any item's Version is skipped as a whole,
            // including all of its files.
            if (existingVersions.Contains(record.Sha))
            {
                _logger?.LogInformation("AddItemsFromCommittedFiles: Skipping commit {Sha} — already in deployment", ShortSha(record.Sha));
                continue;
            }

            // A null FilePaths skips the commit with a log entry; an empty list simply adds
            // nothing.
            if (record.FilePaths == null)
            {
                _logger?.LogInformation("AddItemsFromCommittedFiles: Commit {Sha} has null FilePaths", ShortSha(record.Sha));
                continue;
            }

            _logger?.LogInformation("AddItemsFromCommittedFiles: Processing commit {Sha} with {FileCount} files", ShortSha(record.Sha), record.FilePaths.Count);

            foreach (var rawFilePath in record.FilePaths)
            {
                // Null or empty entries are dropped without a log entry.
                if (string.IsNullOrEmpty(rawFilePath))
                {
                    continue;
                }

                // The suffix check ignores case, so "Orders.SQL" is kept while "Orders.sql.bak"
                // and "README.md" are dropped.
                if (!rawFilePath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                {
                    _logger?.LogInformation("Excluded from deployment: '{Path}' — only .sql files are added from commits.", rawFilePath);
                    continue;
                }

                // Normalising to forward slashes lets the "$/" test and the cloak, filter and
                // path-match checks work on one separator form. For example,
                // "db\Tables\Orders.sql" becomes "db/Tables/Orders.sql".
                var path = rawFilePath.Replace("\\", "/");

                // For TFVC, local-disk paths (e.g. D:/ws/project/file.sql) must be converted to
                // server paths ($/..) before use. This happens when GetPendingCommitChangesAsync
                // falls back to command-line commit parsing which returns local workspace paths.
                var vcs = _versionControlSessionService.CurrentVersionControlSession;
                // Runs only for a TFVC session and a path that is not already a server path. A
                // relative path is first joined to LocalWorkspacePath to give a full local path
                // for the lookup.
                if (vcs is {VersionControlSystem: VersionControlSystem.Tfvc} && !path.StartsWith("$/"))
                {
                    try
                    {
                        var localFullPath = System.IO.Path.IsPathRooted(path)
                            ? path
                            : System.IO.Path.Combine(vcs.LocalWorkspacePath, path);
                        var serverPath = vcs.GetRemoteItemForLocalItem(localFullPath);
                        // The lookup result is used only when it is non-blank and starts with
                        // "$/"; otherwise the local path is kept unchanged.
                        if (!string.IsNullOrWhiteSpace(serverPath) && serverPath.StartsWith("$/"))
                        {
                            path = serverPath.Replace("\\", "/");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed conversion does not drop the file: the unconverted path
                        // continues through the cloak and path-filter checks below.
                        _logger?.LogWarning(ex, "Could not convert TFVC local path '{Path}' to server path; storing as-is", path);
                    }
                }

                // The cloak test runs before the allowed-path filter, and both see the path as
                // converted above.
                if (IsCloaked(path))
                {
                    _logger?.LogInformation("Excluded from deployment: '{Path}' — path is cloaked by workspace settings.", path);
                    continue;
                }

                if (!IsAllowedPath(path))
                {
                    _logger?.LogInformation(
                        "Excluded from deployment: '{Path}' — outside the workspace path filters. Configured paths: [{AllowedPaths}]. Add a matching entry under Workspace Settings → Paths & Filters if this file should be tracked.",
                        path, string.Join("; ", _allowedPaths));
                    continue;
                }

                // If the file is already in the deployment update its version/metadata in place.
                var existing = OrderedItems.FirstOrDefault(d => d.ProxiedObject?.Path?
                    .Equals(path, StringComparison.OrdinalIgnoreCase) == true);

                // A path already in OrderedItems (matched ignoring case) is updated to this commit
                // instead of getting a second item. Commits are processed in list order, so a
                // later commit touching the same file overwrites the values from an earlier one.
                if (existing != null)
                {
                    // Version and LatestVersion both get this SHA, and IsLatestVersion and
                    // IsOnHead are set true. ValidStatus is reset to UNKNOWN here, while new items
                    // below start as VALID.
                    existing.ProxiedObject.Version = record.Sha;
                    existing.ProxiedObject.CheckinDateTime = record.Timestamp;
                    existing.ProxiedObject.LatestVersion = record.Sha;
                    existing.ProxiedObject.IsLatestVersion = true;
                    existing.ProxiedObject.LatestChangeDate = record.Timestamp;
                    existing.ProxiedObject.IsOnHead = true;
                    existing.ProxiedObject.ValidStatus = Common.ValidStatus.UNKNOWN;
                    // Each assigned property is announced on the proxy so bound views refresh, and
                    // ShortVersion is announced alongside Version.
                    existing.RaisePropertyChanged(nameof(existing.ProxiedObject.Version));
                    existing.RaisePropertyChanged(nameof(existing.ProxiedObject.ShortVersion));
                    existing.RaisePropertyChanged(nameof(existing.ProxiedObject.CheckinDateTime));
                    existing.RaisePropertyChanged(nameof(existing.ProxiedObject.LatestVersion));
                    existing.RaisePropertyChanged(nameof(existing.ProxiedObject.IsLatestVersion));
                    existing.RaisePropertyChanged(nameof(existing.ProxiedObject.LatestChangeDate));
                    existing.RaisePropertyChanged(nameof(existing.ProxiedObject.IsOnHead));
                    existing.RaisePropertyChanged(nameof(existing.ProxiedObject.ValidStatus));
                    // Basket properties are reapplied from the item's stored Category and
                    // FileName, with null values passed as empty strings.
                    SetBasketProperties(existing,
                        existing.ProxiedObject.Category ?? string.Empty,
                        existing.ProxiedObject.FileName ?? string.Empty);
                    continue;
                }

                // Category and file name come from the basket service's parsing of the normalised
                // path.
                var category = _basketService.GetCategoryFromPath(path);
                var fileName = _basketService.GetFileNameFromPath(path);

                // New items start at Weight int.MinValue. They enter OrderedItems only later,
                // after ApplyDeploymentDependencies has run on them and InsertItemsByWeight places
                // them.
                var deploymentItem = new DynamicProxy<DeploymentItem>(new DeploymentItem
                {
                    Path = path,
                    Version = record.Sha,
                    CheckinDateTime = record.Timestamp,
                    Category = category,
                    FileName = fileName,
                    IsOnHead = true,
                    ValidStatus = Common.ValidStatus.VALID,
                    Weight = int.MinValue
                });

                SetBasketProperties(deploymentItem, category, fileName);
                newItems.Add(deploymentItem);
            }
        }

        // The busy state starts only after all items are built, and its token is passed to the
        // dependency step and the latest-version check. EndBusyOperation in the finally block ends
        // it on success, cancel or error.
        var cancellationToken = BeginBusyOperation("Adding items from commits...");
        try
        {
            // Dependencies and insertion run only for new items. The cache refresh and
            // latest-version check still run when the loop only updated existing items or changed
            // nothing.
            if (newItems.Count > 0)
            {
                ApplyDeploymentDependencies(newItems, cancellationToken);
                InsertItemsByWeight(newItems);
            }
            RefreshSourceCache();
            // Always run latest-version analysis regardless of Paths & Filters.
            await CheckLatestVersionStatusAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancel, items already inserted and existing items already updated stay as they
            // are. If cancel happens during ApplyDeploymentDependencies, nothing new is inserted.
            _logger?.LogInformation("AddItemsFromCommittedFiles cancelled by user");
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Adds deployment items from basket items and checks against latest version if repository exists
    /// </summary>
    public async Task AddItemsFromBasketAsync(IEnumerable<BasketItem> basketItems)
    {
        // Unlike the commit path, there is no early return on empty input, so an undo snapshot is
        // saved even when nothing is added.
        SaveStateForUndo();
        InitializeWorkspacePaths();

        var newItems = new List<DynamicProxy<DeploymentItem>>();
        // When there is no workspace or configuration, ComponentPath falls back to "components".
        var componentPath = _workspaceService.Current?.WorkspaceConfiguration?.ComponentPath ?? "components";

        // Create deployment items
        foreach (var basketItem in basketItems)
        {
            // The path is built as component path, category and file name with forward slashes.
            // For example, category "Tables" and file "Orders.sql" give
            // "components/Tables/Orders.sql".
            var path = Path.Combine(componentPath, basketItem.Category, basketItem.FileName)
                .Replace("\\", "/");
            // Cloaked paths are skipped silently; basket items get no allowed-path filter check.
            if (IsCloaked(path))
            {
                continue;
            }
            // Only paths not already present (ignoring case) are added, and existing items are
            // left untouched. New items get no Version, CheckinDateTime or IsOnHead here.
            if (OrderedItems.FirstOrDefault(x => x.ProxiedObject?.Path?.Equals(path, StringComparison.OrdinalIgnoreCase) == true) == null)
            {
                var deploymentItem = new DynamicProxy<DeploymentItem>(new DeploymentItem
                {
                    Path = path,
                    Category = basketItem.Category,
                    FileName = basketItem.FileName,
                    ValidStatus = Common.ValidStatus.VALID,
                    Weight = int.MinValue
                });
                SetBasketProperties(deploymentItem, basketItem.Category, basketItem.FileName);
                newItems.Add(deploymentItem);
            }
        }

        // ApplyDeploymentDependencies and InsertItemsByWeight are called even when newItems is
        // empty.
        var cancellationToken = BeginBusyOperation("Adding items from basket...");
        try
        {
            ApplyDeploymentDependencies(newItems, cancellationToken);
            InsertItemsByWeight(newItems);

            // Check latest version only if repository exists
            var vcs = _versionControlSessionService.CurrentVersionControlSession;
            // The latest-version check needs a valid session. Here RefreshSourceCache runs after
            // that check, the reverse of the order in the commit path.
            if (vcs is {IsValid: true})
            {
                await CheckLatestVersionStatusAsync(cancellationToken);
            }

            RefreshSourceCache();
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("AddItemsFromBasket cancelled by user");
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Maps VersionControlSessionValidState Status values to display text.
    /// </summary>
    private static string MapValidStatusToDisplayText(string statusValue)
    {
        // The four known values map to their upper-case form. Any other value is upper-cased
        // invariantly, so "Pending" becomes "PENDING".
        return statusValue switch
        {
            "Valid" => "VALID",
            "Invalid" => "INVALID",
            "Unknown" => "UNKNOWN",
            "Warning" => "WARNING",
            _ => statusValue.ToUpperInvariant()
        };
    }

    private async Task UpdateToLatestAsync()
    {
        // Only the current selection is refreshed; with no selection the method returns before
        // starting a busy state.
        var selectedItems = GetSelectedItems();
        if (selectedItems.Count == 0)
        {
            return;
        }

        var cancellationToken = BeginBusyOperation("Updating to latest version...");
        try
        {
            // Empty paths are dropped. Distinct uses default ordinal equality, so "a/X.sql" and
            // "a/x.sql" are both kept.
            var pathList = selectedItems
                .Select(d => d.ProxiedObject.Path ?? string.Empty)
                .Where(p => p.Length > 0)
                .Distinct()
                .ToList();
            await ApplyLatestRevisionDetails(pathList, cancellationToken);
            RefreshSourceCache();
            // Clearing the dismissed flag before UpdateValidationBanner lets the banner show again
            // after the update, even if the user closed it earlier.
            _validationBannerDismissed = false;
            UpdateValidationBanner();
            _logger?.LogInformation("Updated {Count} items to latest version", pathList.Count);
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("Update to latest cancelled by user");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error updating to latest");
            // Other errors are logged and shown in a modal box over the main window.
            // EndBusyOperation runs in the finally block, only after that box is closed.
            await MessageBoxHelper.GetErrorMessageBox("Update to Latest Failed", ex.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Same flow as UpdateToLatestAsync, but over every item in OrderedItems instead of the
    /// selection.
    /// </summary>
    private async Task UpdateAllToLatestAsync()
    {
        if (OrderedItems.Count == 0)
        {
            return;
        }

        var cancellationToken = BeginBusyOperation("Updating all items to latest version...");
        try
        {
            var pathList = OrderedItems
                .Select(d => d.ProxiedObject.Path ?? string.Empty)
                .Where(p => p.Length > 0)
                .Distinct()
                .ToList();
            await ApplyLatestRevisionDetails(pathList, cancellationToken);
            RefreshSourceCache();
            _validationBannerDismissed = false;
            UpdateValidationBanner();
            _logger?.LogInformation("Updated all {Count} items to latest version", pathList.Count);
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("Update all to latest cancelled by user");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error updating all to latest");
            await MessageBoxHelper.GetErrorMessageBox("Update to Latest Failed", ex.Message).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// The gates run in order: usable license, valid VCS session, validation gate, and database
    /// dialog. Then come the download, the script count check, opening the log tab, and starting
    /// the run. Any failed gate returns without further action here.
    /// </summary>
    private async Task RunDeploymentCoreAsync(bool canCommit)
    {
        try
        {
            if (!await RequireUsableLicenseAsync("Deployment"))
                return;

            var vcs = _versionControlSessionService.CurrentVersionControlSession;

            if (vcs is not {IsValid: true})
            {
                _logger?.LogWarning("No valid VCS session for deployment");
                return;
            }

            // canCommit false means a what-if run; the label is passed to the validation gate and
            // used in the logs.
            var actionName = canCommit ? "Deploy" : "What If";
            if (!await ValidateAndGateAsync(actionName))
                return;

            // Prompt for database session configuration.
            var dbViewModel = new DatabaseConnectionViewModel(_databaseService)
            {
                IsExecutionModeEnabled  = canCommit,
                IsReversalModeEnabled   = canCommit && !string.IsNullOrWhiteSpace(_workspaceService.Current?.WorkspaceConfiguration?.ReversalPath),
                ShowDisconnect          = false,
                UsageMode               = EldeTia.Foundation.UsageMode.Deployment
            };

            // Execution mode is offered only for a real deploy. Reversal mode is offered only when
            // deploying and the workspace has a non-blank ReversalPath. The dialog must end with
            // OK and a non-null session to continue.
            await _visualizerService.ShowDialog(dbViewModel);
            if (dbViewModel.DialogResult != EldeTia.Client.Services.DialogResult.OK || dbViewModel.DatabaseSession == null)
                return;

            // A what-if run always uses CommitMode.BeginTransaction whatever the dialog holds. The
            // reversal mode is taken from the dialog in both cases.
            var commitMode = canCommit ? dbViewModel.SelectedExecutionMode : Foundation.Database.CommitMode.BeginTransaction;
            var reversalMode = dbViewModel.SelectedReversalMode;

            // The busy state covers only the download. The finally block ends it before the log
            // tab opens, so the deployment run itself happens outside it.
            var cancellationToken = BeginBusyOperation("Downloading versioned files...");
            List<IScriptItem> scriptItems;
            try
            {
                scriptItems = await DownloadVersionedFilesAsync(vcs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger?.LogInformation("{Action} cancelled by user during file download", actionName);
                return;
            }
            finally
            {
                EndBusyOperation();
            }

            // The download adds one script per item in OrderedItems order; if the counts differ,
            // the run stops with an error log.
            if (scriptItems.Count != OrderedItems.Count)
            {
                _logger?.LogError("Expected {Expected} scripts but got {Actual}", OrderedItems.Count, scriptItems.Count);
                return;
            }

            var deploymentLog = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();
            // The open-tab event is published on the UI thread, which the tab control handling it
            // runs on.
            await Dispatcher.UIThread.InvokeAsync(() => _eventAggregatorService.PublishOnCurrentThread(new OpenTabViewModelEvent(deploymentLog)));

            var workspace = _workspaceService.Current;
            // The deployment task is started and not awaited. The method returns at once, and
            // exceptions from that run do not reach the catch blocks below.
            _ = deploymentLog.RunDeploymentAsync(Title, scriptItems, commitMode, reversalMode, dbViewModel.DatabaseSession, workspace);
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("Deployment cancelled by user (canCommit={CanCommit})", canCommit);
        }
        catch (Exception ex)
        {
            // Errors here are only logged, with no message box, unlike the update-to-latest
            // methods.
            _logger?.LogError(ex, "Error during deployment (canCommit={CanCommit})", canCommit);
        }
    }

    /// <summary>
    /// Downloads all deployment items to the temp directory and returns them as IScriptItem instances.
    /// </summary>
    private async Task<List<IScriptItem>> DownloadVersionedFilesAsync(IVersionControlSession vcs, CancellationToken cancellationToken)
    {
        // Throws when there is no project directory, even though files are written under the
        // application data directory. RunDeploymentCoreAsync's general catch logs the exception.
        if (string.IsNullOrEmpty(_workspaceService.Current?.ProjectDirectory?.FullName))
            throw new InvalidOperationException("No workspace directory available");

        var scripts = new List<IScriptItem>();
        foreach (var item in OrderedItems)
        {
            // Cancellation is checked before each item. A cancel stops the rest of the list, and
            // files already written stay on disk.
            cancellationToken.ThrowIfCancellationRequested();

            var deploymentItem = item.ProxiedObject;
            var downloadPath = GetDownloadPath(item);

            // A null Version or Path is passed to the session as an empty string.
            await vcs.WriteVersionControlEntry(
                deploymentItem.Version ?? string.Empty,
                deploymentItem.Path ?? string.Empty,
                downloadPath, cancellationToken);

            var fileInfo = new FileInfo(downloadPath);
            // Context is the parent folder name plus the file name. For example,
            // ".../Tables/Orders.sql" gives "Tables/Orders.sql".
            scripts.Add(new ScriptItem
            {
                FilePath = fileInfo.FullName,
                Context = fileInfo.Directory != null ? $"{fileInfo.Directory.Name}/{fileInfo.Name}" : fileInfo.Name
            });
        }

        return scripts;
    }

    /// <summary>
    /// Computes the temp download path for a deployment item.
    /// </summary>
    private string GetDownloadPath(DynamicProxy<DeploymentItem> item)
    {
        // ShortVersion is used as the folder name when it is set; otherwise the full Version is
        // used.
        var versionForPath = string.IsNullOrWhiteSpace(item.ProxiedObject.ShortVersion)
            ? item.ProxiedObject.Version
            : item.ProxiedObject.ShortVersion;
        // The root is the application data directory, or the system temp folder, followed by
        // "temp/deployment/<version>". A null version leaves the version folder empty.
        var downloadPath = Path.Combine(_workspaceService.Current?.ApplicationDataDirectory ?? Path.GetTempPath(), "temp", "deployment", versionForPath ?? string.Empty);

        // Splitting on '/' drops empty segments. For example, version "abc1234" and path
        // "components/Tables/Orders.sql" give
        // <root>/temp/deployment/abc1234/components/Tables/Orders.sql.
        var pathSegments = item.ProxiedObject?.Path?.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The whole item path is kept under the version folder, so items at the same version that
        // differ in any folder get separate files.
        if (pathSegments is {Length: > 1})
        {
            downloadPath = Path.Join(downloadPath, Path.Combine(pathSegments));
        }
        else if (pathSegments is {Length: 1})
        {
            // A single-segment path places the file directly in the version folder.
            downloadPath = Path.Combine(downloadPath, pathSegments[0]);
        }

        // A null or segment-free path returns the version folder path itself.
        return downloadPath;
    }

    private async Task<string?> ExtractVersionToTempAsync(string version, string itemPath, CancellationToken ct)
    {
        // Returns null when there is no session or no project directory; callers treat null as a
        // failed extraction.
        var vcs = _versionControlSessionService.CurrentVersionControlSession;
        if (vcs is null) return null;

        // Temp path includes the VCS name and the version key so that two different
        // VCS backends never share a cache entry.
        var workspacePath = _workspaceService.Current?.ProjectDirectory?.FullName;
        if (string.IsNullOrEmpty(workspacePath)) return null;
        // The VCS enum name is lower-cased for the folder, so Tfvc becomes "tfvc".
        var vcsName = vcs.VersionControlSystem.ToString().ToLowerInvariant();
        // TFVC changeset is a plain integer — short and unique, no truncation needed.
        // Git SHAs are 40-char hex strings; use the first 7 chars (standard short-SHA, same as `git log --abbrev-commit`).
        var versionKey = version;
        // Every non-TFVC version longer than 7 characters is cut to its first 7. A TFVC changeset
        // such as "1234" is kept whole.
        if (vcs.VersionControlSystem != VersionControlSystem.Tfvc && versionKey.Length > 7)
        {
            versionKey = versionKey[..7];
        }

        // Mirror the source repo's directory structure under the cache root.
        // GetRelativePathFromRemotePath converts the remote path to the local equivalent
        // so the temp file path matches what a local workspace checkout would produce.
        var relativePath = vcs.GetRelativePathFromRemotePath(itemPath);
        var cacheRoot = _workspaceService.Current?.ApplicationDataDirectory ?? Path.GetTempPath();
        // For example, a Git version gives <root>/temp/git/abc1234/<relative path>. Using this
        // root keeps compare extracts apart from the "temp/deployment" download folder.
        var filePath = Path.Combine(cacheRoot, "temp", vcsName, versionKey, relativePath ?? string.Empty);

        // The full version goes to the session; only the folder name uses the shortened key. Each
        // call writes the entry again without checking whether the file already exists.
        await vcs.WriteVersionControlEntry(version, itemPath, filePath, ct);
        return filePath;
    }

    private async Task CompareWithLatestAsync()
    {
        if (SelectedItem == null)
            return;

        var item = SelectedItem.ProxiedObject;

        // Returns when the item is already at latest or no latest version is known, and so has
        // nothing to compare.
        if (item.IsLatestVersion || string.IsNullOrEmpty(item.LatestVersion))
        {
            return;
        }

        var vcs = _versionControlSessionService.CurrentVersionControlSession;
        if (vcs is not {IsValid: true})
        {
            return;
        }

        var ct = BeginBusyOperation("Loading versions for comparison...");
        try
        {
            // The two versions are extracted one after the other with the same token.
            var srcPath = await ExtractVersionToTempAsync(item.Version ?? string.Empty, item.Path ?? string.Empty, ct);
            var tgtPath = await ExtractVersionToTempAsync(item.LatestVersion ?? string.Empty, item.Path ?? string.Empty, ct);

            // A null path or a missing file for either version logs a warning and shows no dialog.
            if (srcPath == null || tgtPath == null
                || !File.Exists(srcPath) || !File.Exists(tgtPath))
            {
                _logger?.LogWarning("Could not extract one or both versions for comparison: {Path}", item.Path);
                return;
            }

            var srcContent = await File.ReadAllTextAsync(srcPath, ct);
            var tgtContent = await File.ReadAllTextAsync(tgtPath, ct);

            var fileName = Path.GetFileName(item.Path) ?? string.Empty;
            var latestVersion = item.LatestVersion ?? string.Empty;
            // The right label shows at most the first 7 characters of the latest version; the left
            // label uses the item's ShortVersion.
            var latestShort = latestVersion.Length > 7 ? latestVersion[..7] : latestVersion;
            // Side-by-side view: deployed version on the left, latest on the right
            var vm = new SideBySideDiffViewModel(
                srcContent,
                tgtContent,
                "Version " + item.ShortVersion + ": " + fileName,
                "Latest " + latestShort + ": " + fileName);

            // The busy state ends before the modal diff opens. The finally block calls
            // EndBusyOperation again once the dialog closes.
            EndBusyOperation();
            await new SideBySideDiffWindow { DataContext = vm }
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("CompareWithLatest cancelled by user");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "CompareWithLatest error for {Path}", item.Path);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Unlike the latest-version compare, this one has no IsLatestVersion check; it only needs a
    /// selection and a valid session.
    /// </summary>
    private async Task CompareWithWorkspaceAsync()
    {
        if (SelectedItem == null)
            return;

        var item = SelectedItem.ProxiedObject;
        var vcs = _versionControlSessionService.CurrentVersionControlSession;
        if (vcs is not {IsValid: true})
            return;

        var ct = BeginBusyOperation("Loading version for comparison...");
        try
        {
            var tempSourcePath = await ExtractVersionToTempAsync(item.Version ?? string.Empty, item.Path ?? string.Empty, ct);

            if (tempSourcePath == null || !File.Exists(tempSourcePath))
            {
                _logger?.LogWarning("Could not extract version for comparison: {Path}", item.Path);
                return;
            }

            // For Git all items are project-relative — convert directly. For TFVC use the session map.
            string localPath;
            // A path not starting with "$/" is joined under the project directory with OS
            // separators. For example, "components/Tables/Orders.sql" becomes
            // <project>\components\Tables\Orders.sql on Windows. A "$/" server path is mapped
            // through the session instead.
            if (!string.IsNullOrEmpty(item.Path) && !item.Path.StartsWith("$/"))
            {
                localPath = System.IO.Path.Combine(
                    _workspaceService.RequireCurrent.ProjectDirectory.FullName,
                    item.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
            }
            else
            {
                localPath = vcs.GetLocalItemForRemoteItem(item.Path ?? string.Empty);
            }
            // If the mapped workspace file is missing, a warning is logged and no diff is shown.
            if (!File.Exists(localPath))
            {
                _logger?.LogWarning("Workspace file not found: {Path}", localPath);
                return;
            }

            var deployedContent = await File.ReadAllTextAsync(tempSourcePath, ct);
            var workspaceContent = await File.ReadAllTextAsync(localPath, ct);

            var fileName = Path.GetFileName(item.Path);
            // Version on the left, workspace on the right
            var vm = new SideBySideDiffViewModel(
                deployedContent,
                workspaceContent,
                "Version " + item.ShortVersion + ": " + fileName,
                "Workspace: " + fileName,
                null,
                localPath);

            // The diff receives localPath as its last constructor argument. The busy state ends
            // before the modal opens, as in CompareWithLatestAsync.
            EndBusyOperation();
            await new SideBySideDiffWindow { DataContext = vm }
                .ShowDialog(WindowHelper.Instance.MainWindow);
        }
        catch (OperationCanceledException)
        {
            _logger?.LogInformation("CompareWithWorkspace cancelled by user");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "CompareWithWorkspace error for {Path}", item.Path);
        }
        finally
        {
            EndBusyOperation();
        }
    }
}
