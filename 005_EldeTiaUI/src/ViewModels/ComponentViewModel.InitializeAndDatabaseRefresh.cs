/*
 * Builds the component document's collection and keeps it in step with the workspace repository,
 * the file system and version control. InitializeAsync runs under a busy indicator: it sets up the
 * Git and TFS view models, loads the local database, optionally refreshes from the current
 * database session, and then watches the component directory for .sql changes.
 * DatabaseRefreshAsync streams components from the repository service and either updates matching
 * proxies in place or appends new ones. The chunk helpers push deletes, inserts and updates to the
 * repository and the collection and then reapply file-system attributes. Refresh and
 * version-control updates hook ClosedAsync so that closing the document cancels their streaming.
 */
namespace EldeTia.UI.ViewModels
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Catel;
    using Catel.Collections;
    using Catel.Data;
    using Catel.IoC;
    using Catel.Logging;
    using Catel.MVVM;
    using Catel.Services;
    using Catel.Threading;
    using Core.EventAggregator;
    using Core.Extensions;
    using Core.Messaging;
    using Data;
    using Data.Model;
    using EldeTia.Foundation.CodeFormatter;
    using EldeTia.Foundation.VersionControl;
    using EldeTia.LicenseManager;
    using Foundation;
    using Git.Extensions;
    using Helpers;
    using MethodTimer;
    using Microsoft.Extensions.Logging;
    using Model;
    using Models;
    using Services;
    using Telerik.Windows;
    using Telerik.Windows.Controls;
    using TeamFoundation.v2010.VersionControl;
    using ViewModels.Base;
    using Wpf;
    using MessageBoxButton = Catel.Windows.MessageBoxButton;
    using MessageBoxImage = Catel.Windows.MessageBoxImage;
    using MessageBoxResult = Catel.Windows.MessageBoxResult;

    public sealed partial class ComponentViewModel
        : DocumentViewModel,
          IHandle<VersionControlEvent>,
          IHandle<VersionControlBranchEvent>
    {
        #region Initialization

        [Time]
        private async Task InitializeAsync()
        {
            // The license result is cached in a field before any other setup step runs.
            _isLicenseValid = License.Instance.IsLicenseValid();

            // IsBusy is raised before the try block so that the finally block can always lower it,
            // even when a step throws.
            IsBusy = true;

            try
            {
                // Each Push is paired with the Pop in the finally block, so the wait indicator is
                // removed on success and on failure.
                _pleaseWaitService.Push();

                await InitializeGitComponentViewModel();

                InitializeTfsComponentViewModel();

                await LoadLocalDatabaseAsync();

                // Components named in ComponentFilter are loaded only when the filter exists; a
                // null filter skips this step.
                if (ComponentFilter != null)
                {
                    LoadNewComponents(ComponentFilter);
                }

                ApplicationSettings = _settingsService.ApplicationSettings;

                OnWorkspaceRefreshExecute();

                VersionControlPath = WorkspaceViewModel.VersionControlComponentPath;

                // The empty property pattern matches any non-null session. A null service, model
                // or session skips the Git/TFS flags and the event subscription, so this view
                // receives version control events only when a session existed at startup.
                switch (_versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession)
                {
                    case { } currentVersionControlSession:
                        IsGitVersionControlSystem = currentVersionControlSession.VersionControlSystem.IsGitRepository();
                        IsTfsVersionControlSystem = currentVersionControlSession.VersionControlSystem.IsTfsRepository();
                        _eventAggregatorService.Subscribe(this);
                        break;
                }

                // Refreshing with reload false turns every streamed component into a new proxy
                // without matching it against existing entries. ConfigureAwait(false) lets the
                // rest of this method, including the watcher setup and the finally block, continue
                // off the original context.
                if (_dbSessionService.DatabaseSessionModel.CurrentDatabaseSession is not null)
                {
                    await DatabaseRefreshAsync(false).ConfigureAwait(false);
                }

                var directoryName = DirectoryName;

                // With no category filter, the watcher covers DirectoryName and all its
                // subdirectories. With DirectoryName "C:\Repo" and CategoryFilter "Views", it
                // covers only the top level of "C:\Repo\Views".
                var includeSubdirectories = true;

                if (!string.IsNullOrWhiteSpace(CategoryFilter))
                {
                    includeSubdirectories = false;
                    directoryName         = Path.Combine(DirectoryName, CategoryFilter);
                }

                // FileSystemWatcher throws if its directory does not exist, so the directory is
                // created first.
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                // Renamed, Changed and Created events for *.sql files all go to one shared
                // handler.
                _fileSystemWatcher                     = new FileSystemWatcher(directoryName, "*.sql");
                _fileSystemWatcher.IncludeSubdirectories = includeSubdirectories;
                _fileSystemWatcher.Renamed             += FileSystemWatcher_Event;
                _fileSystemWatcher.Changed             += FileSystemWatcher_Event;
                _fileSystemWatcher.Created             += FileSystemWatcher_Event;
                // Raising is enabled only after every handler is attached, so no early event is
                // missed by a handler.
                _fileSystemWatcher.EnableRaisingEvents =  true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; the finally block still clears the busy
                // state and the method goes on to the status update.
                Log.Error(ex, nameof(ComponentViewModel) + "::" + nameof(InitializeAsync));
            }
            finally
            {
                _pleaseWaitService.Pop();

                IsBusy = false;
            }

            // This runs after the busy indicator is cleared and outside the try block, so an
            // exception thrown here is not caught by the handler above.
            UpdateVersionControlStatusNoWait();
        }

        #endregion

        #region Methods

        #region DatabaseRefreshAsync Method

        /// <summary>
        /// The database refresh async.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task DatabaseRefreshAsync(bool reload)
        {
            // A document that is not persisted is left untouched and no repository query is made.
            if (!IsPersisted)
            {
                return;
            }

            IAsyncEnumerable<Component> components = null;

            // The query is chosen in this order: the All Components view key first, then a
            // non-empty category, then a non-empty component list. If none applies, the method
            // returns before touching the collection.
            if (DocumentId.AllComponentsView.ToDescription().Equals(DocumentKey))
            {
                components = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService.GetComponents();
            }
            else if (!string.IsNullOrEmpty(CategoryFilter))
            {
                components = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService.GetComponents(CategoryFilter);
            }
            else if (ComponentFilter is {Count: > 0})
            {
                components = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService.GetComponents(ComponentFilter);
            }
            else
            {
                return;
            }

            // Each call gets its own token source. Hooking its cancel handler to ClosedAsync lets
            // closing the document stop the enumeration, and the handler is unhooked in finally so
            // it does not outlive the call.
            var eventHandler = new CancellationTokenEventHandler(new CancellationTokenSource());

            ClosedAsync += eventHandler.HandleCancelAsync;

            try
            {
                // Notification and undo/redo are switched off for the bulk load and switched back
                // on in finally, whether the load completes, fails or is cancelled.
                ComponentsCollection.ObservableEnabled = false;
                ComponentsCollection.UndoRedoEnabled   = false;

                // await using disposes the async enumerator even when MoveNextAsync throws or is
                // cancelled.
                await using (var enumerator = components.WithCancellation(eventHandler.CancellationTokenSource.Token).GetAsyncEnumerator())
                {
                    while (await enumerator.MoveNextAsync())
                    {
                        var proxyObject = enumerator.Current;

                        DynamicProxy<Component> dynamicProxy = null;

                        // Only a reload looks for an existing proxy. It matches by both Category
                        // and Name and scans the whole collection once for each streamed
                        // component.
                        if (reload)
                        {
                            dynamicProxy = ComponentsCollection.FirstOrDefault(c => c.ProxiedObject.Category.Equals(proxyObject.Category) &&
                                                                                    c.ProxiedObject.Name.Equals(proxyObject.Name));
                        }

                        if (dynamicProxy is not null)
                        {
                            // Replacing ProxiedObject keeps the same proxy instance in the
                            // collection, so properties already set on it stay in place.
                            dynamicProxy.ProxiedObject = proxyObject;
                        }
                        else
                        {
                            dynamicProxy = new DynamicProxy<Component>(proxyObject);
                            // Only new proxies get IsInBasket set; proxies reused on reload keep
                            // their earlier value.
                            dynamicProxy.SetProperty("IsInBasket", _basketService.IsComponentInBasket(dynamicProxy));
                            ComponentsCollection.Add(dynamicProxy);
                        }

                        dynamicProxy.IsPersisted = true;
                        // The second argument is true on a first load and false on a reload.
                        ApplyFileSystemAttributes(dynamicProxy, !reload);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(ComponentViewModel) + "::" + nameof(LoadLocalDatabaseAsync));
            }
            finally
            {
                ClosedAsync -= eventHandler.HandleCancelAsync;

                ComponentsCollection.ObservableEnabled = true;
                ComponentsCollection.UndoRedoEnabled   = true;
            }
        }

        #endregion

        /// <summary>
        /// The delete chunk.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="deleteChunk">The delete Chunk.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        [Time]
        private async Task DeleteChunkAsync(CancellationToken cancellationToken, List<DynamicProxy<Component>> deleteChunk)
        {
            // The repository delete and the collection removal happen before any cancellation
            // check. A cancelled call has therefore already removed the records, and only the file
            // deletion is skipped.
            _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService.DeleteComponents(deleteChunk.Select(c => c.ProxiedObject)
                                                                                                                     .ToList());

            ComponentsCollection.RemoveRange(deleteChunk);

            var deleteWorkingDirectoryFiles = new List<FileInfo>();
            var deleteDirectoryFiles        = new List<FileInfo>();

            foreach (var dynamicProxy in deleteChunk)
            {
                try
                {
                    // Returning here drops every file collected so far as well, so no file from
                    // this chunk is deleted.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Each component's file is looked up under both roots. With RelativeFileName
                    // "Tables\Orders.sql", both WorkingDirectory\Tables\Orders.sql and
                    // DirectoryName\Tables\Orders.sql are checked.
                    var workingDirectoryPath = Path.Combine(WorkingDirectory, dynamicProxy.ProxiedObject.RelativeFileName);

                    if (File.Exists(workingDirectoryPath))
                    {
                        deleteWorkingDirectoryFiles.Add(new FileInfo(workingDirectoryPath));
                    }

                    var directoryPath = Path.Combine(DirectoryName, dynamicProxy.ProxiedObject.RelativeFileName);

                    if (File.Exists(directoryPath))
                    {
                        deleteDirectoryFiles.Add(new FileInfo(directoryPath));
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one component is logged and the loop moves on to the next one.
                    Log.Error(ex);
                }
            }

            // The two file lists are deleted concurrently, each in parallel through PLINQ. A
            // failed delete surfaces inside its own action and is logged there, so Task.WhenAll
            // does not fault because of it.
            var tasks = new Task[]
            {
                TaskHelper.RunAndWaitAsync(new Action[] {
                                                            () =>
                                                            {
                                                                try
                                                                {
                                                                    deleteWorkingDirectoryFiles.AsParallel()
                                                                                               .ForAll(f => { f.Delete(); });
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    Log.Error(ex);
                                                                }
                                                            }
                                                        }),
                TaskHelper.RunAndWaitAsync(new Action[] {
                                                            () =>
                                                            {
                                                                try
                                                                {
                                                                    deleteDirectoryFiles.AsParallel()
                                                                                        .ForAll(f => { f.Delete(); });
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    Log.Error(ex);
                                                                }
                                                            }
                                                        })
            };

            // The method completes only when both deletion actions have finished.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// The insert chunk.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="insertChunk">The insert Chunk.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        [Time]
        private async Task InsertChunkAsync(CancellationToken cancellationToken, List<DynamicProxy<Component>> insertChunk)
        {
            // The repository insert, the collection add and the attribute pass all run inside one
            // action awaited through RunAndWaitAsync.
            await TaskHelper.RunAndWaitAsync(new Action[] {() =>
                                                          {
                                                              // When CurrentWorkspaceViewModel is null, the
                                                              // null-conditional skips the repository insert, but
                                                              // the proxies are still added to the collection
                                                              // below.
                                                              _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel?.RepositoryService
                                                                               .InsertComponents(insertChunk.Select(c => c.ProxiedObject)
                                                                                                            .ToList());

                                                              ComponentsCollection.AddRange(insertChunk);

                                                              // Cancellation only skips the attribute pass for
                                                              // proxies not yet reached; the repository and
                                                              // collection changes are already done by then.
                                                              insertChunk.AsParallel()
                                                                         .ForAll(dynamicProxy => {
                                                                                     if (cancellationToken.IsCancellationRequested)
                                                                                     {
                                                                                         return;
                                                                                     }

                                                                                     ApplyFileSystemAttributes(dynamicProxy, false);
                                                                                 });
                                                          }});
        }

        /// <summary>
        /// The update component version control attributes.
        /// </summary>
        /// <param name="itemPaths">The item paths.</param>
        private async Task UpdateComponentVersionControlAttributesAsync(string[] itemPaths)
        {
            // This uses the same ClosedAsync cancellation hook as DatabaseRefreshAsync and unhooks
            // it in finally.
            var eventHandler = new CancellationTokenEventHandler(new CancellationTokenSource());

            ClosedAsync += eventHandler.HandleCancelAsync;

            try
            {
                // The map is keyed by RelativeFileName. TryAdd keeps the first component for a
                // duplicate name, so a later duplicate is reset but never receives tracking data.
                var fileMap = new ConcurrentDictionary<string, DynamicProxy<Component>>();

                foreach (var component in Components)
                {
                    fileMap.TryAdd(component.ProxiedObject.RelativeFileName, component);

                    // Every component is reset before tracking data arrives, so files missing from
                    // the Git output end up with cleared attributes.
                    ResetVersionControlAttributes(component);
                }

                // Each tuple pairs a path with its tracking data. A path is applied only when it
                // equals a RelativeFileName key exactly, with case-sensitive string comparison;
                // any other path is ignored.
                await foreach (var tuple in _gitService.AsyncTrackingInformation(itemPaths)
                                                       .WithCancellation(eventHandler.CancellationTokenSource.Token))
                {
                    if (fileMap.TryGetValue(tuple.Item1, out var component1))
                    {
                        ApplyVersionControlAttributes(component1, tuple.Item2);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, including cancellation when the document closes, are logged and not
                // rethrown.
                Log.Error(ex);
            }
            finally
            {
                ClosedAsync -= eventHandler.HandleCancelAsync;
            }
        }

        /// <summary>
        /// The update chunk.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="updateChunk">The update Chunk.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        [Time]
        private async Task UpdateChunkAsync(CancellationToken cancellationToken, List<DynamicProxy<Component>> updateChunk)
        {
            // Updates write to the repository and then reapply file-system attributes. Unlike
            // inserts, they do not add anything to the collection.
            await TaskHelper.RunAndWaitAsync(new Action[] {() =>
                                                          {
                                                              _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel?.RepositoryService
                                                                               .UpdateComponents(updateChunk.Select(c => c.ProxiedObject)
                                                                                                            .ToList());

                                                              updateChunk.AsParallel()
                                                                         .ForAll(dynamicProxy => {
                                                                                     // As with inserts, cancellation only stops the
                                                                                     // attribute pass; the repository update has already
                                                                                     // been issued.
                                                                                     if (cancellationToken.IsCancellationRequested)
                                                                                     {
                                                                                         return;
                                                                                     }

                                                                                     ApplyFileSystemAttributes(dynamicProxy, false);
                                                                                 });
                                                          }});
        }

        #endregion
    }
}
