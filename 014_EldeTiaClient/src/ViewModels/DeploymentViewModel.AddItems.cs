/*
 * Adds SQL deployment items to the ordered deployment list from the basket, a file picker, or
 * version-control queries chosen in a dialog, and gives them template-driven weights and
 * dependency scripts. AddComponentsAsync shows the dialog, saves undo state, rebuilds the path
 * lists through InitializeWorkspacePaths and dispatches to the chosen method. The basket and
 * file-system paths drop cloaked files, try a versioned add through the VCS session, and otherwise
 * build unversioned items, run ApplyDeploymentDependencies and insert them by weight.
 * _cloakedPaths, _allowedPaths and _weightedPaths are shared state that InitializeWorkspacePaths
 * must fill before IsCloaked, IsAllowedPath or the path-weight fallback read them. Each
 * BeginBusyOperation call that runs is matched by EndBusyOperation in a finally block.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common;
using EldeTia.Common.Workspace;
using EldeTia.Database;
using EldeTia.Foundation;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Repository;
using EldeTia.Templates.Services;
using EldeTia.VersionControl.Interfaces;
using FluentResults;
using Microsoft.Extensions.Logging;
using MsBox.Avalonia;
using ReactiveUI;
using System.Reactive.Subjects;

namespace EldeTia.Client.ViewModels;

public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
{
    /// <summary>
    /// Applies deployment dependency scripts based on deployment.json and template configuration.
    /// Derives the VCS remote base path from the current workspace to correctly locate scripts.
    /// </summary>
    private void ApplyDeploymentDependencies(List<DynamicProxy<DeploymentItem>> deploymentItems, CancellationToken cancellationToken)
    {
        // Track paths of existing items to avoid adding duplicate dependency scripts
        var existingPaths = new HashSet<string>(
            deploymentItems.Select(s => s.ProxiedObject.Path ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);

        // Derive the VCS remote base path using multiple strategies:
        // 1. From incoming items (preferred — already have full remote paths)
        // 2. From existing OrderedItems (fallback)
        // 3. From workspace VCS settings
        var workspace = _workspaceService.Current;
        // Without a current workspace nothing is changed: items get no weights, templates or
        // dependency scripts.
        if (workspace == null) return;

        var vcsBasePath = string.Empty;
        // vcsBasePath stays empty unless a TFS session yields a base, and then every dependency
        // script keeps its relative path.
        var vcsSession = _versionControlSessionService.CurrentVersionControlSession;

        if (vcsSession != null && vcsSession.IsValid && vcsSession.VersionControlSystem == VersionControlSystem.TFS)
        {
            // The component folder name is used only to find where the repository base ends inside
            // a remote path.
            var componentPath = workspace.WorkspaceConfiguration?.ComponentPath ?? "components";
            // Strategy 1: sample from incoming items
            var sampleRemote = deploymentItems.Select(d => d.ProxiedObject.Path)
                .FirstOrDefault(p => !string.IsNullOrEmpty(p) && p.StartsWith("$/"));

            // Strategy 2: fallback to existing ordered items
            sampleRemote ??= OrderedItems.Select(d => d.ProxiedObject.Path)
                .FirstOrDefault(p => !string.IsNullOrEmpty(p) && p.StartsWith("$/"));

            // When neither list holds a "$/" path, the whole search falls through to strategy 3.
            if (sampleRemote != null)
            {
                // Look for the component path within the remote item path
                var componentIndex = sampleRemote.IndexOf($"/{componentPath}/", StringComparison.OrdinalIgnoreCase);
                // Markers are tried in order: "/components/", then "/components" without a
                // trailing slash, then "/templates/", then "/scripts/"; the first hit wins.
                if (componentIndex < 0)
                {
                    componentIndex = sampleRemote.IndexOf($"/{componentPath}", StringComparison.OrdinalIgnoreCase);
                }
                if (componentIndex < 0)
                {
                    // Also try /templates/ and /scripts/ as base path indicators
                    componentIndex = sampleRemote.IndexOf("/templates/", StringComparison.OrdinalIgnoreCase);
                }
                if (componentIndex < 0)
                {
                    componentIndex = sampleRemote.IndexOf("/scripts/", StringComparison.OrdinalIgnoreCase);
                }
                // Only a positive index is used, so a marker at position 0 leaves the base empty.
                // Example: "$/Project/components/Lib/File.sql" finds "/components/" at index 9, so
                // vcsBasePath becomes "$/Project".
                if (componentIndex > 0)
                {
                    vcsBasePath = sampleRemote.Substring(0, componentIndex);
                }
            }

            // Strategy 3: derive from workspace VCS settings
            if (string.IsNullOrEmpty(vcsBasePath))
            {
                try
                {
                    // The project directory is preferred; the session's local workspace path is
                    // used only when the workspace has none.
                    var localRoot = workspace.ProjectDirectory?.FullName ?? vcsSession.LocalWorkspacePath;
                    var remoteRoot = vcsSession.GetRemoteItemForLocalItem(localRoot);
                    if (!string.IsNullOrEmpty(remoteRoot))
                    {
                        // A trailing slash is removed, e.g. "$/Project/" becomes "$/Project", to
                        // keep the join with script paths uniform.
                        vcsBasePath = remoteRoot.TrimEnd('/');
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged at debug level only; vcsBasePath stays empty and scripts
                    // fall back to relative paths.
                    _logger.LogDebug(ex, "Could not derive VCS base path from workspace root");
                }
            }
        }

        // The loop runs over a ToArray snapshot because script items are appended to
        // deploymentItems inside it; adding to a List while enumerating it directly throws
        // InvalidOperationException. Appended scripts are marked Triggered, so they would be
        // skipped anyway.
        foreach (var deploymentItem in deploymentItems.ToArray())
        {
            // Cancellation stops the loop without throwing; items already visited keep their new
            // weights and the caller still goes on to insert the list.
            if (cancellationToken.IsCancellationRequested) return;

            // Only process items that haven't been handled yet
            if (deploymentItem.ProxiedObject?.Triggered != true)
            {
                // Category and FileName are read before any change so the no-template branch can
                // write them back at the end.
                var category = deploymentItem.ProxiedObject?.Category;
                var fileName = deploymentItem.ProxiedObject?.FileName;

                // Find a template that matches this file category
                var template = !string.IsNullOrEmpty(category)
                    ? _templateService.GetTemplatesByCategory(category).FirstOrDefault()
                    : null;

                // Only the first template returned for the category is used. Items with no
                // category, no matching template, or a template without a Deployment section go to
                // the path-weight branch below.
                if (template?.Deployment != null && deploymentItem.ProxiedObject != null)
                {
                    // Apply deployment weighting
                    deploymentItem.ProxiedObject.Weight = template.Deployment.Weight;

                    // Template display name provides a visual indication in the UI
                    deploymentItem.ProxiedObject.Template = template.FileName;

                    // Add dependency scripts from the template's deployment configuration
                    if (template.Deployment.Scripts != null)
                    {
                        // Each script path is resolved to a remote path, weighted relative to the
                        // template, and then either updates an existing item or is appended as a
                        // new triggered item.
                        foreach (var script in template.Deployment.Scripts)
                        {
                            // Normalize script relative path
                            var scriptRelPath = script.Path ?? string.Empty;
                            // Example: "\scripts\pre.sql" becomes "/scripts/pre.sql" and then
                            // "scripts/pre.sql" after the leading slash is cut.
                            scriptRelPath = scriptRelPath.Replace("\\", "/");
                            if (scriptRelPath.StartsWith("/"))
                            {
                                scriptRelPath = scriptRelPath.Substring(1);
                            }

                            // Compute the absolute remote path for this script
                            string scriptRemotePath;
                            if (!string.IsNullOrEmpty(vcsBasePath))
                            {
                                // Example: base "$/Project" with "scripts/pre.sql" gives
                                // "$/Project/scripts/pre.sql".
                                scriptRemotePath = vcsBasePath.TrimEnd('/') + "/" + scriptRelPath;
                            }
                            else
                            {
                                // Fallback: use the relative path (may not resolve against VCS)
                                scriptRemotePath = scriptRelPath;
                            }

                            // Calculate script weight
                            double scriptWeight;
                            // With template weight 100 and script weight 5, add weighting gives
                            // 105, subtract weighting gives 95, and neither flag gives 5. Add is
                            // tested first, so it wins if both flags are set.
                            if (script.IsAddWeighting)
                            {
                                scriptWeight = template.Deployment.Weight + script.Weight;
                            }
                            else if (script.IsSubtractWeighting)
                            {
                                scriptWeight = template.Deployment.Weight - script.Weight;
                            }
                            else
                            {
                                // Always set weight explicitly
                                scriptWeight = script.Weight;
                            }

                            // Find existing matching script (match on path suffix)
                            var existingScript = deploymentItems.FirstOrDefault(p =>
                                p.ProxiedObject?.Path?.EndsWith(scriptRelPath, StringComparison.OrdinalIgnoreCase) == true);

                            // The match is by suffix, so a relative script path also finds an item
                            // held under its full remote path; "$/Project/scripts/pre.sql" ends
                            // with "scripts/pre.sql". A match only has its weight updated and is
                            // never added twice.
                            if (existingScript == null)
                            {
                                var newScriptItem = new DynamicProxy<DeploymentItem>(new DeploymentItem
                                {
                                    Category = _basketService.GetCategoryFromPath(scriptRemotePath),
                                    FileName = _basketService.GetFileNameFromPath(scriptRemotePath),
                                    Path = scriptRemotePath,
                                    Weight = scriptWeight,
                                    Triggered = true,
                                    Version = string.Empty
                                });

                                // Only add if not already present in the overall deployment
                                if (!existingPaths.Contains(scriptRemotePath))
                                {
                                    // The path is recorded so the set stays in step with the list,
                                    // and a later template naming the same remote path is not
                                    // added again.
                                    deploymentItems.Add(newScriptItem);
                                    existingPaths.Add(scriptRemotePath);
                                }
                            }
                            else
                            {
                                // Update existing script weight to honour template weighting
                                existingScript.ProxiedObject.Weight = scriptWeight;
                            }
                        }
                    }
                }
                else if (deploymentItem.ProxiedObject != null)
                {
                    // No templates found, apply default weighting logic based on paths
                    deploymentItem.ProxiedObject.Weight = int.MinValue;

                    // Every configured weighted path is tested with no break, so when several
                    // match, the last one in enumeration order sets the weight; with no match the
                    // int.MinValue just assigned stays.
                    foreach (var path in _weightedPaths)
                    {
                        if (deploymentItem.ProxiedObject?.Path?.StartsWith(path.Key, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            deploymentItem.ProxiedObject.Weight = path.Value;
                        }
                        else
                        {
                            // Also try matching by path segment (e.g. "/procedures/" matches "$/folder/procedures/file.sql")
                            var pathSegment = path.Key.Contains('/') ? path.Key.Substring(path.Key.LastIndexOf('/', path.Key.Length - 2) + 1) : path.Key;
                            // The segment is the key's last folder. Example: key
                            // "C:/ws/proj/procedures" gives "procedures", which matches
                            // "$/Project/procedures/get.sql" through "/procedures/" even though
                            // the prefix test failed.
                            if (!string.IsNullOrEmpty(pathSegment) &&
                                (deploymentItem.ProxiedObject?.Path?.Contains($"/{pathSegment}/", StringComparison.OrdinalIgnoreCase) == true ||
                                 deploymentItem.ProxiedObject?.Path?.EndsWith($"/{pathSegment}", StringComparison.OrdinalIgnoreCase) == true))
                            {
                                deploymentItem.ProxiedObject.Weight = path.Value;
                            }
                        }
                    }

                    // Update display properties
                    if (deploymentItem.ProxiedObject != null)
                    {
                        // FileName and Category keep the values read before the template lookup;
                        // the path, weight and other fields are kept.
                        deploymentItem.ProxiedObject.FileName = fileName;
                        deploymentItem.ProxiedObject.Category = category;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Loads paterns from .dstrweb.json workspace configuration
    /// </summary>
    private void InitializeWorkspacePaths()
    {
        // The lists are cleared first so repeated calls do not accumulate entries;
        // AddComponentsAsync and AddFromBasketAsync each call this. After an early return all
        // three stay empty, so IsCloaked returns false and IsAllowedPath returns true for every
        // path.
        _cloakedPaths.Clear();
        _weightedPaths.Clear();
        _allowedPaths.Clear();

        var workspace = _workspaceService.Current;
        if (workspace == null) return;

        var projectDir = workspace.ProjectDirectory?.FullName ?? string.Empty;
        var config = workspace.WorkspaceConfiguration;
        // A workspace without configuration adds nothing, not even the default component path.
        if (config == null) return;

        // Add the primary component path
        var componentPath = config.ComponentPath ?? "components";
        // Doubled backslashes are collapsed first, then single ones are turned into slashes.
        // Example: "C:\ws\proj" with "components" gives "C:/ws/proj/components".
        var fullComponentPath = Path.Combine(projectDir, componentPath).Replace("\\\\", "/").Replace("\\", "/");
        _allowedPaths.Add(fullComponentPath);

        // Add templates path — templates are filtered out of the component tree,
        // and will only be added to deployment if a SQL file triggers them
        foreach (var templateElement in config.TemplateElements)
        {
            var fullTemplatePath = Path.Combine(projectDir, templateElement.Path);
            fullTemplatePath = fullTemplatePath.Replace("\\\\", "/").Replace("\\", "/");
            // Template folders are added without the duplicate check that path elements get below.
            _cloakedPaths.Add(fullTemplatePath);
        }

        // Load path elements
        foreach (var pathElement in config.PathElements)
        {
            var fullPath = Path.Combine(projectDir, pathElement.Path);
            fullPath = fullPath.Replace("\\\\", "/").Replace("\\", "/");

            // A cloaked element goes only to the cloaked list; its weight is ignored and it is
            // never allowed.
            if (pathElement.IsCloaked)
            {
                if (!_cloakedPaths.Contains(fullPath))
                {
                    _cloakedPaths.Add(fullPath);
                }
            }
            else
            {
                if (!_allowedPaths.Contains(fullPath))
                {
                    _allowedPaths.Add(fullPath);
                }

                // Weights of zero or less are not recorded. The ContainsKey check keeps the first
                // weight when two elements resolve to the same full path, where Add would
                // otherwise throw on the duplicate key.
                if (pathElement.Weight > 0)
                {
                    if (!_weightedPaths.ContainsKey(fullPath))
                    {
                        _weightedPaths.Add(fullPath, pathElement.Weight);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks if a path is cloaked according to .dstrweb.json configuration
    /// </summary>
    private bool IsCloaked(string path)
    {
        // The prefix test only matches paths in the same absolute, slash-normalised form as the
        // configured entries; the relative paths passed by the basket and file-system flows are
        // caught by the segment test below.
        foreach (var cloakedPath in _cloakedPaths)
        {
            if (path.StartsWith(cloakedPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Also check if path contains cloaked directory pattern (e.g. /templates/sqlite/)
            var pathSegment = cloakedPath.Contains('/') ? cloakedPath.Substring(cloakedPath.LastIndexOf('/', cloakedPath.Length - 2) + 1) : cloakedPath;
            // Example: cloaked "C:/ws/proj/templates/sqlite" yields segment "sqlite", so
            // "templates/sqlite/init.sql" matches through "/sqlite/". A folder of that name
            // anywhere in a path is treated as cloaked.
            if (!string.IsNullOrEmpty(pathSegment) &&
                (path.Contains($"/{pathSegment}/", StringComparison.OrdinalIgnoreCase) ||
                 path.EndsWith($"/{pathSegment}", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        // A path passes only when no cloaked entry matches it by prefix or by segment.
        return false;
    }

    /// <summary>
    /// Checks if a path is within allowed paths (component path from configuration)
    /// </summary>
    private bool IsAllowedPath(string path)
    {
        // An empty list means no configuration was loaded, and then every path counts as allowed.
        if (_allowedPaths.Count == 0) return true;

        foreach (var allowedPath in _allowedPaths)
        {
            // Match exact path prefix (workspace-relative)
            if (path.StartsWith(allowedPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Match by path element name. The allowed path (e.g. "/Workspace/Project/components")
            // contains the component folder name as its last segment ("components"), while
            // absolute VCS paths look like "$/Project/components/Library_name/File_name.1.sql".
            // We extract the component path from the allowed path and check if the incoming
            // path contains or starts with it — this bridges workspace-relative and
            // remote/absolute path formats.
            var pathElement = allowedPath.Contains('/') ? allowedPath.Substring(allowedPath.LastIndexOf('/', allowedPath.Length - 2) + 1) : allowedPath;
            if (!string.IsNullOrEmpty(pathElement))
            {
                // The third test covers relative paths without a leading slash, e.g.
                // "components/Tables/a.sql" starts with "components".
                if (path.Contains($"/{pathElement}/", StringComparison.OrdinalIgnoreCase) ||
                    path.Contains($"/{pathElement}", StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith(pathElement, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Adds items from basket to the deployment
    /// </summary>
    private async Task AddFromBasketAsync()
    {
        // The basket is copied with ToList so later work runs on a fixed snapshot.
        var basketItems = _basketService.BasketModel.BasketCollection.ToList();
        if (basketItems.Count == 0)
        {
            _logger.LogInformation("Basket is empty, nothing to add to deployment");
            return;
        }

        // The busy state starts only after the empty check, so an empty basket never shows a busy
        // indicator; its token is passed to the VCS calls and dependency pass below.
        var ct = BeginBusyOperation("Adding items from basket...");

        try
        {
            // Save state for undo
            SaveStateForUndo();

            // The cloaked and weighted lists are rebuilt here because IsCloaked and
            // ApplyDeploymentDependencies read them below.
            InitializeWorkspacePaths();
            var vcsSession = _versionControlSessionService.CurrentVersionControlSession;
            var componentPath = _workspaceService.Current?.WorkspaceConfiguration?.ComponentPath ?? "components";

            // Build paths to query — skip cloaked items
            var pathsToQuery = new List<string>();
            foreach (var basketItem in basketItems)
            {
                // Basket entries are rebuilt into relative paths, e.g.
                // "components/Tables/Customer.sql"; slashes from Path.Combine on Windows are
                // replaced to match the configured paths.
                var fullPath = Path.Combine(componentPath, basketItem.Category, basketItem.FileName).Replace("\\", "/");
                if (!IsCloaked(fullPath))
                {
                    pathsToQuery.Add(fullPath);
                }
            }

            if (pathsToQuery.Count == 0)
            {
                _logger.LogInformation("All basket items are cloaked, nothing to add");
                return;
            }

            // Try to get version information from VCS
            var addedWithVersionInfo = false;
            if (vcsSession != null && vcsSession.IsValid)
            {
                try
                {
                    BusyMessage = "Fetching version information...";
                    // A NotImplementedException from either the item query or the versioned add is
                    // taken as a provider without support and leads to the unversioned path; any
                    // other exception goes to the outer handler.
                    await AddVersionedItemsAsync(vcsSession.GetVcsItems(pathsToQuery.ToArray(), ct), true, true, true, ct);
                    addedWithVersionInfo = true;
                }
                catch (NotImplementedException)
                {
                    // VCS provider doesn't support GetVcsItems, fall back to non-VCS
                    _logger.LogWarning("Version control provider does not support GetVcsItems, falling back to unversioned add");
                }
            }

            if (!addedWithVersionInfo)
            {
                // Add without version info
                var newItems = new List<DynamicProxy<DeploymentItem>>();
                foreach (var path in pathsToQuery)
                {
                    // Paths already in OrderedItems are skipped, compared without case. New items
                    // start with UNKNOWN status and an int.MinValue weight that
                    // ApplyDeploymentDependencies then replaces.
                    if (!OrderedItems.Any(x => x.ProxiedObject?.Path?.Equals(path, StringComparison.OrdinalIgnoreCase) == true))
                    {
                        var category = _basketService.GetCategoryFromPath(path);
                        var fileName = _basketService.GetFileNameFromPath(path);

                        var item = new DynamicProxy<DeploymentItem>(new DeploymentItem
                        {
                            Path = path,
                            Category = category,
                            FileName = fileName,
                            ValidStatus = ValidStatus.UNKNOWN,
                            Weight = int.MinValue
                        });

                        SetBasketProperties(item, category, fileName);
                        newItems.Add(item);
                    }
                }

                // Dependencies run before insertion so every new item, including appended scripts,
                // already carries its final weight when placed.
                ApplyDeploymentDependencies(newItems, ct);

                // Insert sorted by weight — not yet in OrderedItems, no Move event fires
                InsertItemsByWeight(newItems);

                // Get latest revision for each item asynchronously
                if (vcsSession != null && vcsSession.IsValid)
                {
                    // Every item in OrderedItems with a blank version is collected, not just the
                    // new ones, so script items and earlier unversioned entries are resolved too.
                    // Distinct here compares with case.
                    var unversionedRemotePaths = OrderedItems
                        .Where(p => string.IsNullOrWhiteSpace(p.ProxiedObject.Version))
                        .Select(d => d.ProxiedObject.Path ?? string.Empty)
                        .Where(p => p.Length > 0)
                        .Distinct()
                        .ToList();

                    if (unversionedRemotePaths.Count > 0)
                    {
                        BusyMessage = "Resolving version information...";
                        await ApplyLatestRevisionDetails(unversionedRemotePaths, ct);
                    }
                }

                // The source cache is refreshed only in the unversioned branch.
                RefreshSourceCache();
            }

            _logger.LogInformation("Added items from basket to deployment");
        }
        catch (OperationCanceledException)
        {
            // A cancelled add is only logged; no dialog is shown. This handler must come before
            // the general one, as the compiler rejects a general catch ahead of a derived one.
            _logger.LogInformation("AddFromBasket cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding items from basket");
            // The error is shown in a modal box over the main window, which the null-forgiving
            // operator assumes exists.
            var messageBox = MessageBoxHelper.GetErrorMessageBox("Add from Basket Failed", ex.Message);
            await messageBox.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Shows the Add Components dialog and dispatches to the selected add method
    /// </summary>
    private async Task AddComponentsAsync()
    {
        var mainWindow = WindowHelper.Instance.MainWindow;
        if (mainWindow == null) return;

        var vcsSession = _versionControlSessionService.CurrentVersionControlSession;
        var hasVcrsSession = vcsSession != null && vcsSession.IsValid;
        // Any valid session that is not TFS is counted as a Git session.
        var hasGitSession = hasVcrsSession && vcsSession!.VersionControlSystem != VersionControlSystem.TFS;
        var hasTfsSession = hasVcrsSession && vcsSession!.VersionControlSystem == VersionControlSystem.TFS;
        var hasActivitySession = _activityService.ActivitySession != null;
        var hasBasketItems = _basketService.BasketModel.BasketCollection.Count > 0;

        // The availability flags and current task id are handed to the dialog view model, which is
        // read back below for the user's choice.
        var vm = new AddDeployItemsViewModel(hasVcrsSession, hasGitSession, hasTfsSession, hasActivitySession, hasBasketItems, _activeTaskService.CurrentTaskId);
        var dialog = new AddDeployItemsWindow(vm);
        await dialog.ShowDialog(mainWindow);

        // If the dialog is dismissed nothing has changed yet: no busy state and no undo snapshot.
        if (!vm.Confirmed) return;

        try
        {
            // Busy state and undo snapshot sit inside the try so the finally ends the busy state
            // even on the validation returns below; those returns still leave the undo snapshot
            // saved.
            var ct = BeginBusyOperation("Loading...");
            SaveStateForUndo();
            InitializeWorkspacePaths();

            switch (vm.SelectedMethod)
            {
                case AddDeployItemsViewModel.AddMethod.Basket:
                    BusyMessage = "Adding items from basket...";
                    // AddFromBasketAsync starts its own busy operation and token, saves undo state
                    // again and rebuilds the paths; the ct from here is not passed to it.
                    await AddFromBasketAsync();
                    break;

                case AddDeployItemsViewModel.AddMethod.Branch:
                    var basketFilter = BuildBasketFilter(vm.UseBasketFilter);
                    await GenerateFromBranchAsync(basketFilter, ct);
                    break;

                case AddDeployItemsViewModel.AddMethod.FileSystem:
                    await AddFromFileSystemAsync(mainWindow);
                    break;

                case AddDeployItemsViewModel.AddMethod.Commit:
                    // A blank start commit stops the add after a warning; a blank end commit
                    // searches for the single start commit.
                    if (string.IsNullOrWhiteSpace(vm.CommitFrom))
                    {
                        var msg = MessageBoxHelper.GetWarningMessageBox("Add Components", "Please enter a commit hash.");
                        await msg.ShowWindowDialogAsync(mainWindow);
                        return;
                    }
                    BusyMessage = string.IsNullOrWhiteSpace(vm.CommitTo)
                        ? $"Searching for commit '{vm.CommitFrom}'..."
                        : $"Searching commits '{vm.CommitFrom}' to '{vm.CommitTo}'...";
                    var commitFilter = BuildBasketFilter(vm.UseBasketFilter);
                    await AddItemsByCommitAsync(vm.CommitFrom, vm.CommitTo, commitFilter, ct);
                    break;

                case AddDeployItemsViewModel.AddMethod.Changeset:
                    if (string.IsNullOrWhiteSpace(vm.ChangesetFrom))
                    {
                        var msg = MessageBoxHelper.GetWarningMessageBox("Add Components", "Please enter a changeset number.");
                        await msg.ShowWindowDialogAsync(mainWindow);
                        return;
                    }
                    BusyMessage = string.IsNullOrWhiteSpace(vm.ChangesetTo)
                        ? $"Searching for changeset '{vm.ChangesetFrom}'..."
                        : $"Searching changesets '{vm.ChangesetFrom}' to '{vm.ChangesetTo}'...";
                    var changesetFilter = BuildBasketFilter(vm.UseBasketFilter);
                    await AddItemsByChangesetAsync(vm.ChangesetFrom, vm.ChangesetTo, changesetFilter, ct);
                    break;

                case AddDeployItemsViewModel.AddMethod.DateRange:
                    BusyMessage = $"Searching by date range {vm.DateFrom:d} to {vm.DateTo:d}...";
                    var dateRangeFilter = BuildBasketFilter(vm.UseBasketFilter);
                    // Missing dates default to the last seven days ending now.
                    await AddItemsByDateRangeAsync(vm.DateFrom ?? DateTime.Now.AddDays(-7), vm.DateTo ?? DateTime.Now, dateRangeFilter, ct);
                    break;

                case AddDeployItemsViewModel.AddMethod.TaskId:
                    if (string.IsNullOrWhiteSpace(vm.TaskId))
                    {
                        var msg = MessageBoxHelper.GetWarningMessageBox("Add Components", "Please enter a task ID.");
                        await msg.ShowWindowDialogAsync(mainWindow);
                        return;
                    }
                    BusyMessage = $"Searching by task ID '{vm.TaskId}'...";
                    var taskIdFilter = BuildBasketFilter(vm.UseBasketFilter);
                    await AddItemsByTaskIdAsync(vm.TaskId, taskIdFilter, vm.Recursive, ct);
                    break;

                case AddDeployItemsViewModel.AddMethod.WorkItem:
                    if (string.IsNullOrWhiteSpace(vm.WorkItem))
                    {
                        var msg = MessageBoxHelper.GetWarningMessageBox("Add Components", "Please enter a work item ID.");
                        await msg.ShowWindowDialogAsync(mainWindow);
                        return;
                    }
                    BusyMessage = $"Searching by work item '{vm.WorkItem}'...";
                    var workItemFilter = BuildBasketFilter(vm.UseBasketFilter);
                    await AddItemsByWorkItemAsync(vm.WorkItem, workItemFilter, ct);
                    break;

                case AddDeployItemsViewModel.AddMethod.Label:
                    if (string.IsNullOrWhiteSpace(vm.Label))
                    {
                        var msg = MessageBoxHelper.GetWarningMessageBox("Add Components", "Please enter a label.");
                        await msg.ShowWindowDialogAsync(mainWindow);
                        return;
                    }
                    BusyMessage = $"Searching by label '{vm.Label}'...";
                    var labelFilter = BuildBasketFilter(vm.UseBasketFilter);
                    await AddItemsByLabelAsync(vm.Label, labelFilter, ct);
                    break;
            }

            // Reached only when the chosen method finished without an early return or exception.
            _logger.LogInformation("Add components completed via {Method}", vm.SelectedMethod);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Add components cancelled by user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding components via {Method}", vm.SelectedMethod);
            var messageBox = MessageBoxHelper.GetErrorMessageBox("Add Components Failed", ex.Message);
            await messageBox.ShowWindowDialogAsync(mainWindow);
        }
        finally
        {
            EndBusyOperation();
        }
    }

    /// <summary>
    /// Opens a file picker rooted at the current workspace project directory.
    /// Selected files are added to the deployment list.
    /// </summary>
    private async Task AddFromFileSystemAsync(Window mainWindow)
    {
        var workspace = _workspaceService.Current;
        var projectDir = workspace?.ProjectDirectory?.FullName;

        // Without a project directory there is no root for relative paths, so the picker is not
        // shown.
        if (string.IsNullOrEmpty(projectDir))
        {
            var msg = MessageBoxHelper.GetWarningMessageBox("Add from File System", "No workspace is open.");
            await msg.ShowWindowDialogAsync(mainWindow);
            return;
        }

        // Determine the component root inside the file system.
        var componentPath = workspace?.WorkspaceConfiguration?.ComponentPath ?? "components";
        var fsComponentRoot = Path.Combine(projectDir, componentPath);

        var storageProvider = mainWindow.StorageProvider;

        // Suggest the components folder as the starting location when it exists
        IStorageFolder? suggestedLocation = null;
        // The folder is suggested only when it exists on disk; if no folder is returned, the
        // picker opens at its default location.
        if (Directory.Exists(fsComponentRoot))
        {
            suggestedLocation = await storageProvider.TryGetFolderFromPathAsync(fsComponentRoot);
        }

        var options = new FilePickerOpenOptions
        {
            Title = "Select SQL files to add to deployment",
            AllowMultiple = true,
            SuggestedStartLocation = suggestedLocation,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("SQL Files") { Patterns = new[] { "*.sql" } }
            }
        };

        // A null or empty result means the picker was cancelled; the busy state starts after this
        // check so a cancel leaves none behind.
        var result = await storageProvider.OpenFilePickerAsync(options);
        if (result == null || result.Count == 0) return;

        var ct = BeginBusyOperation("Adding files to deployment...");

        try
        {
            // This method does not call InitializeWorkspacePaths; IsCloaked below uses the lists
            // from the last call, which AddComponentsAsync makes just before dispatching here.
            var vcsSession = _versionControlSessionService.CurrentVersionControlSession;

            // Convert selected OS paths into workspace-relative forward-slash paths
            // (the same shape that `_basketService.GetCategoryFromPath` expects).
            var pathsToQuery = new List<string>();
            foreach (var file in result)
            {
                var osPath = file.Path.LocalPath;
                if (string.IsNullOrEmpty(osPath)) continue;

                // Example: project "C:\ws\proj" and file
                // "C:\ws\proj\components\Tables\Customer.sql" give
                // "components/Tables/Customer.sql" after normalising.
                var relative = Path.GetRelativePath(projectDir!, osPath);
                // Normalize to forward slashes for VCS item resolution
                var normalized = relative.Replace("\\", "/");

                if (IsCloaked(normalized))
                    continue;

                pathsToQuery.Add(normalized);
            }

            if (pathsToQuery.Count == 0)
            {
                _logger.LogInformation("All selected files are cloaked, nothing to add");
                return;
            }

            // Try VCS first so versions are attached — falls back to unversioned.
            var addedWithVersionInfo = false;
            if (vcsSession != null && vcsSession.IsValid)
            {
                try
                {
                    BusyMessage = "Fetching version information...";
                    await AddVersionedItemsAsync(vcsSession.GetVcsItems(pathsToQuery.ToArray(), ct), true, true, true, ct);
                    addedWithVersionInfo = true;
                }
                catch (NotImplementedException)
                {
                    _logger.LogWarning("VCS provider does not support GetVcsItems, falling back to unversioned add");
                }
            }

            // This fallback builds items like AddFromBasketAsync does: skip paths already listed,
            // set UNKNOWN status and a placeholder weight, then apply dependencies and insert by
            // weight.
            if (!addedWithVersionInfo)
            {
                // Unversioned batch — mirrors AddFromBasketAsync unversioned fallback
                var newItems = new List<DynamicProxy<DeploymentItem>>();
                foreach (var path in pathsToQuery)
                {
                    if (!OrderedItems.Any(x => x.ProxiedObject?.Path?.Equals(path, StringComparison.OrdinalIgnoreCase) == true))
                    {
                        var category = _basketService.GetCategoryFromPath(path);
                        var fileName = _basketService.GetFileNameFromPath(path);

                        var item = new DynamicProxy<DeploymentItem>(new DeploymentItem
                        {
                            Path = path,
                            Category = category,
                            FileName = fileName,
                            ValidStatus = ValidStatus.UNKNOWN,
                            Weight = int.MinValue
                        });

                        SetBasketProperties(item, category, fileName);
                        newItems.Add(item);
                    }
                }

                ApplyDeploymentDependencies(newItems, ct);

                // Insert sorted by weight — not yet in OrderedItems, no Move event fires
                InsertItemsByWeight(newItems);
                // Unlike the basket flow, no latest-revision lookup follows, so these items keep
                // whatever version the new DeploymentItem starts with.
                RefreshSourceCache();
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("AddFromFileSystem cancelled by user");
        }
        finally
        {
            // Only cancellation is caught here; other exceptions leave after the busy state ends
            // and reach the caller, such as AddComponentsAsync, which shows the error box.
            EndBusyOperation();
        }
    }
}
