/*
 * Lists workspace components as a document, extracts each one from a database session into a
 * script file, and wires up the commands and change handlers around that list. ExtractComponent
 * finds the component's template in the current workspace and gets a scripter from
 * GetComponentScript, which caches one script per template under _lockObject until UpdateTemplate
 * evicts it. It then writes the script to an output directory and deletes the new file when it
 * matches the existing copy. The constructor stores the services, subscribes to workspace, version
 * control, database and basket changes, and registers most commands in CommandDictionary under
 * string keys. Changes to the undo list switch the tab icon between clean and dirty through
 * SetStatusImage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Catel;
using Catel.Configuration;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Runtime.Serialization;
using Catel.Runtime.Serialization.Xml;
using Catel.Services;
using Catel.Threading;
using Catel.Windows;
using Catel.Windows.Threading;
using EldeTia.Core;
using EldeTia.Core.EventAggregator;
using EldeTia.Core.Services.Interfaces;
using EldeTia.Core.Utils;
using EldeTia.Data.Extensions;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.Factory;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Foundation;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git.Extensions;
using EldeTia.Jira.Extensions;
using EldeTia.PackageManager;
using EldeTia.PackageManager.Models;
using EldeTia.Rally.Extensions;
using EldeTia.SqlServer;
using EldeTia.TeamFoundation.Extensions;
using EldeTia.UI.Events;
using EldeTia.UI.Helpers;
using EldeTia.UI.Models;
using EldeTia.UI.Rules;
using EldeTia.UI.Services;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using EldeTia.UI.Wrappers;
using EldeTia.Wpf.Core.Helpers;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Search;
using Microsoft.Extensions.Logging;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace EldeTia.UI.ViewModels
{
    /// <summary>
    /// Component view model.
    /// </summary>
    public sealed partial class ComponentViewModel : DocumentViewModel,
        IHandle<
        VersionControlEvent>,
        IHandle<
        VersionControlBranchEvent>

    {
        /// <summary>
        /// Extract a single component to file system from database
        /// </summary>
        /// <param name="itemComponent">Component to extract</param>
        /// <param name="session">Session</param>
        /// <param name="outputDirectory">Output directory path</param>
        /// <param name="asDelete">Create a delete script</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="clean">Clean</param>
        private async Task<List<string>> ExtractComponent(DynamicProxy<Component> itemComponent, IDatabaseSession session, string outputDirectory, bool asDelete, CancellationToken cancellationToken, bool clean = true)
        {
            // Failures come back as messages in this list rather than as exceptions, so an empty
            // list means success; a TaskCanceledException adds no message, so a cancelled run can
            // also return an empty list.
            var errorList = new List<string>();
            try
            { 
                // The template is matched by the component's DefinitionId against the workspace
                // templates; a null result sends control to the else branch, which reports the
                // missing template or missing database object.
                var componentModel = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.TemplateComponents.FirstOrDefault(x => x.ComponentId.Equals(itemComponent.ProxiedObject.DefinitionId));
                // ---------------------------------------------------------------
                // Validate component
                // ---------------------------------------------------------------
                if (componentModel != null)
                {
                    // ---------------------------------------------------------------
                    // The final path of the output file
                    // ---------------------------------------------------------------
                    var outputFilePath = Path.Combine(outputDirectory, itemComponent.ProxiedObject.RelativeFileName);
                    // FileInfo is used only to get the parent folder; DirectoryName is null when
                    // the combined path has no parent, such as a drive root, and that case is
                    // reported as an error before any scripting starts.
                    var finalFileInfo = new FileInfo(outputFilePath);
                    if (finalFileInfo.DirectoryName == null)
                    {
                        Log.Error("Error in component path {0}", finalFileInfo.FullName);
                        errorList.Add("Invalid Output File Context " + outputFilePath);
                        return errorList;
                    }
                    // CreateDirectory builds every missing level, so a nested RelativeFileName
                    // such as a sub folder plus file name works on a fresh output directory.
                    if (Directory.Exists(finalFileInfo.DirectoryName) == false)
                    {
                        Directory.CreateDirectory(finalFileInfo.DirectoryName);
                    }

                    // ---------------------------------------------------------------
                    // Get the component's configured scripter
                    // ---------------------------------------------------------------
                    try
                    {
                        // Scripters come from the per-template cache, so repeated extractions of
                        // the same template reuse one script object; a null scripter is an error
                        // for this component only.
                        var dataScript = GetComponentScript(session, componentModel);
                        if (dataScript == null)
                        {
                            var errorMessage = "No Scripter found for template " + (componentModel.Category ?? "null") + "." + (componentModel.Name ?? "null");
                            Log.Error(errorMessage);
                            errorList.Add(errorMessage);
                            return errorList;
                        }
                        // output stream
                        using var writer = new SqlWriter(itemComponent.ProxiedObject.Variables);
                        
                        // The connection is opened only for script generation and is disposed
                        // before the file is written, so file I/O does not hold the connection
                        // open; both boolean parameters of GenerateScript receive the same
                        // asDelete flag.
                        using (var connection = session.GetConnection())
                        {
                            connection.Open();
                            dataScript.GenerateScript(writer, itemComponent.ProxiedObject, connection, asDelete, asDelete, cancellationToken);
                        }

                        // ---------------------------------------------------------------
                        // Write to file
                        // ---------------------------------------------------------------
                        if (cancellationToken.IsCancellationRequested == false)
                        {
                            // Skipping the write when cancellation was requested during generation
                            // avoids leaving a file built from a partial script.
                            await writer.WriteToFileAsync(outputFilePath, cancellationToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cancellation is dropped silently here, while any other failure is logged
                        // and recorded; the finally block below still runs in both cases.
                        if (ex is TaskCanceledException == false)
                        {
                            Log.Error(ex);
                            errorList.Add(ex.Message);
                        }
                    }
                    finally
                    {
                        // The publish runs whether or not scripting succeeded, and is skipped only
                        // after cancellation; the message is keyed by RelativeFileName with the
                        // component as payload.
                        if (cancellationToken.IsCancellationRequested == false)
                        {
                            _eventAggregatorService.PublishOnCurrentThread(itemComponent.ProxiedObject.RelativeFileName, itemComponent.ProxiedObject);
                        }
                    }

                    // Any recorded error stops the method before the extraction metadata, file
                    // cleanup and file attributes are touched.
                    if (errorList.Any())
                    {
                        return errorList;
                    }

                    // finalFile is the component's file under this view model's DirectoryName,
                    // while outputFile is the freshly written file under outputDirectory; the
                    // cleanup below compares these two.
                    var finalFile = new FileInfo(Path.Combine(DirectoryName, itemComponent.ProxiedObject.RelativeFileName));
                    var outputFile = new FileInfo(outputFilePath);
                    // Extraction metadata is stored on the proxy as dynamic members: the session's
                    // connection name and the UTC last-write time of the output file.
                    itemComponent.SetMember("ExtractedFrom", session.ConnectionName);
                    itemComponent.SetMember("ExtractedDate", outputFile.LastWriteTimeUtc);

                    // if the two files(original and new) are identical, then clean up and retain original file
                    if (clean && outputFile.Exists && finalFile.Exists)
                    {
                        // Example: with clean true and both files present, identical contents
                        // delete the new output and keep the existing file; after cancellation the
                        // new output is deleted regardless of content.
                        if (outputFile.FilesAreEqual(finalFile) ||
                            cancellationToken.IsCancellationRequested)
                        {
                            outputFile.Delete();
                        }
                    }

                    // A cancelled run returns here, so file attributes are applied only to a
                    // completed extraction.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return errorList;
                    }

                    // Reached only after a run with no errors and no cancellation.
                    ApplyFileSystemAttributes(itemComponent, false);
                }
                else
                {
                    // A DatabaseStatus of "NotFound" separates a component missing from the
                    // database from one with no matching template; both cases add one message and
                    // return.
                    if (itemComponent.GetProperty("DatabaseStatus") == "NotFound")
                    {
                        var errorMessage = "Component " + (itemComponent.ProxiedObject.Category ?? "null") + " " + (itemComponent.ProxiedObject.Name ?? "null") + " not found in database";
                        Log.Error(errorMessage);
                        errorList.Add(errorMessage);
                    }
                    else
                    {
                        var errorMessage = "No template found for " + (itemComponent.ProxiedObject.Category ?? "null") + " " + (itemComponent.ProxiedObject.Name ?? "null");
                        Log.Error(errorMessage);
                        errorList.Add(errorMessage);
                    }
                    return errorList;
                }

            }
            catch (Exception ex)
            {
                // This outer handler covers steps outside the scripting try, such as template
                // lookup, directory creation, the equality check and the file delete, with the
                // same rule that TaskCanceledException adds no message.
                if (ex is TaskCanceledException == false)
                {
                    Log.Error(ex);
                    errorList.Add(ex.Message);
                }
            }

            return errorList;
        }

        /// Retrieves or creates the script for a given component based on the configuration and schema information.
        /// <param name="session">The database session.</param>
        /// <param name="component">The component for which to retrieve or create the script.</param>
        /// <returns>The script for the specified component.</returns>
        private IScript GetComponentScript(IDatabaseSession session, ITemplateComponent component)
        {
            // The lock makes the lookup and the insert one step, so calls from several threads
            // create at most one script per template, and UpdateTemplate takes the same lock
            // before it removes an entry.
            lock (_lockObject)
            {
                // TryGetValue also succeeds for an entry whose value is null, so a template whose
                // script came back null keeps returning null until UpdateTemplate removes it.
                if (_componentDictionary.TryGetValue(component, out var script))
                {
                    return script;
                }

                // The script is built against the workspace's WorkingDirectory, which is read
                // through the WorkspaceViewModel property at the time of the first request for
                // this template.
                script = _scriptService.CreateComponentScript(WorkspaceViewModel.WorkingDirectory, session, component);

                // Add cannot meet a duplicate key here, because the TryGetValue check and this
                // insert sit inside the same lock.
                _componentDictionary.Add(component, script);

                return script;
            }
        }

        /// <summary>
        /// This property is resolved on each access, so it follows the current workspace, while the
        /// PropertyChanged subscription in the constructor stays on the instance that was current
        /// at construction.
        /// </summary>
        private WorkspaceViewModel WorkspaceViewModel => _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;

        /// <summary>Initializes a new instance of the <see cref="ComponentViewModel"/> class.</summary>
        /// <param name="commandManager">commandManager.</param>
        /// <param name="messageService">The messageService.</param>
        /// <param name="settingsService">The settingsService.</param>
        /// <param name="dbSessionService">The dbSessionService.</param>
        /// <param name="pleaseWaitService">The pleaseWaitService.</param>
        /// <param name="uiVisualizerService">The uiVisualizerService.</param>
        /// <param name="versionControlSessionService">The versionControlSessionService.</param>
        /// <param name="processService">The processService.</param>
        /// <param name="scriptService">The scriptService.</param>
        /// <param name="viewModelFactory">The viewModelFactory.</param>
        /// <param name="basketService">The basketService.</param>
        /// <param name="eventAggregatorService">.</param>
        /// <param name="workspaceService"></param>
        public ComponentViewModel(
            ICommandManager commandManager, 
            IMessageService messageService,
            ISettingsService settingsService,
            IDbSessionService dbSessionService,
            IPleaseWaitService pleaseWaitService,
            IUIVisualizerService uiVisualizerService,
            IVersionControlSessionService versionControlSessionService,
            IProcessService processService,
            IScriptService scriptService,
            IViewModelFactory viewModelFactory,
            IBasketService basketService,
            IEventAggregatorService eventAggregatorService,
            IWorkspaceService workspaceService) : base(commandManager, messageService)
        {
            // The stopwatch covers the whole constructor, and the outer finally logs the elapsed
            // time even when construction throws.
            var timer = Stopwatch.StartNew();

            try
            {
                Argument.IsNotNull(nameof(settingsService), settingsService);
                Argument.IsNotNull(nameof(dbSessionService), dbSessionService);
                Argument.IsNotNull(nameof(pleaseWaitService), pleaseWaitService);
                Argument.IsNotNull(nameof(uiVisualizerService), uiVisualizerService);
                Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
                Argument.IsNotNull(nameof(processService), processService);
                Argument.IsNotNull(nameof(scriptService), scriptService);
                Argument.IsNotNull(nameof(viewModelFactory), viewModelFactory);
                Argument.IsNotNull(nameof(basketService), basketService);
                Argument.IsNotNull(nameof(eventAggregatorService), eventAggregatorService);

                _workspaceService = workspaceService;
                _settingsService = settingsService;
                _dbSessionService = dbSessionService;
                _pleaseWaitService = pleaseWaitService;
                _uiVisualizerService = uiVisualizerService;
                _versionControlSessionService = versionControlSessionService;
                _processService = processService;
                _scriptService = scriptService;
                _viewModelFactory = viewModelFactory;
                _basketService = basketService;
                _eventAggregatorService = eventAggregatorService;

                try
                {
                    // Push and Pop are paired through the inner finally, so the wait indicator is
                    // removed even if a subscription or command setup throws.
                    _pleaseWaitService.Push();

                    WorkspaceViewModel.PropertyChanged += WorkspaceViewModelPropertyChanged;
                    _versionControlSessionService.VersionControlSessionModel.PropertyChanged += VersionControlSessionModelOnPropertyChanged;

                    // The collection and its undo/redo handlers must exist before the commands and
                    // before SetStatusImage, because CanUndo, CanRedo and the undo handler all
                    // read ComponentsCollection.
                    ComponentsCollection = new DynamicProxyList<DynamicProxy<Component>>();
                    ComponentsCollection.RedoListChanged += ComponentsCollectionRedoListChanged;
                    ComponentsCollection.UndoListChanged += ComponentsCollectionUndoListChanged;

                    Title = "Components";
                    // DocumentInfo is built from the workspace file name; a null or empty FileName
                    // makes the FileInfo constructor throw and aborts construction.
                    DocumentInfo = new DocumentInfo(new FileInfo(WorkspaceViewModel.FileName));
                    
                    _dbSessionService.DatabaseSessionModel.PropertyChanged += DatabaseSessionModelPropertyChanged;

                    // Commands added to CommandDictionary are exposed under string keys such as
                    // "Component.CreateScript"; the commands created later without an Add are
                    // reachable only through their properties.
                    ExtractComponentCommand = new TaskCommand(ExtractComponentExecute, ExtractComponentCanExecute);
                    CommandDictionary.Add("Component.CreateScript", ExtractComponentCommand);
                    DatabaseRefreshCommand = new TaskCommand(DatabaseRefreshExecute, DatabaseRefreshCanExecute);
                    CommandDictionary.Add("Database.Refresh", DatabaseRefreshCommand);
                    WorkspaceRefreshCommand = new Command(OnWorkspaceRefreshExecute);
                    CommandDictionary.Add("Workspace.Refresh", WorkspaceRefreshCommand);
                    // Save can never run: its action does nothing and CanExecute always returns
                    // false, yet it is still registered and re-queried when the undo list changes.
                    SaveCommand = new TaskCommand(() => Task.CompletedTask, () => false);
                    CommandDictionary.Add("Save.Save", SaveCommand);
                    VersionControlRefreshAllCommand = new TaskCommand(OnVersionControlRefreshAllExecuteAsync, VersionControlRefreshAllCanExecute);
                    CommandDictionary.Add("VersionControl.RefreshAll", VersionControlRefreshAllCommand);
                    VersionControlRefreshSelectedCommand = new TaskCommand(OnVersionControlRefreshSelectedExecuteAsync, VersionControlRefreshSelectedCanExecute);
                    CommandDictionary.Add("VersionControl.RefreshSelected", VersionControlRefreshSelectedCommand);

                    OpenSqlDocumentInternalCommand = new Command(OpenInternalExecute, OpenInternalCanExecute);
                    CommandDictionary.Add("Open.Internal", OpenSqlDocumentInternalCommand);

                    OpenSqlDocumentExternalCommand = new TaskCommand(OpenExternalExecuteAsync, OpenExternalCanExecute);
                    CommandDictionary.Add("Open.External", OpenSqlDocumentExternalCommand);

                    ExtractDeleteScriptCommand = new TaskCommand(ExtractDeleteScriptExecute, ExtractDeleteScriptCanExecute);

                    SaveSelectedCommand = new TaskCommand(SaveSelectedExecuteAsync, SaveSelectedCanExecute);
                    UndoSelectedCommand = new TaskCommand(UndoSelectedExecuteAsync, UndoSelectedCanExecute);
                    CompareOriginalCommand = new TaskCommand(ExternalCompareOriginalExecuteAsync, CanExternalCompareOriginalExecute);
                    CompareDirectoryCommand = new TaskCommand(ExternalCompareDirectoryExecuteAsync, CanExternalCompareDirectoryExecute);
                    CompareDatabaseCommand = new TaskCommand(ExternalCompareDatabaseExecuteAsync, CanExternalCompareDatabaseExecute);
                    ViewHistoryCommand = new TaskCommand(OpenViewHistoryAsync, OpenViewHistoryCanExecute);

                    CommitCommand = new TaskCommand(CommitAsync, CanCommit);
                    CompareRemoteCommand = new TaskCommand(CompareRemoteAsync, CanCompareRemote);

                    ExecuteScriptCommand = new TaskCommand(ExecuteScript, CanExecuteScript);

                    DeleteSelectedRowsCommand = new TaskCommand(DeleteSelectedRowsAsync, CanDeleteSelectedRows);

                    UndoCommand = new Command(Undo, CanUndo);
                    RedoCommand = new Command(Redo, CanRedo);

                    FindUsesLookupsCommand = new TaskCommand(FindUsesLookupsAsync, CanFindUsesLookups);
                    FindUsedByLookupsCommand = new TaskCommand(FindUsedByLookupsAsync, CanFindUsedByLookups);

                    BasketAddSelectedCommand = new TaskCommand(AddSelectedToBasket, CanAddSelectedToBasket);

                    OpenFolderLocationCommand = new TaskCommand(OpenFolderLocationAsync, CanOpenFolderLocation);
                    OpenTemplateCommand = new TaskCommand(OpenTemplateCommandExecute, OpenTemplateCommandCanExecute);

                    UndoChangesCommand = new TaskCommand(UndoChangesAsync, CanUndoChanges);
                    VersionControlDiffToHeadCommand = new TaskCommand(VersionControlDiffToHeadAsync, CanVersionControlDiffToHead);
                    // Basket changes are observed from construction on, through the handler
                    // attached to the shared basket collection.
                    _basketService.BasketModel.BasketCollection.CollectionChanged += BasketCollectionOnCollectionChanged;

                    // With every command now created, CanExecute is re-evaluated once so bound
                    // controls start in the right enabled state.
                    ViewModelCommandManager.InvalidateCommands();

                    // A new view starts with the clean icon for its ContentImageStyle.
                    SetStatusImage(false);
                }
                finally
                {
                    _pleaseWaitService.Pop();
                }
            }
            finally
            {
                timer.Stop();
                // The parameter type array must match this constructor's signature exactly;
                // GetConstructor returns null when it does not, and the log entry then has no
                // constructor to name.
                MethodTimeLogger.Log(GetType().GetConstructor(new Type[]
                {
                    typeof(ICommandManager),
                    typeof(IMessageService),
                    typeof(ISettingsService),
                    typeof(IDbSessionService),
                    typeof(IPleaseWaitService),
                    typeof(IUIVisualizerService),
                    typeof(IVersionControlSessionService),
                    typeof(IProcessService),
                    typeof(IScriptService),
                    typeof(IViewModelFactory),
                    typeof(IBasketService),
                    typeof(IEventAggregatorService),
                    typeof(IWorkspaceService)
                }), timer.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Opening the template is always allowed; when no template matches,
        /// OpenTemplateCommandExecute simply does nothing.
        /// </summary>
        private bool OpenTemplateCommandCanExecute()
        {
            return true;
        }

        private async Task OpenTemplateCommandExecute()
        {
            // ---------------------------------------------------------------
            // Find component
            // ---------------------------------------------------------------
            ITemplateComponent templateComponent = null;
            // With no selection the template is found by comparing Title with each template
            // Category, ignoring case; for example the title "Components" matches a Category of
            // "components".
            if (SelectedComponent == null)
            {
                templateComponent = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.TemplateComponents.
                    FirstOrDefault(t => Title.EqualsIgnoreCase(t.Category));
            }
            else
            {
                templateComponent = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.TemplateComponents.FirstOrDefault(
                x => x.ComponentId.Equals(SelectedComponent.ProxiedObject.DefinitionId));
            }
            // ---------------------------------------------------------------
            // Open on UI thread
            // ---------------------------------------------------------------
            if (templateComponent != null)
            {
                // Dispatcher.CurrentDispatcher is the dispatcher of the thread running this line,
                // so the document is opened on the UI thread only when the command is executed
                // from it.
                await Dispatcher.CurrentDispatcher.BeginInvokeAsync(() =>
                {
                    WorkspaceViewModel.OpenTemplateDocument(templateComponent);
                    return Task.CompletedTask;
                });
            }
        }
    

        private void VersionControlSessionModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each link is null-conditional, so the handler does nothing while no version control
            // session or system is set.
            var versionControlSystem = _versionControlSessionService?.VersionControlSessionModel?.CurrentVersionControlSession?.VersionControlSystem;

            if (versionControlSystem != null)
            {
                // A branch change in a Git repository triggers a full version control refresh
                // followed by a workspace refresh; other systems and other properties skip this
                // block.
                if (versionControlSystem.Value.IsGitRepository() && e.PropertyName == nameof(VersionControlSessionModel.CurrentBranch))
                {
                    try
                    {
                        // IsBusy is set and DoEvents called before the blocking wait, and the
                        // finally block clears IsBusy whether the refresh succeeds or throws.
                        IsBusy = true;
                        EldeTia.Wpf.Core.Helpers.DispatcherHelper.DoEvents();

                        // RunAndWait blocks the caller until both refreshes finish;
                        // GetAwaiter().GetResult() rethrows the original exception rather than an
                        // AggregateException, and the catch below logs it instead of letting it
                        // escape the event handler.
                        TaskHelper.RunAndWait(
                            () =>
                            {
                                OnVersionControlRefreshAllExecuteAsync().GetAwaiter().GetResult();
                                OnWorkspaceRefreshExecute();
                            });
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, $"{nameof(ComponentViewModel)}::{nameof(VersionControlSessionModelOnPropertyChanged)}");
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }

                // The Git and TFS flags are recomputed only when the session itself is replaced,
                // not on a branch change within the same session.
                if (nameof(VersionControlSessionModel.CurrentVersionControlSession).Equals(e.PropertyName))
                {
                    IsGitVersionControlSystem = versionControlSystem.Value.IsGitRepository();
                    IsTfsVersionControlSystem = versionControlSystem.Value.IsTfsRepository();
                }
            }
        }

        /// <summary>
        /// The command is allowed only for a persisted component whose file exists under
        /// DirectoryName; the check touches the file system each time CanExecute is queried.
        /// </summary>
        private bool CanOpenFolderLocation()
        {
            return SelectedComponent != null &&
                   SelectedComponent.IsPersisted &&
                   File.Exists(Path.Combine(DirectoryName, SelectedComponent.ProxiedObject.RelativeFileName));
        }

        private async Task OpenFolderLocationAsync()
        {
            try
            {
                if (SelectedComponent != null)
                {
                    var file = new FileInfo(Path.Combine(DirectoryName, SelectedComponent.ProxiedObject.RelativeFileName));
                    // An error is shown only when the folder is known but missing; a file with no
                    // parent directory falls through to the explorer call.
                    if (file.Directory != null && file.Directory.Exists == false)
                    {
                        await MessageService.ShowErrorAsync("Directory Not Found: " + file.Directory.FullName, "Directory Not Found");
                        return;
                    }
                    try
                    {
                        // Explorer receives the folder both as its argument and as its working
                        // directory, so the folder containing the component file opens.
                        var context = new ProcessContext
                        {
                            FileName = "explorer.exe",
                            WorkingDirectory = file.DirectoryName,
                            Arguments = file.DirectoryName,
                            Verb = "open"
                        };
                        await _processService.RunAsync(context);
                    }
                    catch (Exception ex)
                    {
                        // Failures to start the process are logged and not shown to the user.
                        Log.Error("OpenFolderLocation Error", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("OpenFolderLocation Error", ex);
            }
        }


        private bool CanAddSelectedToBasket()
        {
            // Adding to the basket needs a selection and a valid license; the action itself works
            // on every selected component, not only SelectedComponent.
            return SelectedComponent != null && _isLicenseValid;
        }

        private async Task AddSelectedToBasket()
        {
            // The basket update runs through TaskHelper, and exceptions inside it are logged and
            // never reach the command.
            await TaskHelper.RunAndWaitAsync(
                () =>
                {
                    try
                    {
                        // Change notifications are suspended while items are added, so basket
                        // listeners, including this view's own handler, are not notified once per
                        // added item.
                        using (_basketService.BasketModel.BasketCollection.SuspendChangeNotifications())
                        {
                            // OfType keeps only component proxies, so any other selected objects
                            // are ignored.
                            foreach (var item in SelectedItems.OfType<DynamicProxy<Component>>())
                            {
                                var basket = new BasketItem()
                                {
                                    Category = item.ProxiedObject.Category,
                                    FileName = item.ProxiedObject.FileName
                                };

                                // Items that Contains already reports as present are skipped, so
                                // selecting the same component twice does not add it twice.
                                if (_basketService.BasketModel.BasketCollection.Contains(basket) == false)
                                {
                                    _basketService.BasketModel.BasketCollection.Add(basket);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                });
        }

        #region Events

        private void ComponentsCollectionUndoListChanged(object sender, EventArgs e)
        {
            // The dirty icon follows undo availability: any undoable change shows the dirty icon,
            // and undoing everything restores the clean one.
            SetStatusImage(ComponentsCollection.CanUndo);
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Redo list changes need no action here, because the icon depends only on the undo list.
        /// </summary>
        private void ComponentsCollectionRedoListChanged(object sender, EventArgs e)
        {
        }

        #endregion Events

        /// <summary>
        /// Evicting the cached script makes the next GetComponentScript call build a fresh one for
        /// this template; the lock matches the one used when the cache is filled.
        /// </summary>
        public void UpdateTemplate(ITemplateComponent component)
        {
            lock (_lockObject)
            {
                if (_componentDictionary.ContainsKey(component))
                {
                    _componentDictionary.Remove(component);
                }
            }
        }
        
        /// <summary>
        /// Each branch starts from the default clean or dirty icon and replaces it with the variant
        /// for the lookup, basket or search content styles; other styles keep the default. Example:
        /// isDirty true with BasketContent yields DirtyBasketImageSource.
        /// </summary>
        public void SetStatusImage(bool isDirty)
        {
            if (isDirty == false)
            {
                var iconSource = CleanImageSource;
                if (ContentImageStyle.Equals(ContentImageStyle.UsesLookupsContent))
                {
                    iconSource = CleanUsesLookupsImageSource;
                }
                else if (ContentImageStyle.Equals(ContentImageStyle.IsUsedByLookupsContent))
                {
                    iconSource = CleanUsedByLookupsImageSource;
                }
                else if (ContentImageStyle.Equals(ContentImageStyle.BasketContent))
                {
                    iconSource = CleanBasketImageSource;
                }
                else if (ContentImageStyle.Equals(ContentImageStyle.SearchContent))
                {
                    iconSource = CleanSearchImageSource;
                }

                // The property change is raised only when the icon object actually changes, so
                // repeated calls with the same state cause no UI notifications.
                if (!ReferenceEquals(iconSource, IconSource))
                {
                    IconSource = iconSource;
                    RaisePropertyChanged(nameof(IconSource));
                }
                return;
            }
            {
                var iconSource = DirtyImageSource;
                if (ContentImageStyle.Equals(ContentImageStyle.UsesLookupsContent))
                {
                    iconSource = DirtyUsesLookupsImageSource;
                }
                else if (ContentImageStyle.Equals(ContentImageStyle.IsUsedByLookupsContent))
                {
                    iconSource = DirtyUsedByLookupsImageSource;
                }
                else if (ContentImageStyle.Equals(ContentImageStyle.BasketContent))
                {
                    iconSource = DirtyBasketImageSource;
                }
                else if (ContentImageStyle.Equals(ContentImageStyle.SearchContent))
                {
                    iconSource = DirtySearchImageSource;
                }

                if (!ReferenceEquals(iconSource, IconSource))
                {
                    IconSource = iconSource;
                    RaisePropertyChanged(nameof(IconSource));
                }
                return;
            }
        }

        private bool CanUndo()
        {
            // Both conditions must hold, so undo is disabled without a valid license even when the
            // collection has changes.
            return ComponentsCollection.CanUndo && _isLicenseValid;
        }

        private void Undo()
        {
            // The item from NextUndo is reselected after UndoAll only if it is still in the
            // collection, since undoing an addition may remove it.
            var item = ComponentsCollection.NextUndo();
            ComponentsCollection.UndoAll(item);
            if (item != null && ComponentsCollection.Contains(item))
            {
                SelectedComponent = item;
            }
        }

        private bool CanRedo()
        {
            return ComponentsCollection.CanRedo && _isLicenseValid;
        }

        private void Redo()
        {
            // Redo mirrors Undo: the item from NextRedo is reselected only if it is still in the
            // collection after RedoAll.
            var item = ComponentsCollection.NextRedo();
            ComponentsCollection.RedoAll(item);
            if (item != null && ComponentsCollection.Contains(item))
            {
                SelectedComponent = item;
            }
        }

        #region CanUsesLookups

        /// <summary>
        /// Conditions for uses lookup
        /// </summary>
        public bool CanFindUsesLookups()
        {
            // The && chain stops at a null SelectedComponent before the lambda reads its
            // DefinitionId; the lookup is offered only when the matching template is a
            // DataComponent and a database session is open.
            return SelectedComponent != null 
                   && _isLicenseValid
                   && _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession != null
                   && WorkspaceViewModel?.TemplateComponents?.FirstOrDefault(x => x.ComponentId.Equals(SelectedComponent.ProxiedObject.DefinitionId)) is DataComponent;
        }

        #endregion

        // ---------------------------------------------------------------
        // Private fields
        // ---------------------------------------------------------------
        private readonly object _lockObject = new object();
        readonly IWorkspaceService _workspaceService;
        readonly IScriptService _scriptService;
        /// <summary>
        /// Holds one script per template component and is read and written only inside _lockObject,
        /// by GetComponentScript and UpdateTemplate.
        /// </summary>
        private readonly Dictionary<ITemplateComponent, IScript> _componentDictionary = new();
        private readonly RulesCollection<DynamicProxy<Component>> _validationRules = new RulesCollection<DynamicProxy<Component>> { };
    }
}
