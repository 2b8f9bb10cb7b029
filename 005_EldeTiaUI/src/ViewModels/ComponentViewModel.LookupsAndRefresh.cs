/*
 * Runs a selected component's lookup searches and manages the grid's rows, files, scripts and
 * command states. "Uses lookups" asks the component's template script, over an open database
 * connection, which components the selection references. "Used by lookups" first scans every data
 * template for lookups into the selection's tables, then loads those templates' components from
 * the session and queries each one in parallel behind a progress dialog. Other handlers mark rows
 * deleted, run scripts through a deployment log pane, react to file-system and property changes,
 * and reload the local database, file attributes, database state and version control status in
 * that order.
 */
using Catel.MVVM;

using EldeTia.Core.EventAggregator;
using EldeTia.Foundation.VersionControl;
using EldeTia.UI.ViewModels.Base;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTia.UI.ViewModels
{
    public sealed partial class ComponentViewModel : DocumentViewModel,
        IHandle<VersionControlEvent>,
        IHandle<VersionControlBranchEvent>
    {
        /// <summary>
        /// Finds the components the selected one references by running its template's script
        /// against the current database session, then shows them in a "Uses Lookups" document.
        /// Nothing happens without a selection and an open session, and templates that are not data
        /// components are ignored without a message.
        /// </summary>
        private async Task FindUsesLookupsAsync()
        {
            try
            {
                // The wait indicator is pushed here and popped on the normal path or in the catch
                // block; the finally block hides it in every case.
                _pleaseWaitService.Push("");

                if (SelectedComponent != null && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession != null)
                {
                    var referencedComponent = SelectedComponent.ProxiedObject;
                    // The template is matched on the component's DefinitionId, so a component
                    // whose definition is missing from the workspace templates cannot be searched.
                    var templateComponent = WorkspaceViewModel.TemplateComponents.FirstOrDefault(x => x.ComponentId.Equals(referencedComponent.DefinitionId));
                    if (templateComponent == null)
                    {
                        await MessageService.ShowErrorAsync($@"Template for {referencedComponent.Category}/{referencedComponent.FileName} was not found", "Template Not Found");
                        return;
                    }

                    if (!(templateComponent is Database.Template.DataComponent))
                    {
                        return;
                    }

                    var session = _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession;
                    // A null script means the template has no way to list references, and the
                    // method then ends with no message and no results document.
                    var script = GetComponentScript(session, templateComponent);

                    if (script != null)
                    {
                        List<Data.Model.Component> results = null;
                        // The connection is opened only for the GetReferences call and is disposed
                        // as soon as that call returns, before any dialog is shown.
                        using (var connection = session.GetConnection())
                        {
                            connection.Open();
                            results = script.GetReferences(referencedComponent, connection);
                        }

                        // A null result and an empty list are treated the same and reported as "no
                        // lookups found".
                        if (results == null || results.Count == 0)
                        {
                            await MessageService.ShowInformationAsync($"Could not find any lookups used by:{Environment.NewLine}{referencedComponent.Category}\\{referencedComponent.FileName}", "Uses Lookups");
                            return;
                        }
                        else
                        {
                            var resultsDocumentId = Helpers.DocumentId.UsesLookupsView.ToDescription();
                            var resultsDocumentContextId = Helpers.ContentId.ComponentContent.ToDescription();

                            // The referenced component and its result list are passed to the
                            // workspace, which opens the results under the uses-lookups document
                            // id.
                            WorkspaceViewModel.OpenComponentDocument(resultsDocumentId, resultsDocumentContextId, "Uses Lookups", referencedComponent, null, results);
                        }
                    }
                }

                _pleaseWaitService.Pop();
            }
            catch (Exception e)
            {
                _pleaseWaitService.Pop();
                await MessageService.ShowErrorAsync(e.Message, "Find Error");
            }
            finally
            {
                _pleaseWaitService.Hide();
            }
        }
        /// <summary>
        /// Enables the lookup search only when a row is selected, the license is valid, a database
        /// session exists and the selection's template is a data component. A template that cannot
        /// be found gives null, which fails the type test, so the command stays disabled.
        /// </summary>
        public bool CanFindUsedByLookups()
        {
            if (SelectedComponent != null && _isLicenseValid && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession != null)
            {
                var component = WorkspaceViewModel?.TemplateComponents?.FirstOrDefault(x => x.ComponentId.Equals(SelectedComponent.ProxiedObject.DefinitionId));
                if (component is Database.Template.DataComponent)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Finds the components that reference the selected one, in three phases. It first scans
        /// all data templates for lookups pointing at the selection's tables. It then loads the
        /// matching components from the database session into a dictionary. Finally it asks each
        /// loaded component for its references and keeps those that list the selected component.
        /// The results are shown in a "Used By Lookups" document or reported as empty.
        /// </summary>
        private async Task FindUsedByLookupsAsync()
        {
            // The parallel workers in the continuation below add to this shared list, so it is
            // guarded by a lock there.
            List<Data.Model.Component> results = new List<Data.Model.Component>();
            if (SelectedComponent != null && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession != null)
            {
                var referencedComponent = SelectedComponent.ProxiedObject;
                var templateComponent = WorkspaceViewModel.TemplateComponents.FirstOrDefault(x => x.ComponentId.Equals(referencedComponent.DefinitionId));
                if (templateComponent == null)
                {
                    await MessageService.ShowErrorAsync($@"Template for {referencedComponent.Category}/{referencedComponent.Name} was not found", "Template Not Found");
                    return;
                }

                if (templateComponent is Database.Template.DataComponent)
                {
                    var rootComponent = templateComponent as Database.Template.DataComponent;
                    var session = _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession;
                    // Holds the candidate templates. The Contains checks and breaks below add each
                    // template at most once, and the selected template itself can be added if it
                    // has lookups into its own tables.
                    var dataComponents = new List<Database.Template.DataComponent>();

                    // find all components that use lookups to the selected database specific components
                    foreach (var dataComponent in WorkspaceViewModel.TemplateComponents.OfType<Database.Template.DataComponent>())
                    {
                        foreach (var table in dataComponent.Tables)
                        {
                            foreach (var column in table.Columns)
                            {
                                if (column.Lookups != null && column.Lookups.Count > 0)
                                {
                                    foreach (var lookup in column.Lookups)
                                    {
                                        // A lookup counts only if it has a ReferenceId and its
                                        // Table equals, case-sensitively, one of the root
                                        // template's table names. For example, a column lookup to
                                        // "Orders" matches when the root template owns a table
                                        // named "Orders".
                                        if (lookup.ReferenceId != null && rootComponent.Tables.Any(t => t.TableName.Equals(lookup.Table)))
                                        {
                                            dataComponents.Add(dataComponent);
                                            break;
                                        }
                                    }

                                    // Once this template has matched, the column loop ends here,
                                    // so that column's XmlColumn xpaths are not examined for it.
                                    if (dataComponents.Contains(dataComponent))
                                    {
                                        break;
                                    }
                                }

                                // look in the xmlColumn xpath lookups as well
                                if (column.XmlColumn != null)
                                {
                                    // Each xpath tree is searched recursively against the root
                                    // template's tables, not against the template being scanned.
                                    foreach (var xpath in column.XmlColumn.Xpaths)
                                    {
                                        if (FindXpathLookup(xpath, rootComponent) != null)
                                        {
                                            dataComponents.Add(dataComponent);
                                            break;
                                        }
                                    }
                                }

                                // These two checks carry a match out of the column and table loops
                                // so the scan moves on to the next template.
                                if (dataComponents.Contains(dataComponent))
                                {
                                    break;
                                }
                            }

                            if (dataComponents.Contains(dataComponent))
                            {
                                break;
                            }
                        }
                    }

                    var progressViewModel = new ProgressViewModel();
                    var resultsDictionary = new Dictionary<string, Models.DynamicProxy<Data.Model.Component>>();

                    // The candidate templates are handed over together with the progress view
                    // model and the dictionary. The continuation below reads the dictionary's
                    // values once the tasks already registered on the progress view model have
                    // finished.
                    LoadDatabaseSessionComponents(session, progressViewModel, resultsDictionary, dataComponents.ToList<Database.Template.ITemplateComponent>());

                    // Task.WhenAll captures the Tasks collection as it is at this point, so the
                    // continuation waits for the loading work only. The child tasks it creates are
                    // added to the same progress view model afterwards.
                    progressViewModel.AddTask(Task.WhenAll(progressViewModel.Tasks).ContinueWith(task =>
                    {
                        try
                        {
                            // MaxDOP is passed to the scheduler as its concurrency level and is
                            // raised to 1 when lower. A setting of 0 or -3 gives 1, and a setting
                            // of 4 stays 4.
                            int value = Properties.Settings.Default.MaxDOP;
                            if (value < 1)
                            {
                                value = 1;
                            }

                            var taskFactory = new TaskFactory(new Core.Threading.LimitedConcurrencyLevelTaskScheduler(value));

                            foreach (var component in resultsDictionary.Values)
                            {
                                // Each worker looks up its component's template, runs that
                                // template's script over its own connection, and records the
                                // component if the returned references contain the selected
                                // component. Failures are logged and do not stop the other
                                // workers.
                                var childTask = taskFactory.StartNew(() =>
                                {
                                    try
                                    {
                                        var componentTemplate = WorkspaceViewModel.TemplateComponents.FirstOrDefault(x => x.ComponentId.Equals(component.ProxiedObject.DefinitionId));
                                        if (componentTemplate != null)
                                        {
                                            var script = GetComponentScript(session, componentTemplate);

                                            if (script != null)
                                            {
                                                List<Data.Model.Component> references = null;
                                                using (var connection = session.GetConnection())
                                                {
                                                    connection.Open();
                                                    references = script.GetReferences(component.ProxiedObject, connection);
                                                }

                                                // Contains on the reference list uses the Component
                                                // type's equality to recognise the selected
                                                // component among the returned references.
                                                if (references != null && references.Contains(referencedComponent))
                                                {
                                                    // The lock keeps the shared results list consistent,
                                                    // and the inner Contains check stops the same
                                                    // component from being added twice.
                                                    lock (results)
                                                    {
                                                        if (!results.Contains(component.ProxiedObject))
                                                        {
                                                            results.Add(component.ProxiedObject);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        Log.Error(exception);
                                    }
                                    finally
                                    {
                                        // Every worker reports completion in its finally block,
                                        // whether it matched, found nothing or failed. The
                                        // continuation reports once more for itself in its own
                                        // finally block.
                                        progressViewModel.TaskCompleted();
                                    }
                                }, progressViewModel.CancellationToken);

                                progressViewModel.AddTask(childTask);
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.Error(exception);
                        }
                        finally
                        {
                            progressViewModel.TaskCompleted();
                        }

                    }, progressViewModel.CancellationToken));

                    // The dialog stays open while the work runs. The cancellation token passed to
                    // the continuation and its workers comes from this progress view model.
                    await _uiVisualizerService.ShowDialogAsync(progressViewModel);

                    // await for any queries that had timeout errors, so they don't bubble up as unhandled exceptions on the TaskScheduler
                    await Task.WhenAll(progressViewModel.Tasks);

                    // The results list is read here only after every registered task has been
                    // awaited, so no worker is still adding to it.
                    if (results.Count == 0)
                    {
                        await MessageService.ShowInformationAsync($"Could not find any components using:{Environment.NewLine}{referencedComponent.Category}\\{referencedComponent.FileName}", "Used By Lookups");
                    }
                    else
                    {
                        var resultsDocumentId = Helpers.DocumentId.IsUsedByLookupsView.ToDescription();
                        var resultsDocumentContextId = Helpers.ContentId.ComponentContent.ToDescription();

                        WorkspaceViewModel.OpenComponentDocument(resultsDocumentId, resultsDocumentContextId, "Used By Lookups", referencedComponent, null, results);
                    }
                }
            }
        }
        /// <summary>
        /// Returns dataComponent if this xpath, or any nested xpath reached by recursion, has a
        /// lookup with a ReferenceId whose table belongs to it; otherwise returns null. Child
        /// xpaths are searched whether or not this node has lookups of its own.
        /// </summary>
        private Database.Template.DataComponent FindXpathLookup(Database.Template.XmlColumnXpath xpath, Database.Template.DataComponent dataComponent)
        {
            // The current node's own lookups are tested first, so a match here returns before any
            // child xpath is visited.
            if (xpath.Lookups != null && xpath.Lookups.Count > 0)
            {
                foreach (var lookup in xpath.Lookups)
                {
                    if (lookup.ReferenceId != null && dataComponent.Tables.Any(t => t.TableName.Equals(lookup.Table)))
                    {
                        return dataComponent;
                    }
                }
            }

            // The search goes depth-first and stops at the first child subtree that matches; null
            // or empty Xpaths end the recursion.
            if (xpath.Xpaths != null && xpath.Xpaths.Count > 0)
            {
                foreach (var childXpath in xpath.Xpaths)
                {
                    var result = FindXpathLookup(childXpath, dataComponent);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Deleting needs only a selected row and a valid license; no database or version control
        /// session is required.
        /// </summary>
        public bool CanDeleteSelectedRows()
        {
            return SelectedComponent != null && _isLicenseValid;
        }
        /// <summary>
        /// Marks the selected rows as deleted in batches and then refreshes the status image from
        /// the model's dirty state. When more than 1000 rows are selected, the list is split with
        /// ChunkBy and each chunk runs as its own task; otherwise one task handles the whole list.
        /// </summary>
        public async Task DeleteSelectedRowsAsync()
        {
            if (SelectedComponent != null)
            {
                try
                {
                    _pleaseWaitService.Push("");

                    var selected = SelectedItems.OfType<Models.DynamicProxy<Data.Model.Component>>().ToList();
                    var tasks = new List<Task>();
                    if (selected.Count > 1000)
                    {
                        foreach (var chunk in selected.ChunkBy(1000))
                        {
                            tasks.Add(DeleteSelectedChunkAsync(chunk));
                        }
                    }
                    else
                    {
                        tasks.Add(DeleteSelectedChunkAsync(selected));
                    }

                    // The wait indicator is popped only after every chunk task has finished. The
                    // finally block hides the indicator even if a chunk throws.
                    await Task.WhenAll(tasks.ToArray());
                    _pleaseWaitService.Pop();
                }
                finally
                {
                    _pleaseWaitService.Hide();
                }
            }

            // This runs with or without a selection, so the status image always matches
            // HasDirtyModel after the command.
            SetStatusImage(HasDirtyModel);
        }
        /// <summary>
        /// Works on the dispatcher so the collection and proxies change on the UI thread. An empty
        /// chunk returns at once.
        /// </summary>
        private async Task DeleteSelectedChunkAsync(List<Models.DynamicProxy<Data.Model.Component>> chunk)
        {
            if (chunk.Count == 0)
            {
                return;
            }

            await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Rows never persisted are removed from the collection outright, because they
                    // have nothing on disk to mark as deleted.
                    ComponentsCollection.RemoveRange(chunk.Where(i => i.IsPersisted == false).ToList());
                    // Persisted rows are kept but flagged. Rows already marked deleted are
                    // skipped, so a second delete adds no further undo entries.
                    foreach (var component in chunk.Where(i => i.IsPersisted == true && i.IsDeleted == false))
                    {
                        component.SetMember("FileStatus", VersionControlFileState.NotFound.ToString());
                        component.IsDeleted = true;
                        // The undo entry records IsDeleted with its previous value false, so
                        // undoing restores the row. Rows with no undo collection are still marked
                        // deleted.
                        component.UndoRedoCollection?.ApplyChange(component, "IsDeleted", false);
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed, so a failing chunk does not fault the
                    // Task.WhenAll in the caller.
                    Log.Error(e, "ComponentViewModel::DeleteSelectedChunkAsync");
                }
            });
        }
        /// <summary>
        /// Keeps VersionControlPath in step with the workspace; other property names and a null
        /// workspace are ignored.
        /// </summary>
        private void WorkspaceViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if ("VersionControlComponentPath".Equals(e.PropertyName) && WorkspaceViewModel != null)
            {
                VersionControlPath = WorkspaceViewModel.VersionControlComponentPath;
            }
        }
        /// <summary>
        /// Execution needs at least one selected item; unlike most commands here it checks
        /// SelectedItems rather than SelectedComponent.
        /// </summary>
        private bool CanExecuteScript()
        {
            return _isLicenseValid && SelectedItems != null && SelectedItems.Count > 0;
        }
        /// <summary>
        /// Opens the connection dialog in execution mode on the dispatcher; the overload below
        /// receives the dialog's result when it closes.
        /// </summary>
        private async Task ExecuteScript()
        {
            if (SelectedComponent != null)
            {
                var viewModel = new DatabaseConnectionViewModel { IsExecutionModeEnabled = true };
                await Wpf.Core.Helpers.DispatcherHelper.CurrentDispatcher.BeginInvoke(new Action(() => _uiVisualizerService.ShowDialogAsync(viewModel, ExecuteScript)));
            }
        }
        /// <summary>
        /// Runs only when the dialog returns OK with a connection view model. It reads each
        /// selected component's local file as UTF-8 into a script item, using the component's
        /// relative file name as context, or an empty string when there is none.
        /// </summary>
        private void ExecuteScript(object sender, Catel.Services.UICompletedEventArgs e)
        {
            if (e.DataContext is DatabaseConnectionViewModel viewModel && viewModel.MessageResult == Catel.Services.MessageResult.OK)
            {
                Catel.Threading.TaskHelper.RunAndWaitAsync(() =>
                {
                    try
                    {
                        var scripts = new List<Core.Models.Interfaces.IScriptItem>();
                        foreach (var component in SelectedItems.OfType<Models.DynamicProxy<Data.Model.Component>>())
                        {
                            string script;
                            using (System.IO.StreamReader sr = new System.IO.StreamReader(GetLocalFileName(component), System.Text.Encoding.UTF8))
                            {
                                script = sr.ReadToEnd();
                            }

                            var item = new Core.Models.ScriptItem
                            {
                                Script = script,
                                Context = component.ProxiedObject.RelativeFileName ?? ""
                            };

                            scripts.Add(item);
                        }

                        // The pane is created and added on the UI thread, and the new pane becomes
                        // the active content.
                        Wpf.Core.Helpers.DispatcherHelper.CurrentDispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                var deploymentLogViewModel = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();
                                deploymentLogViewModel.ContentId = Guid.NewGuid().ToString();
                                _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.Panes.Add(deploymentLogViewModel);
                                _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.ActiveContent = deploymentLogViewModel;

                                // The deployment starts in the pane's InitializedAsync handler, so
                                // it runs only once the pane has initialized. It then runs on a
                                // task-pool task, using the execution mode, reversal mode and
                                // session chosen in the dialog.
                                deploymentLogViewModel.InitializedAsync += (s, args) => Task.Factory.StartNew((o) =>
                                {
                                    deploymentLogViewModel.RunDeployment("component", scripts, viewModel.SelectedExecutionMode, viewModel.SelectedReversalMode, viewModel.DatabaseSession).ConfigureAwait(false);
                                }, CancellationToken.None);
                            }
                            catch (Exception exception)
                            {
                                Log.Error(exception);
                            }
                        });
                    }
                    catch (Exception exception)
                    {
                        // Any failure while reading the script files is logged under this message,
                        // and no deployment pane is opened.
                        Log.Error(exception, "Failed to connect database session");
                    }
                });
            }
        }
        /// <summary>
        /// Handles a file change on disk by finding the first row whose relative file name ends
        /// with the changed path, compared case-insensitively. It refreshes that row's version
        /// control status and clears its extraction data. It then reapplies file attributes, resets
        /// its undo history and pushes the component to the repository. Paths with no matching row
        /// are ignored.
        /// </summary>
        private void FileSystemWatcher_Event(object sender, System.IO.FileSystemEventArgs e)
        {
            string relativePath = GetRelativePath(e.FullPath);
            var componentProxy = ComponentsCollection.FirstOrDefault(c => c.ProxiedObject.RelativeFileName.EndsWith(relativePath, StringComparison.OrdinalIgnoreCase));
            if (componentProxy != null)
            {
                Catel.Threading.TaskHelper.RunAndWaitAsync(async () =>
                {
                    await UpdateVersionControlStatusAsync(GetRelativePath(componentProxy)).ConfigureAwait(false);
                });

                // Clearing ExtractedDate and ExtractedFrom and resetting undo history treat the
                // file on disk as the new baseline for this row.
                componentProxy.SetProperty("ExtractedDate", null);
                componentProxy.SetProperty("ExtractedFrom", string.Empty);
                ApplyFileSystemAttributes(componentProxy, false);
                ComponentsCollection.UndoRedoReset(componentProxy);
                _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService.UpdateComponents(new List<Data.Model.Component> { componentProxy.ProxiedObject });
            }
        }
        /// <summary>
        /// Reloads in a fixed order: the local database, then file attributes for every category,
        /// then database state if a session exists. The version control status is refreshed last.
        /// Any exception is logged and ends the method before that status refresh, while the
        /// finally block still pops the wait indicator.
        /// </summary>
        public async Task ReloadAsync()
        {
            try
            {
                _pleaseWaitService.Push("");
                await LoadLocalDatabaseAsync(false).ConfigureAwait(false);

                OnWorkspaceRefreshExecute();

                if (_dbSessionService.DatabaseSessionModel.CurrentDatabaseSession != null)
                {
                    await DatabaseRefreshAsync(false).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "ComponentViewModel::ReloadAsync");
                return;
            }
            finally
            {
                _pleaseWaitService.Pop();
            }

            await UpdateVersionControlStatusAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Reuses the extract command with its flag set to true, which selects the delete-script
        /// variant.
        /// </summary>
        private async Task ExtractDeleteScriptExecute()
        {
            await ExtractComponentExecute(true);
        }
        /// <summary>
        /// Like extraction, this needs both a selected component and an open database session.
        /// </summary>
        private bool ExtractDeleteScriptCanExecute()
        {
            return SelectedComponent != null && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession != null;
        }
        /// <summary>
        /// Reapplies file-system attributes to every row, one task per distinct category, and
        /// blocks until all category tasks finish. Both directories are created first when they do
        /// not exist.
        /// </summary>
        private void OnWorkspaceRefreshExecute()
        {
            if (!System.IO.Directory.Exists(DirectoryName)) { System.IO.Directory.CreateDirectory(DirectoryName); }
            if (!System.IO.Directory.Exists(WorkingDirectory)) { System.IO.Directory.CreateDirectory(WorkingDirectory); }

            var source = new CancellationTokenSource();

            try
            {
                _pleaseWaitService.Push("");

                var tasks = new List<Task>();
                // Categories are made distinct without regard to case, so "Tables" and "tables"
                // give one task.
                var categories = ComponentsCollection.Select(c => c.ProxiedObject.Category).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                for (int i = 0; i < categories.Length; i++)
                {
                    string categoryName = categories[i];
                    tasks.Add(Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            var updatedFiles = new System.Collections.Generic.HashSet<string>();

                            Models.DynamicProxy<Data.Model.Component>[] pcs;
                            // The collection is copied under _lockObject so each category task
                            // works on a stable array while other tasks read the collection.
                            lock (_lockObject)
                            {
                                // This filter compares the category case-sensitively against the
                                // distinct name chosen above.
                                pcs = ComponentsCollection.Where(c => categoryName.Equals(c.ProxiedObject.Category)).ToArray();
                            }

                            foreach (var pc in pcs)
                            {
                                updatedFiles.Add(pc.ProxiedObject.FileName);
                                ApplyFileSystemAttributes(pc, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged per category and does not stop the other
                            // categories or make WaitAll throw.
                            Log.Error("Loading Local Workspace Failed for Category {0}", categoryName, ex);
                        }
                    }, source.Token));
                }

                Task.WaitAll(tasks.ToArray());
                // Save and Save.SaveAll recheck CanExecute because the file attributes just
                // applied can change which rows need saving.
                SaveCommand.RaiseCanExecuteChanged();
                var command = CommandManager.GetCommand("Save.SaveAll") as Catel.MVVM.Command;
                if (command != null)
                {
                    command.RaiseCanExecuteChanged();
                }
            }
            finally
            {
                _pleaseWaitService.Pop();
                // The token source is never cancelled here and is disposed after WaitAll, once no
                // task can still observe it.
                source.Dispose();
            }
        }
        /// <summary>
        /// Only a change of CurrentDatabaseSession refreshes the commands whose CanExecute depends
        /// on the session; other property changes are ignored.
        /// </summary>
        private void DatabaseSessionModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("CurrentDatabaseSession"))
            {
                DatabaseRefreshCommand.RaiseCanExecuteChanged();
                ExtractComponentCommand.RaiseCanExecuteChanged();
                ExtractDeleteScriptCommand.RaiseCanExecuteChanged();
                FindUsedByLookupsCommand.RaiseCanExecuteChanged();
                FindUsesLookupsCommand.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// Rechecks every command whose CanExecute depends on the current selection.
        /// </summary>
        private void SelectionChanged()
        {
            ExecuteScriptCommand.RaiseCanExecuteChanged();
            ExtractComponentCommand.RaiseCanExecuteChanged();
            SaveSelectedCommand.RaiseCanExecuteChanged();
            UndoSelectedCommand.RaiseCanExecuteChanged();
            VersionControlRefreshSelectedCommand.RaiseCanExecuteChanged();
            CompareOriginalCommand.RaiseCanExecuteChanged();
            CompareDirectoryCommand.RaiseCanExecuteChanged();
            UndoChangesCommand.RaiseCanExecuteChanged();
            ViewHistoryCommand.RaiseCanExecuteChanged();
            GetLatestCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Shows the history dialog for the selected file, built from the workspace component path
        /// and the row's relative file name.
        /// </summary>
        private async Task OpenViewHistoryAsync()
        {
            if (SelectedComponent != null)
            {
                var viewModel = _viewModelFactory.CreateViewModel<VersionControlHistoryViewModel>(System.IO.Path.Combine(WorkspaceViewModel.WorkspaceContext.ComponentPath, SelectedComponent.ProxiedObject.RelativeFileName));
                await _uiVisualizerService.ShowDialogAsync(viewModel);
            }
        }
        /// <summary>
        /// History needs an active version control session, a valid license and a selected
        /// component.
        /// </summary>
        private bool OpenViewHistoryCanExecute()
        {
            return (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession != null && _isLicenseValid && SelectedComponent != null);
        }
        private bool OpenInternalCanExecute()
        {
            return (SelectedComponent != null && _isLicenseValid);
        }
        /// <summary>
        /// Fills in missing source and working file names before opening the editor, so existing
        /// values are kept. For example, with DirectoryName "Src" and RelativeFileName
        /// "Tables\A.sql", SourceFileName becomes "Src\Tables\A.sql".
        /// </summary>
        private void OpenInternalExecute()
        {
            if (SelectedComponent != null)
            {
                if (string.IsNullOrWhiteSpace((string)SelectedComponent.GetProperty("SourceFileName")))
                {
                    SelectedComponent.SetProperty("SourceFileName", System.IO.Path.Combine(DirectoryName, SelectedComponent.ProxiedObject.RelativeFileName));
                }

                if (string.IsNullOrWhiteSpace((string)SelectedComponent.GetProperty("WorkingFileName")))
                {
                    SelectedComponent.SetProperty("WorkingFileName", System.IO.Path.Combine(WorkingDirectory, SelectedComponent.ProxiedObject.RelativeFileName));
                }

                WorkspaceViewModel.OpenSqlEditorDocument(SelectedComponent);
            }
        }
        /// <summary>
        /// Commit needs a selection, a valid license and a current version control session. A null
        /// session model is treated as no session.
        /// </summary>
        private bool CanCommit()
        {
            if (SelectedComponent != null && _isLicenseValid)
            {
                return _versionControlSessionService.VersionControlSessionModel?.CurrentVersionControlSession != null;
            }

            return false;
        }
    }
}
