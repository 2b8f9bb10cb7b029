/*
 * Pulls SQL files from the current version control session by commit range, date range, task id,
 * changeset range, work item or label, and merges them into the deployment's OrderedItems list.
 * Each AddItemsBy method builds VersionSpec values and passes the resulting async stream to
 * AddVersionedItemsAsync with validation on. That method updates, removes or creates items,
 * applies dependencies, inserts new items by weight, calls CheckLatestVersionStatusAsync,
 * validates, re-sorts and refreshes the source cache. CheckLatestVersionStatusAsync resolves every
 * listed path in one batched session call, then runs version repair and resets the validation
 * banner. ApplyLatestRevisionDetails uses the same batched resolution but overwrites each item's
 * version with the latest non-deleted one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Views;
using EldeTia.Common;
using EldeTia.Repository.Interfaces;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
{
    #region Version Control Management

    /// <summary>
    /// Add versioned items to the deployment manager.
    /// </summary>
    private async Task AddItemsByCommitAsync(string fromCommit, string toCommit, IList<LinkItem>? itemFilter, CancellationToken cancellationToken)
    {
        // With no session, or a session that is not valid, the method returns without adding
        // anything and without reporting an error to the caller.
        IVersionControlSession? session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is null || !session.IsValid)
        {
            return;
        }

        VersionSpec fromSpec = new VersionSpec
        {
            Option = VersionOption.COMMIT,
            Commit = fromCommit
        };

        // A blank toCommit still produces an end spec, but with IsEnabled false; how a disabled
        // end bound is treated is decided by GetVersionedItems.
        VersionSpec toSpec = new VersionSpec
        {
            Option = VersionOption.COMMIT,
            Commit = toCommit,
            IsEnabled = !string.IsNullOrWhiteSpace(toCommit)
        };

        // A null filter is replaced by an empty collection, so the session always receives a
        // non-null filter.
        IAsyncEnumerable<VcsItem> items = session.GetVersionedItems(fromSpec, toSpec, itemFilter ?? [], cancellationToken);
        // Flags are markAsLatest false, updateToLatest false and validate true, so new items get
        // their latest-version state from CheckLatestVersionStatusAsync rather than being marked
        // latest up front.
        await AddVersionedItemsAsync(items, false, false, true, cancellationToken);
    }

    /// <summary>
    /// Add versioned items to the deployment manager.
    /// </summary>
    private async Task AddItemsByDateRangeAsync(DateTime fromDate, DateTime toDate, IList<LinkItem>? itemFilter, CancellationToken cancellationToken)
    {
        IVersionControlSession? session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is null || !session.IsValid)
        {
            return;
        }

        VersionSpec fromSpec = new VersionSpec
        {
            Option = VersionOption.DATE,
            DateTime = fromDate
        };

        // Unlike the commit and changeset variants, IsEnabled is not set here, so the end date
        // spec keeps the type's default for that property.
        VersionSpec toSpec = new VersionSpec
        {
            Option = VersionOption.DATE,
            DateTime = toDate
        };

        IAsyncEnumerable<VcsItem> items = session.GetVersionedItems(fromSpec, toSpec, itemFilter ?? [], cancellationToken);
        await AddVersionedItemsAsync(items, false, false, true, cancellationToken);
    }

    /// <summary>
    /// Add versioned items to the deployment manager.
    /// </summary>
    private async Task AddItemsByTaskIdAsync(string taskId, IList<LinkItem>? itemFilter, bool recursive, CancellationToken cancellationToken)
    {
        IVersionControlSession? session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is null || !session.IsValid)
        {
            return;
        }

        // A task id is one spec with no end spec; Recursive is forwarded unchanged to the session.
        VersionSpec taskSpec = new VersionSpec
        {
            Option = VersionOption.TASKID,
            TaskId = taskId,
            Recursive = recursive
        };

        IAsyncEnumerable<VcsItem> items = session.GetVersionedItems(taskSpec, null, itemFilter ?? [], cancellationToken);
        await AddVersionedItemsAsync(items, false, false, true, cancellationToken);
    }

    /// <summary>
    /// Add versioned items to the deployment manager.
    /// </summary>
    private async Task AddItemsByChangesetAsync(string fromChangeset, string toChangeset, IList<LinkItem>? itemFilter, CancellationToken cancellationToken)
    {
        IVersionControlSession? session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is null || !session.IsValid)
        {
            return;
        }

        // Non-numeric text leaves ChangesetId null instead of failing: "42" gives 42, while "abc"
        // or "" gives null.
        VersionSpec fromSpec = new VersionSpec
        {
            Option = VersionOption.CHANGESET,
            ChangesetId = int.TryParse(fromChangeset, out int fromChangesetValue) ? fromChangesetValue : null
        };

        // For the end bound, "   " gives a null id with IsEnabled false, but "x" gives a null id
        // with IsEnabled true, since the two checks differ.
        VersionSpec toSpec = new VersionSpec
        {
            Option = VersionOption.CHANGESET,
            ChangesetId = int.TryParse(toChangeset, out int toChangesetValue) ? toChangesetValue : null,
            IsEnabled = !string.IsNullOrWhiteSpace(toChangeset)
        };

        IAsyncEnumerable<VcsItem> items = session.GetVersionedItems(fromSpec, toSpec, itemFilter ?? [], cancellationToken);
        await AddVersionedItemsAsync(items, false, false, true, cancellationToken);
    }

    /// <summary>
    /// Add versioned items to the deployment manager.
    /// </summary>
    private async Task AddItemsByWorkItemAsync(string workItemId, IList<LinkItem>? itemFilter, CancellationToken cancellationToken)
    {
        IVersionControlSession? session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is null || !session.IsValid)
        {
            return;
        }

        // A work item id that does not parse becomes 0 rather than null, so "WI-7" is sent as work
        // item 0.
        VersionSpec workItemSpec = new VersionSpec
        {
            Option = VersionOption.WORKITEM,
            WorkItem = int.TryParse(workItemId, out int workItemIdValue) ? workItemIdValue : 0
        };

        IAsyncEnumerable<VcsItem> items = session.GetVersionedItems(workItemSpec, null, itemFilter ?? [], cancellationToken);
        await AddVersionedItemsAsync(items, false, false, true, cancellationToken);
    }

    /// <summary>
    /// Add versioned items to the deployment manager.
    /// </summary>
    private async Task AddItemsByLabelAsync(string label, IList<LinkItem>? itemFilter, CancellationToken cancellationToken)
    {
        IVersionControlSession? session = _versionControlSessionService.CurrentVersionControlSession;
        if (session is null || !session.IsValid)
        {
            return;
        }

        // The label is passed exactly as given, without trimming or validation.
        VersionSpec itemSpec = new VersionSpec
        {
            Option = VersionOption.LABEL,
            Label = label
        };

        IAsyncEnumerable<VcsItem> items = session.GetVersionedItems(itemSpec, null, itemFilter ?? [], cancellationToken);
        await AddVersionedItemsAsync(items, false, false, true, cancellationToken);
    }

    /// <summary>
    /// Build a version control filter from the items in the basket.
    /// </summary>
    private List<LinkItem>? BuildBasketFilter(bool useBasketFilter)
    {
        // Null means no filtering; once it passes through an AddItemsBy method, null and an empty
        // basket both reach the session as an empty filter.
        if (!useBasketFilter)
        {
            return null;
        }

        // Falls back to "components" when there is no current workspace, no configuration or no
        // ComponentPath.
        string componentPath = _workspaceService.Current?.WorkspaceConfiguration?.ComponentPath ?? "components";
        List<LinkItem> basketFilter = [];
        foreach (BasketItem basketItem in _basketService.BasketModel.BasketCollection)
        {
            // Each filter path is componentPath/category/fileName with backslashes turned into
            // slashes; on Windows, "components", "tables", "a.sql" combine to
            // "components\tables\a.sql" and become "components/tables/a.sql".
            basketFilter.Add(new LinkItem
            {
                Category = basketItem.Category,
                Name = basketItem.FileName,
                Path = Path.Combine(componentPath, basketItem.Category, basketItem.FileName).Replace("\\", "/")
            });
        }

        return basketFilter;
    }

    /// <summary>
    /// Add the versioned items to the deployment list and validate the result.
    /// </summary>
    private async Task AddVersionedItemsAsync(IAsyncEnumerable<VcsItem>? items, bool markAsLatest, bool updateToLatest, bool validate, CancellationToken cancellationToken)
    {
        // A null stream returns before any state is touched.
        if (items is null)
        {
            return;
        }

        List<DynamicProxy<DeploymentItem>> updateToLatestList = [];
        List<DynamicProxy<DeploymentItem>> newItems = [];

        await foreach (VcsItem item in items.WithCancellation(cancellationToken))
        {

            // Returning here drops everything collected in newItems and skips the merge, sort and
            // validation, yet updates and removals already applied to existing items stay in
            // place.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // If the path is empty or not a SQL file, skip it
            if (string.IsNullOrEmpty(item.Path) || !item.Path.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Cloaking and the allowed-path check both see the raw path, before slashes are
            // normalized.
            if (IsCloaked(item.Path))
            {
                _logger.LogDebug("Skipping cloaked item: {Path}", item.Path);
                continue;
            }

            if (!IsAllowedPath(item.Path))
            {
                _logger.LogDebug("Skipping disallowed path: {Path}", item.Path);
                continue;
            }

            // Update existing item if it exists.
            DynamicProxy<DeploymentItem>? existing = OrderedItems.FirstOrDefault(d => d.ProxiedObject?.Path?.Equals(item.Path.Replace("\\\\", "/").Replace("\\", "/"), StringComparison.OrdinalIgnoreCase) ?? false);
            // The lookup compares the normalized path case-insensitively; double backslashes are
            // replaced before single ones, so "db\\x.sql" becomes "db/x.sql" rather than
            // "db//x.sql", and "DB\x.sql" matches a stored "db/x.sql".
            if (existing != null)
            {
                // A delete removes the existing entry from OrderedItems at once, while the stream
                // keeps being read.
                if (item.ChangeType == VersionControlChangeKind.Delete)
                {
                    OrderedItems.Remove(existing);
                    continue;
                }

                updateToLatestList.Add(existing);

                // If the checkin date is newer, or the current version is not on head, update the metadata
                DateTime existingDateTime = existing.ProxiedObject.CheckinDateTime.ToUniversalTime();
                // Metadata is refreshed only when the incoming check-in is later in UTC or the
                // item is known to be off head; an existing 10:00Z item with an incoming 09:00Z
                // change and IsOnHead true is left alone.
                if (item.CheckinDateTime.ToUniversalTime() > existingDateTime || existing.ProxiedObject.IsOnHead == false)
                {
                    // Update existing item metadata to latest
                    existing.ProxiedObject.Version = item.CommitId ?? string.Empty;
                    existing.ProxiedObject.CheckinDateTime = item.CheckinDateTime;

                    // Bindings read through the proxy, so changed properties are announced by
                    // name, with ShortVersion raised alongside Version.
                    existing.RaisePropertyChanged("Version");
                    existing.RaisePropertyChanged("ShortVersion");
                    existing.RaisePropertyChanged("CheckinDateTime");
                }

                // Ensure basket checks are updated
                SetBasketProperties(existing, existing.ProxiedObject.Category ?? string.Empty, existing.ProxiedObject.FileName ?? string.Empty);
            }
            else
            {
                // Add new item
                if (item.ChangeType == VersionControlChangeKind.Delete)
                {
                    // A delete for a path not already listed is ignored, so nothing is added for
                    // it.
                    continue;
                }

                // Uses the same normalization as the lookup above, so later runs match this stored
                // path.
                string normalized = item.Path.Replace("\\\\", "/").Replace("\\", "/");
                // If the weight is still int.MinValue at the final sort, new items come before all
                // others and are ordered among themselves by path.
                DeploymentItem newItem = new DeploymentItem
                {
                    Path = normalized,
                    Version = item.CommitId ?? string.Empty,
                    CheckinDateTime = item.CheckinDateTime,

                    // Set a very low weight to ensure it is added to the top of the list.
                    Weight = int.MinValue
                };

                // If the item is marked as the latest version, set it accordingly
                if (markAsLatest && !string.IsNullOrWhiteSpace(newItem.Version))
                {
                    // Only when markAsLatest is set and a commit id exists is the item marked
                    // latest, with its own version and check-in date.
                    newItem.IsLatestVersion = true;
                    newItem.LatestVersion = newItem.Version;
                    newItem.LatestChangeDate = item.CheckinDateTime;
                }

                // Derive category and file name from the normalized path
                string derivedCategory = _basketService.GetCategoryFromPath(newItem.Path);
                // Category and file name come from the basket service's parsing of the normalized
                // path and feed SetBasketProperties below.
                string derivedFileName = _basketService.GetFileNameFromPath(newItem.Path);
                newItem.Category = derivedCategory;
                newItem.FileName = derivedFileName;

                // Mark as on head by default until a check confirms otherwise.
                newItem.IsOnHead = true;

                // Basket properties are set on the proxy before it joins newItems, so the later
                // steps see them.
                DynamicProxy<DeploymentItem> newProxy = new DynamicProxy<DeploymentItem>(newItem);
                SetBasketProperties(newProxy, derivedCategory, derivedFileName);
                newItems.Add(newProxy);
            }
        }

        // Prepend new items to the top of the list.
        List<DynamicProxy<DeploymentItem>> combinedItems = [.. newItems];
        // The combined list holds new items first and then existing ones in their current order,
        // so ApplyDeploymentDependencies sees the whole set.
        foreach (DynamicProxy<DeploymentItem> existingItem in OrderedItems)
        {
            combinedItems.Add(existingItem);
        }

        // Apply dependencies to the combined list.
        ApplyDeploymentDependencies(combinedItems, cancellationToken);


        // Insert new items in sorted order.
        // Keep a list of only new items to insert in sorted order.
        List<DynamicProxy<DeploymentItem>> onlyNewCombinedItems = combinedItems.Where(i => !OrderedItems.Contains(i)).ToList();
        // Reference Contains keeps only proxies not already in OrderedItems, which are the ones
        // inserted by weight.
        InsertItemsByWeight(onlyNewCombinedItems);

        // Runs after insertion so the new paths are included in the batched check; it also runs
        // version repair and refreshes the banner.
        await CheckLatestVersionStatusAsync(cancellationToken);

        if (validate)
        {
            // Runs after the latest-version check: an empty version sets INVALID with a message,
            // while any item that has a version and errors has them cleared and INVALID turned
            // into VALID; WARNING status is left as is.
            foreach (DynamicProxy<DeploymentItem> item in OrderedItems)
            {
                if (string.IsNullOrEmpty(item.ProxiedObject.Version))
                {
                    item.ProxiedObject.ValidStatus = ValidStatus.INVALID;
                    item.AddErrorMessage("Invalid Version");
                }
                else if (item.HasErrors)
                {
                    item.ClearErrors();
                    if (item.ProxiedObject.ValidStatus == ValidStatus.INVALID)
                    {
                        item.ProxiedObject.ValidStatus = ValidStatus.VALID;
                    }
                }
            }
        }

        // Sort again to ensure proper separator order.
        List<DynamicProxy<DeploymentItem>> sortedItems = OrderedItems
            .OrderBy(x => x.ProxiedObject.Weight)
            .ThenBy(x => x.ProxiedObject.Path)
            .ToList();

        // The list is emptied and refilled in sorted order rather than reordered in place; weights
        // -5 "b", -5 "a", 0 "c" end up as a, b, c.
        OrderedItems.Clear();
        foreach (DynamicProxy<DeploymentItem> item in sortedItems)
        {
            OrderedItems.Add(item);
        }

        // Make the source items cache match what we are listing.
        RefreshSourceCache();
    }

    /// <summary>
    /// Based on the list of items, check against the repository for the latest version and update the items accordingly.
    /// </summary>
    private async Task ApplyLatestRevisionDetails(List<string> pathList, CancellationToken cancellationToken)
    {
        // Unlike CheckLatestVersionStatusAsync, this method overwrites each item's Version with
        // the resolved latest non-deleted version.
        IVersionControlSession? vcsSession = _versionControlSessionService.CurrentVersionControlSession;
        if (vcsSession is null || !vcsSession.IsValid)
        {
            return;
        }

        IReadOnlyDictionary<string, PathLatestInfo> resolved;
        try
        {
            resolved = await vcsSession.ResolveLatestNonDeletedForPathsAsync(pathList, cancellationToken);
        }
        catch (Exception e)
        {
            // If the batched call throws, the error is logged and no item is changed.
            _logger.LogError(e, "ApplyLatestRevisionDetails: bulk resolution failed; leaving state untouched");
            return;
        }

        // The lookup is built once and reused by FindProxyByPath for every path in the loop.
        Dictionary<string, DynamicProxy<DeploymentItem>> pathLookup = BuildPathLookup();

        foreach (string path in pathList)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Paths without a matching item in the list are skipped.
            DynamicProxy<DeploymentItem>? item = FindProxyByPath(path, pathLookup);
            if (item is null)
            {
                continue;
            }

            // A path missing from the result leaves info null, so neither branch runs and the item
            // stays unchanged.
            resolved.TryGetValue(path, out PathLatestInfo? info);
            if (info is not null
                && !string.IsNullOrEmpty(info.LatestNonDeletedVersion)
                && IsPlausibleVersion(info.LatestNonDeletedVersion, vcsSession.VersionControlSystem))
            {
                // Compared ordinally before the overwrite; only an actual version change sets
                // IsDirty, and new dates alone do not.
                bool versionChanged = !string.Equals(item.ProxiedObject.Version, info.LatestNonDeletedVersion, StringComparison.Ordinal);

                item.ClearErrors();
                item.ProxiedObject.Version = info.LatestNonDeletedVersion;
                item.ProxiedObject.LatestVersion = info.LatestNonDeletedVersion;
                item.ProxiedObject.CheckinDateTime = info.LatestNonDeletedDate;
                item.ProxiedObject.LatestChangeDate = info.LatestNonDeletedDate;
                // An item is latest only if no later deletion was reported; IsOnHead is set true
                // either way, and ValidStatus becomes WARNING when deleted, otherwise VALID.
                item.ProxiedObject.IsLatestVersion = string.IsNullOrEmpty(info.DeletedAtVersion);
                item.ProxiedObject.IsOnHead = true;
                item.ProxiedObject.DeletedAtVersion = info.DeletedAtVersion;
                item.ProxiedObject.ValidStatus = !string.IsNullOrEmpty(info.DeletedAtVersion) ? ValidStatus.WARNING : ValidStatus.VALID;

                if (!string.IsNullOrEmpty(info.DeletedAtVersion))
                {
                    item.AddErrorMessage($"File has been deleted in a subsequent commit ({ShortSha(info.DeletedAtVersion)}). " +
                                         $"Latest non-deleted version is {ShortSha(info.LatestNonDeletedVersion)}.");
                }

                if (versionChanged)
                {
                    IsDirty = true;
                }

                // Every overwritten property is raised by name so bound views refresh.
                item.RaisePropertyChanged("Version");
                item.RaisePropertyChanged("ShortVersion");
                item.RaisePropertyChanged("LatestVersion");
                item.RaisePropertyChanged("IsLatestVersion");
                item.RaisePropertyChanged("CheckinDateTime");
                item.RaisePropertyChanged("LatestChangeDate");
                item.RaisePropertyChanged("IsOnHead");
                item.RaisePropertyChanged("ValidStatus");
                item.RaisePropertyChanged("DeletedAtVersion");
                item.RaisePropertyChanged("IsDeletedAtLatest");
            }
            else if (info is not null)
            {
                // The resolver answered but with an empty or implausible version, so the item is
                // marked INVALID while its Version is kept.
                item.ClearErrors();
                item.ProxiedObject.IsOnHead = false;
                item.ProxiedObject.IsLatestVersion = false;
                item.ProxiedObject.ValidStatus = ValidStatus.INVALID;
                item.AddErrorMessage("Item not found, please check the path and the version");
                item.RaisePropertyChanged("IsOnHead");
                item.RaisePropertyChanged("IsLatestVersion");
                item.RaisePropertyChanged("ValidStatus");
            }
        }
    }
    /// <summary>
    /// Refresh latest version status for a set of deployment items using a single batched repository scan.
    /// </summary>
    private async Task CheckLatestVersionStatusAsync(CancellationToken cancellationToken)
    {
        // With no valid session, the method returns before version repair and before the banner is
        // reset.
        IVersionControlSession? vcsSession = _versionControlSessionService.CurrentVersionControlSession;
        if (vcsSession is null || !vcsSession.IsValid)
        {
            return;
        }

        // Null or empty paths are dropped and duplicates removed with ordinal, case-sensitive
        // equality, so "A.sql" and "a.sql" are both sent.
        List<string> allPaths = OrderedItems
            .Select(d => d.ProxiedObject.Path ?? string.Empty)
            .Where(p => p.Length > 0)
            .Distinct()
            .ToList();

        // With no paths, the loop is skipped and only repair and the banner update run.
        if (allPaths.Count > 0)
        {
            Dictionary<string, DynamicProxy<DeploymentItem>> pathLookup = BuildPathLookup();

            IReadOnlyDictionary<string, PathLatestInfo>? info = null;
            try
            {
                info = await vcsSession.ResolveLatestNonDeletedForPathsAsync(allPaths, cancellationToken);
            }
            catch (Exception e)
            {
                // The failure is logged and info stays null, so the per-item loop below does not
                // run.
                _logger.LogError(e, "Bulk latest-non-deleted resolution failed; latest/deletion state preserved as-is");
            }

            // If the bulk resolver fails entirely, leave existing state untouched rather than wrongly
            // marking everything as deleted or unavailable.
            if (info is not null)
            {
            foreach (string path in allPaths)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation returns from the whole method, skipping
                    // ValidateAndRepairVersionsAsync and the banner update.
                    return;
                }

                DynamicProxy<DeploymentItem>? item = FindProxyByPath(path, pathLookup);
                if (item is null)
                {
                    continue;
                }

                // Here a path missing from the result leads to the else branch and marks the item
                // INVALID, unlike ApplyLatestRevisionDetails, which leaves it untouched.
                info.TryGetValue(path, out PathLatestInfo? pathInfo);
                if (pathInfo is not null
                    && !string.IsNullOrEmpty(pathInfo.LatestNonDeletedVersion)
                    && IsPlausibleVersion(pathInfo.LatestNonDeletedVersion, vcsSession.VersionControlSystem))
                {
                    // Only the latest fields are updated; the item's own Version is kept unless it
                    // is blank.
                    item.ProxiedObject.LatestVersion = pathInfo.LatestNonDeletedVersion;
                    item.ProxiedObject.LatestChangeDate = pathInfo.LatestNonDeletedDate;

                    // Adopt the head version if we don't already have one for this item (fresh add).
                    if (string.IsNullOrWhiteSpace(item.ProxiedObject.Version))
                    {
                        item.ProxiedObject.Version = pathInfo.LatestNonDeletedVersion;
                        item.ProxiedObject.CheckinDateTime = pathInfo.LatestNonDeletedDate;
                        item.RaisePropertyChanged("Version");
                        item.RaisePropertyChanged("ShortVersion");
                        item.RaisePropertyChanged("CheckinDateTime");
                    }

                    // Deletion-aware latest-version detection: an item whitelisted at an old commit must not
                    // be flagged as latest if a later commit deleted it. VersionsMatch handles cross-system
                    // short-SHA/full-SHA comparison.
                    item.ProxiedObject.IsLatestVersion = string.IsNullOrEmpty(pathInfo.DeletedAtVersion) && VersionsMatch(item.ProxiedObject.Version, pathInfo.LatestNonDeletedVersion);
                    // IsOnHead is true whenever a plausible latest version exists, even when
                    // IsLatestVersion is false because of a deletion or a version mismatch.
                    item.ProxiedObject.IsOnHead = true;

                    if (!string.IsNullOrEmpty(pathInfo.DeletedAtVersion))
                    {
                        // A reported deletion sets WARNING and replaces any earlier messages with
                        // one deletion message.
                        item.ProxiedObject.DeletedAtVersion = pathInfo.DeletedAtVersion;
                        item.ProxiedObject.ValidStatus = ValidStatus.WARNING;
                        item.ClearErrors();
                        item.AddErrorMessage($"File has been deleted in a subsequent commit ({ShortSha(pathInfo.DeletedAtVersion)}). " +
                                             $"Latest non-deleted version is {ShortSha(pathInfo.LatestNonDeletedVersion)}.");
                    }
                    else
                    {
                        // Repository no longer reports this file as deleted; clear any stale indicator.
                        if (!string.IsNullOrEmpty(item.ProxiedObject.DeletedAtVersion))
                        {
                            item.ProxiedObject.DeletedAtVersion = null;
                        }

                        // Without a deletion, any earlier error messages are cleared and the item
                        // becomes VALID.
                        item.ProxiedObject.ValidStatus = ValidStatus.VALID;
                        item.ClearErrors();
                    }
                }
                else
                {
                    // Errors are not cleared first, so this message is added to any existing ones,
                    // and DeletedAtVersion is not reset.
                    item.ProxiedObject.IsOnHead = false;
                    item.ProxiedObject.IsLatestVersion = false;
                    item.ProxiedObject.ValidStatus = ValidStatus.INVALID;
                    item.AddErrorMessage("Item not found in version control");
                }

                // These properties are raised for every item visited, whichever branch ran;
                // Version is raised only when it was adopted above.
                item.RaisePropertyChanged("LatestVersion");
                item.RaisePropertyChanged("IsLatestVersion");
                item.RaisePropertyChanged("LatestChangeDate");
                item.RaisePropertyChanged("IsOnHead");
                item.RaisePropertyChanged("ValidStatus");
                item.RaisePropertyChanged("DeletedAtVersion");
                item.RaisePropertyChanged("IsDeletedAtLatest");
                }
            }
        }

        // Runs even when the batched resolution failed, since only a missing session or
        // cancellation skips it.
        await ValidateAndRepairVersionsAsync(cancellationToken);

        // Validation results changed — re-show the banner unless the user has already dismissed it.
        _validationBannerDismissed = false;
        UpdateValidationBanner();
    }
    #endregion
}
