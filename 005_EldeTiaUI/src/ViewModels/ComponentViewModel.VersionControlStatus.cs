/*
 * Refreshes the version-control status shown for loaded components.
 * UpdateVersionControlStatusAsync picks the paths to query: the given ones, each component's
 * relative path, or a single folder path when the list is large. It maps each path to its
 * component, then streams statuses from the current version-control session. Each status is
 * written into the matching component's VersionStatus property, and that entry is dropped from the
 * map. Whatever is still in the map afterwards is marked NotFound or Unmodified. A handler holding
 * the query's cancellation token source is attached to ClosedAsync for the duration of the call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Catel;
using Catel.Collections;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using EldeTia.Core.EventAggregator;
using EldeTia.Data;
using EldeTia.Data.Component;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Foundation;
using EldeTia.Foundation.Interfaces;
using EldeTia.Foundation.VersionControl;
using EldeTia.UI.Controls;
using EldeTia.UI.Helpers;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using EldeTia.UI.Views;
using EldeTia.Wpf.Core.Commands;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Navigation;
using Telerik.Windows.Data;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.MessageBox;
using SearchArgs = EldeTia.UI.Services.SearchArgs;
using System.IO;

namespace EldeTia.UI.ViewModels;

public sealed partial class ComponentViewModel : DocumentViewModel, 
    IHandle<VersionControlEvent>, 
    IHandle<VersionControlBranchEvent>
{
    /// <summary>
    /// Passing null or an empty array refreshes every loaded component. Errors are logged, not
    /// thrown, and without a current session no status changes.
    /// </summary>
    private async Task UpdateVersionControlStatusAsync(string[] itemPaths)
    {
        // Filled only in the large-list case, where it holds one folder path instead of per-file
        // paths.
        string[] paths = [];

        var cancellationTokenEventHandler = new CancellationTokenEventHandler(new CancellationTokenSource());
        // Attached before the try so the finally block detaches it on every exit, including the
        // early return when no session exists.
        ClosedAsync += cancellationTokenEventHandler.HandleCancelAsync;
        try
        {
            try
            {
                var versionControlSession = _versionControlSessionService.CurrentVersionControlSession;
                if (versionControlSession == null)
                    return;

                // If no specific paths are provided, derive them from the loaded components.
                if (itemPaths == null || itemPaths.Length == 0)
                {
                    // If the number of loaded components is large (e.g. > 200), status queries
                    // against a massive number of individual file paths can drastically freeze the UI.
                    // Instead, perform a blanket status query against the component's root directory.
                    if (ComponentsCollection.Count > 200)
                    {
                        // Without a category filter the whole component folder is queried; with
                        // one, only that category's subfolder. Backslashes are turned into forward
                        // slashes.
                        if (CategoryFilter == null)
                            paths = [System.IO.Path.Combine(WorkspaceViewModel.WorkspaceContext.ComponentPath!).Replace("\\", "/")];
                        else
                            paths = [System.IO.Path.Combine(WorkspaceViewModel.WorkspaceContext.ComponentPath!, CategoryFilter).Replace("\\", "/")];
                    }
                    else
                    {
                        // We retrieve the relative path of each component and place it into the list of paths.
                        var workspaceComponentPaths = new List<string>();
                        foreach (var item in ComponentsCollection)
                        {
                            var relPath = GetRelativePath(item);
                            // Duplicate relative paths are queried only once.
                            if (!workspaceComponentPaths.Contains(relPath))
                                workspaceComponentPaths.Add(relPath);
                        }

                        // Replaces the empty argument, so the map below is keyed by these same
                        // derived paths.
                        itemPaths = workspaceComponentPaths.ToArray();
                    }
                }

                var pathMap = new ConcurrentDictionary<string, DynamicProxy<Component>>();
                // Reached with empty itemPaths only in the large-list case, so every loaded
                // component is mapped even though the query names one folder.
                if (itemPaths == null || itemPaths.Length == 0)
                {
                    foreach (var item in ComponentsCollection)
                    {
                        var relPath = GetRelativePath(item);
                        // When two components share a relative path, only the first one is mapped
                        // and receives a status.
                        if (!pathMap.ContainsKey(relPath))
                            pathMap.TryAdd(relPath, item);
                    }
                }
                else
                {
                    foreach (var path in itemPaths)
                    {
                        if (!pathMap.ContainsKey(path))
                        {
                            // Linear search per path; a path with no matching component is still
                            // queried but updates nothing. E.g. ["a/x","a/x","b/y"] with no
                            // component at b/y yields a map with the single key "a/x".
                            var matchingComp = ComponentsCollection.FirstOrDefault(p => GetRelativePath(p) == path);
                            if (matchingComp != null)
                            {
                                pathMap.TryAdd(path, matchingComp);
                            }
                        }
                    }
                }

                // Per-file paths, given or derived, take precedence; the single folder path is
                // used only when itemPaths is still empty.
                var filesToQuery = (itemPaths != null && itemPaths.Length > 0) ? itemPaths : paths;
                await foreach (var item in versionControlSession.GetFileStatus(filesToQuery, cancellationTokenEventHandler.CancellationTokenSource.Token))
                {
                    // A failure on one item is swallowed so the rest of the stream is still
                    // processed.
                    try
                    {
                        // Removing the entry marks the component as answered, so a repeated status
                        // for the same path is ignored and the fallback loop below skips it.
                        if (pathMap.ContainsKey(item.Item1) && pathMap.TryRemove(item.Item1, out var component) && component != null)
                        {
                            component.SetProperty("VersionStatus", item.Item2.ToString());
                        }
                    }
                    catch (Exception) { }
                }

                // All components without a status are considered unmodified, unless their file was not found.
                foreach (var comp in pathMap.Values)
                {
                    // A component whose FileStatus is NotFound keeps that as its VersionStatus;
                    // any other value, including null, falls back to Unmodified.
                    if ((string)comp.GetProperty("FileStatus") == VersionControlFileStatus.NotFound.ToString())
                        comp.SetProperty("VersionStatus", VersionControlFileStatus.NotFound.ToString());
                    else
                        comp.SetProperty("VersionStatus", VersionControlFileStatus.Unmodified.ToString());
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"{nameof(ComponentViewModel)}::{nameof(UpdateVersionControlStatusAsync)}");
            }
        }
        finally
        {
            ClosedAsync -= cancellationTokenEventHandler.HandleCancelAsync;
            // Disposed only after detaching, so ClosedAsync no longer reaches a disposed handler.
            cancellationTokenEventHandler.Dispose();
        }
    }
}
