/*
 * Builds, saves and inspects the list of deployment items in a document view. The item list is
 * serialised into a deploy file and either attached to a task in the current task-tracking session
 * or written to disk; after a save that does not throw, every item is marked persisted and clean.
 * The compare and open commands first write a selected item's revision from version control under
 * the workspace working directory, in a folder named after the lowercased version control system
 * and the version. They then start an external tool, open an editor, or compare against a
 * component scripted from a live database. ApplyDeploymentDependencies fills in template data,
 * weights and triggered script items.
 */
using Catel;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Core;
using EldeTia.Core.Services.Interfaces;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.Template;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.Extensions;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git.Extensions;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using EldeTia.Wpf.Core.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace EldeTia.UI.ViewModels
{
    public partial class DeploymentViewModel : DocumentViewModel
    {
        /// <summary>
        /// Attaches the current deploy file to the given task in the current task-tracking session
        /// and returns true on success. Every failure, including a missing session, ends up as one
        /// error string that is shown in a single "Save Error" message before the method returns
        /// false.
        /// </summary>
        private async Task<bool> SaveToTask(string taskId, string name)
        {
            // Remains empty on success; the check after the try block treats any non-blank value
            // as the only sign of failure.
            var error = string.Empty;
            var taskTrackingSession = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession;
            if (taskTrackingSession is not null)
            {
                try
                {
#pragma warning disable 618
                    // Push and Pop bracket the serialise-and-upload work so that the wait
                    // indicator is visible while the attachment is written.
                    _pleaseWaitService.Push();
#pragma warning restore 618

                    // The deploy file is built fresh from the current items, so the attachment
                    // holds the list as it is when the save runs.
                    var deployFile = await CreateDeployFile();

                    await taskTrackingSession.SetWorkItemAttachmentContent(taskId,
                        name,
                        DeployFileLoader.SerializeToXmlString(deployFile),
                        "EldeTia Deployment File");

                    // Items are marked persisted and clean only after the upload call returns
                    // without throwing; if it throws, they keep their dirty state.
                    foreach (var deploymentItem in ItemCollection)
                    {
                        deploymentItem.IsPersisted = true;
                        deploymentItem.IsDirty = false;
                    }
#pragma warning disable 618
                    _pleaseWaitService.Pop();
#pragma warning restore 618
                }
                catch (Exception ex)
                {
#pragma warning disable 618
                    _pleaseWaitService.Pop();
#pragma warning restore 618
                    // Flatten reduces the exception to a string, which becomes the error shown
                    // below.
                    error = ex.Flatten();
                }
                finally
                {
                    // If the show counter is still above zero after the Pop, the indicator is
                    // hidden here so it does not stay on screen once the method returns.
                    if (_pleaseWaitService.ShowCounter > 0)
                    {
                        _pleaseWaitService.Hide();
                    }
                }
            }
            else
            {
                error = "No Task Tracking Session Connection";
            }
            
            if (!string.IsNullOrWhiteSpace(error))
            {
                await MessageService.ShowErrorAsync(error, "Save Error");
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Writes the deploy file as XML to the given path. If building or writing throws, the
        /// error is logged and false is returned without any message box, and the items keep their
        /// dirty flags.
        /// </summary>
        private async Task<bool> SaveFile(string filePath)
        {
            try
            {
                var deployFile = await CreateDeployFile();
                DeployFileLoader.SerializeToXml(deployFile, filePath);
                foreach (var deploymentItem in ItemCollection)
                {
                    deploymentItem.IsPersisted = true;
                    deploymentItem.IsDirty = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to save deployment file {filePath}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Detaches the undo/redo, collection, basket and version-control handlers so the closed
        /// document no longer reacts to those events. The version control service is checked for
        /// null before detaching. Settings are then saved and the selection is cleared before base
        /// closing runs.
        /// </summary>
        protected override async Task OnClosedAsync(bool? result)
        {
            ItemCollection.RedoListChanged -= ItemsCollectionRedoListChanged;
            ItemCollection.UndoListChanged -= ItemsCollectionUndoListChanged;
            ItemCollection.CollectionChanged -= ItemCollectionCollectionChanged;
            _basketService.BasketModel.BasketCollection.CollectionChanged -= BasketCollectionOnCollectionChanged;

            if (_versionControlSessionService is not null)
            {
                _versionControlSessionService.VersionControlSessionModel.PropertyChanged -= VersionControlSessionModelOnPropertyChanged;
            }

            _settingsService.SaveSettings();

            SelectedItems = null;
            await base.OnClosedAsync(result);
        }

        /// <summary>
        /// Compares the selected item's stored revision with the same component scripted from a
        /// live database. The user picks the connection in a dialog, and the revision is written
        /// under the version folder. The component is looked up by Category and FileName and
        /// extracted into WorkingDirectory/tmp, and both files then go to the external compare
        /// tool.
        /// </summary>
        private async Task ExternalCompareDatabaseExecuteAsync()
        {
            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;

            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            if (SelectedItem is null || wvm is null || vcs is null)
            {
                return;
            }

            try
            {
                var viewModel = new DatabaseConnectionViewModel();
                await _uiVisualizerService.ShowDialogAsync(viewModel);
                if (viewModel.MessageResult != MessageResult.OK)
                {
                    return;
                }

                // Example: working directory C:\w, a system whose string form is "Git" and version
                // abc give C:\w\git\abc.
                var scrFilePath = Path.Combine(wvm.WorkingDirectory, Convert.ToString(vcs.VersionControlSystem).ToLower(), Convert.ToString(SelectedItem.ProxiedObject.Version));
                var pathItems = SelectedItem.ProxiedObject.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the last two segments of the remote path are kept. For
                // /db/Tables/Orders.sql this appends Tables\Orders.sql. A path with one segment
                // leaves scrFilePath at the version folder and writes nothing, so Compare later
                // reports that it cannot find the file.
                if (pathItems.Length > 1)
                {
                    var parentPathIndex = pathItems.Length - 2;
                    scrFilePath = Path.Combine(scrFilePath, pathItems[parentPathIndex]);
                    var itemNameIndex = pathItems.Length - 1;
                    scrFilePath = Path.Combine(scrFilePath, pathItems[itemNameIndex]);
                    await vcs.WriteVersionControlEntry(SelectedItem.ProxiedObject.Version, SelectedItem.ProxiedObject.Path, scrFilePath, CancellationToken.None);
                }

                // Category and FileName are read by name through the proxy and cast to string;
                // they select the component in the workspace repository.
                var category = (string)SelectedItem.GetProperty("Category");
                var fileName = (string)SelectedItem.GetProperty("FileName");

                var itemComponent = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService.GetComponent(category, fileName);
                if (itemComponent is null)
                {
                    await MessageService.ShowWarningAsync(string.Format("The component '{1}' in category '{0}' was not found in your list of components.", category, fileName), "Warning");
                    return;
                }

                // The extracted script goes under the working directory's tmp folder, at the
                // component's relative file name, so it cannot overwrite the version-control copy.
                var tgtFilePath = Path.Combine(wvm.WorkingDirectory, "tmp", itemComponent.RelativeFileName);
                
                // The whole tmp folder is registered for cleaning when the application closes,
                // which also covers extracts left by earlier compares.
                _cleanUpService.CleanDirectoryOnClose(Path.Combine(wvm.WorkingDirectory, "tmp"));
                
                // Errors returned by ExtractComponent are shown here. If extraction failed,
                // no compare is started.
                var extractErrors = ExtractComponent(itemComponent, viewModel.DatabaseSession, tgtFilePath, CancellationToken.None);
                if (extractErrors.Count > 0)
                {
                    await MessageService.ShowErrorAsync(string.Join(Environment.NewLine, extractErrors), "Extract Error");
                    return;
                }

                Compare(scrFilePath, tgtFilePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to connect database session");
            }
        }

        /// <summary>
        /// Requires only a selection and a valid licence; a missing workspace or version-control
        /// session is handled inside the execute method by returning early.
        /// </summary>
        private bool CanExternalCompareDatabaseExecute()
        {
            return SelectedItem is not null && _isLicenseValid;
        }

        /// <summary>
        /// Starts the configured external compare tool on two files. If either file is missing, an
        /// error message is raised without being awaited and nothing is started.
        /// </summary>
        private void Compare(string fileName1, string fileName2)
        {
            if (!File.Exists(fileName1))
            {
                MessageService.ShowErrorAsync("Cannot find file: " + fileName1, "File Not Found");
                return;
            }

            if (!File.Exists(fileName2))
            {
                MessageService.ShowErrorAsync("Cannot find file: " + fileName2, "File Not Found");
                return;
            }

#pragma warning disable CS0618 // Type or member is obsolete
            // The arguments setting is a composite format string: {0} receives the first file and
            // {1} the second, so "{0} {1}" with a.sql and b.sql gives "a.sql b.sql".
            string argString = _settingsService.ApplicationSettings.ExternalCompareToolArguments;

            var processContext = new ProcessContext()
            {
                FileName = _settingsService.ApplicationSettings.ExternalCompareToolPath,
                Arguments = string.Format(argString, fileName1, fileName2),
                UseShellExecute = true
            };
            _processService.StartProcess(processContext);
#pragma warning restore CS0618 // Type or member is obsolete
        }

        /// <summary>
        /// Scripts one component from the database session into outputPath and returns the error
        /// messages. An empty list means the file was written. A missing template, a missing
        /// scripter or any thrown exception adds a message instead of propagating.
        /// </summary>
        private List<string> ExtractComponent(Component itemComponent, IDatabaseSession session, string outputPath, CancellationToken cancellationToken)
        {
            var errors = new List<string>();
            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
            try
            {
                var templateComponent = wvm.GetTemplateComponent(itemComponent.Category, itemComponent.FileName);

                if (templateComponent is not null)
                {
                    var fileInfo = new FileInfo(outputPath);
                    // DirectoryName is null for a root path; Directory.Exists(null) returns false,
                    // so the null check is what keeps CreateDirectory from receiving null.
                    if (!Directory.Exists(fileInfo.DirectoryName) && fileInfo.DirectoryName is not null)
                    {
                        Directory.CreateDirectory(fileInfo.DirectoryName);
                    }
                    // The writer is created with the component's variables and disposed after its
                    // contents have been written to outputPath.
                    using (var sqlWriter = new SqlWriter(itemComponent.Variables))
                    {
                        // The scripter comes from the script service for this template; a null
                        // result is reported as an error instead of being dereferenced.
                        var scripter = _scriptService.CreateComponentScript(wvm.WorkingDirectory, session, templateComponent);

                        if (scripter is null)
                        {
                            string errorMessage = "No Scripter found for template " + (templateComponent.Category ?? "null") + "." + (templateComponent.Name ?? "null");
                            Log.Error(errorMessage);
                            errors.Add(errorMessage);
                            return errors;    
                        }

                        // The connection is opened here and disposed straight after script
                        // generation, before the writer's contents go to disk.
                        using (var cn = session.GetConnection())
                        {

                            cn.Open();
                            scripter.GenerateScript(sqlWriter, itemComponent, cn, false, false, cancellationToken);
                        }

                        sqlWriter.WriteToFile(outputPath);
                    }

                }
                else
                {
                    string errorMessage = "No template found for " + (itemComponent.Category ?? "null") + " " + (itemComponent.Name ?? "null");
                    Log.Error(errorMessage);
                    errors.Add(errorMessage);
                    return errors;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged in full but reported to the caller only by their Message.
                Log.Error(ex);
                errors.Add(ex.Message);
            }
            return errors;
        }

        /// <summary>
        /// Compares the selected item's version with the latest version from version control. Both
        /// revisions are written under their own version folders, and the relative path comes from
        /// GetRelativePathFromRemotePath instead of the last-two-segments rule. Nothing happens
        /// when the item is already at the latest version or a workspace or session is missing.
        /// </summary>
        private async Task CompareLatestAsync()
        {

            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;

            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            if (SelectedItem is not null && wvm is not null && vcs is not null && !SelectedItem.ProxiedObject.IsLatestVersion)
            {
                try
                {
                    var scrFilePath = Path.Combine(wvm.WorkingDirectory, Convert.ToString(vcs.VersionControlSystem).ToLower(), Convert.ToString(SelectedItem.ProxiedObject.Version));
                    scrFilePath = Path.Combine(scrFilePath, vcs.GetRelativePathFromRemotePath(SelectedItem.ProxiedObject.Path));
                    await vcs.WriteVersionControlEntry(SelectedItem.ProxiedObject.Version, SelectedItem.ProxiedObject.Path, scrFilePath, CancellationToken.None);

                    // The target uses LatestVersion for both the folder name and the entry
                    // written, so the two files differ only by version folder.
                    var tgtFilePath = Path.Combine(wvm.WorkingDirectory, Convert.ToString(vcs.VersionControlSystem).ToLower(), Convert.ToString(SelectedItem.ProxiedObject.LatestVersion));
                    tgtFilePath = Path.Combine(tgtFilePath, vcs.GetRelativePathFromRemotePath(SelectedItem.ProxiedObject.Path));
                    await vcs.WriteVersionControlEntry(SelectedItem.ProxiedObject.LatestVersion, SelectedItem.ProxiedObject.Path, tgtFilePath, CancellationToken.None);

                    Compare(scrFilePath, tgtFilePath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "CompareLatest Error: " + SelectedItem.ProxiedObject.Path);
                }
            }
        }

        /// <summary>
        /// Mirrors the guard inside CompareLatestAsync, so the command is disabled whenever the
        /// method would do nothing, except for a missing workspace.
        /// </summary>
        private bool CanCompareLatest()
        {
            return SelectedItem is not null && _isLicenseValid && _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is not null && !SelectedItem.ProxiedObject.IsLatestVersion;
        }
        
        /// <summary>
        /// Compares the selected item's stored version with the local workspace copy that the
        /// version-control session maps to its remote path.
        /// </summary>
        private async Task CompareWorkspace()
        {
            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;

            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            if (SelectedItem is not null && wvm is not null && vcs is not null)
            {
                try
                {
                    var v = Convert.ToString(SelectedItem.ProxiedObject.Version);
                    // For Git, the folder name is cut to the first 8 characters of the version. A
                    // 40-character commit hash becomes its 8-character prefix, while
                    // WriteVersionControlEntry still receives the full version.
                    if (vcs.VersionControlSystem.IsGitRepository() && v.Length > 8)
                    {
                        v = v.Substring(0, 8);
                    }
                    var scrFilePath = Path.Combine(wvm.WorkingDirectory, Convert.ToString(vcs.VersionControlSystem).ToLower(), v);
                    scrFilePath = Path.Combine(scrFilePath, vcs.GetRelativePathFromRemotePath(SelectedItem.ProxiedObject.Path));
                    await vcs.WriteVersionControlEntry(SelectedItem.ProxiedObject.Version, SelectedItem.ProxiedObject.Path, scrFilePath, CancellationToken.None);

                    // The target is the session's local file for the remote path, so the compare
                    // runs against the user's working copy and not a written revision.
                    var tgtFilePath = vcs.GetLocalItemForRemoteItem(SelectedItem.ProxiedObject.Path);
                    Compare(scrFilePath, tgtFilePath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "CompareWorkspace Error: " + SelectedItem.ProxiedObject.Path);
                }
            }
        }

        private bool CanCompareWorkspace()
        {
            return SelectedItem is not null && _isLicenseValid && _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is not null;
        }
        

        /// <summary>
        /// Compares the selected item's stored version with the file at the same relative path
        /// under the compare base directory from the settings.
        /// </summary>
        private async Task CompareDirectory()
        {

            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;

            if (SelectedItem is not null && wvm is not null && vcs is not null)
            {
                try
                {
                    var scrFilePath = Path.Combine(wvm.WorkingDirectory, Convert.ToString(vcs.VersionControlSystem).ToLower(), Convert.ToString(SelectedItem.ProxiedObject.Version));
                    scrFilePath = Path.Combine(scrFilePath, vcs.GetRelativePathFromRemotePath(SelectedItem.ProxiedObject.Path));
                    await vcs.WriteVersionControlEntry(SelectedItem.ProxiedObject.Version, SelectedItem.ProxiedObject.Path, scrFilePath, CancellationToken.None);

#pragma warning disable CS0618 // Type or member is obsolete
                    // Path.Combine with a single argument returns that argument, so the target
                    // starts as the configured base directory.
                    var tgtFilePath = Path.Combine(
                        _settingsService.ApplicationSettings.CompareBaseDirectoryPath);

#pragma warning restore CS0618 // Type or member is obsolete
                    tgtFilePath = Path.Combine(tgtFilePath, vcs.GetRelativePathFromRemotePath(SelectedItem.ProxiedObject.Path));
                    Compare(scrFilePath, tgtFilePath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "CompareDirectory Error: " + SelectedItem.ProxiedObject.Path);
                }
            }
        }

        private bool CanCompareDirectory()
        {
            // Enabled only when the settings report that a compare base directory can be used, in
            // addition to a selection, a licence and a session.
            return SelectedItem is not null && _isLicenseValid && _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is not null && _settingsService.ApplicationSettings.CanCompareBaseDirectoryPath;
        }

        private bool OpenInternalCanExecute()
        {
            return SelectedItem is not null && _isLicenseValid;
        }

        /// <summary>
        /// Writes the selected item's revision the same way the database compare does and opens it
        /// in the internal SQL editor. This method has no try/catch, so a failing write propagates
        /// to the command.
        /// </summary>
        private async Task OpenInternalExecute()
        {
            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            if (SelectedItem is not null && wvm is not null && vcs is not null)
            {
                var scrFilePath = Path.Combine(wvm.WorkingDirectory, Convert.ToString(vcs.VersionControlSystem).ToLower(), Convert.ToString(SelectedItem.ProxiedObject.Version));
                var pathItems = SelectedItem.ProxiedObject.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (pathItems.Length > 1)
                {
                    var parentPathIndex = pathItems.Length - 2;
                    scrFilePath = Path.Combine(scrFilePath, pathItems[parentPathIndex]);
                    var itemNameIndex = pathItems.Length - 1;
                    scrFilePath = Path.Combine(scrFilePath, pathItems[itemNameIndex]);
                    await vcs.WriteVersionControlEntry(SelectedItem.ProxiedObject.Version, SelectedItem.ProxiedObject.Path, scrFilePath, CancellationToken.None);
                }
                // If the path had one segment, no file was written and the document points at the
                // version folder itself.
                var sqlDocument = new SqlDocument()
                {
                    FilePath = scrFilePath
                };
                wvm.OpenSqlEditorDocument(sqlDocument);
            }
        }

        private bool OpenExternalCanExecute()
        {
#pragma warning disable CS0618 // Type or member is obsolete
            // The external editor path must be set and must exist on disk; this check runs on
            // every can-execute query.
            return SelectedItem is not null && _isLicenseValid && _settingsService.ApplicationSettings.ExternalSqlEditorPath is not null && File.Exists(_settingsService.ApplicationSettings.ExternalSqlEditorPath);
#pragma warning restore CS0618 // Type or member is obsolete
        }

        /// <summary>
        /// Writes the selected item's revision and opens it in the configured external SQL editor.
        /// The arguments setting is formatted with the file path as {0}, so "{0}" with
        /// C:\w\git\abc\Tables\Orders.sql passes just that path.
        /// </summary>
        private async Task OpenExternalExecuteAsync()
        {
            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            if (SelectedItem is not null && wvm is not null && vcs is not null)
            {
                var scrFilePath = Path.Combine(wvm.WorkingDirectory, Convert.ToString(vcs.VersionControlSystem).ToLower(), Convert.ToString(SelectedItem.ProxiedObject.Version));
                var pathItems = SelectedItem.ProxiedObject.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (pathItems.Length > 1)
                {
                    var parentPathIndex = pathItems.Length - 2;
                    scrFilePath = Path.Combine(scrFilePath, pathItems[parentPathIndex]);
                    var itemNameIndex = pathItems.Length - 1;
                    scrFilePath = Path.Combine(scrFilePath, pathItems[itemNameIndex]);
                    await vcs.WriteVersionControlEntry(SelectedItem.ProxiedObject.Version, SelectedItem.ProxiedObject.Path, scrFilePath, CancellationToken.None);
                }

                // Open SQL In External SqlEditor
#pragma warning disable CS0618 // Type or member is obsolete
                string argString = _settingsService.ApplicationSettings.ExternalSqlEditorArguments;
                var processContext = new ProcessContext()
                {
                    FileName = _settingsService.ApplicationSettings.ExternalSqlEditorPath,
                    Arguments = string.Format(argString, scrFilePath),
                    UseShellExecute = true
                };
#pragma warning restore CS0618 // Type or member is obsolete

                _processService.StartProcess(processContext);
            }
        }

        private bool CanSaveAsExport()
        {
            // Exporting also needs at least one item, so an empty list is never attached to a
            // task.
            return _isLicenseValid && _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession is not null && ItemCollection.Count > 0;
        }

        /// <summary>
        /// Lets the user pick a task in a dialog and attaches the deploy file as "deployment.xml".
        /// After a successful upload, the document takes the task as its identity. Errors are
        /// logged and shown through the dispatcher.
        /// </summary>
        private async Task SaveAsExportAsync()
        {
            try
            {
                var viewModel = _viewModelFactory.CreateViewModel<TaskTrackingExportViewModel>(CreateDeployFile());

                await _uiVisualizerService.ShowDialogAsync(viewModel);
                if (viewModel.MessageResult == MessageResult.OK)
                {
                    // The null-conditional chain means a missing service, model or session leaves
                    // taskSystem null, and the export is skipped silently after the dialog.
                    var session = _taskTrackingSessionService?.TaskTrackingSessionModel?.CurrentTaskTrackingSession;
                    var taskSystem = session?.TaskTrackingSystem;
                    if (taskSystem is not null)
                    {
                        var deployFile = await CreateDeployFile();
                        await session.SetWorkItemAttachmentContent(viewModel.TaskId,
                            "deployment.xml",
                            DeployFileLoader.SerializeToXmlString(deployFile),
                            "EldeTia Deployment File");

                        await MessageService.ShowInformationAsync("Exported " + session.TaskTrackingLabel + " '" + viewModel.TaskId + "'", "Export Successful");
                        foreach (var deploymentItem in ItemCollection)
                        {
                            deploymentItem.IsPersisted = true;
                            deploymentItem.IsDirty = false;
                        }

                        // The document now identifies as the task. With a task system whose string
                        // form is "T" and task id 42, the name is "T: 42" and the title is "42";
                        // the document key is derived from this info.
                        DocumentInfo = new DocumentInfo(viewModel.TaskId, $"{taskSystem}: {viewModel.TaskId}");
                        Title = viewModel.TaskId;
                        DocumentKey = DocumentInfo.HashKey;
                        // The undo/redo history is reset, so the exported state becomes the new
                        // baseline for dirty tracking and the save command.
                        ItemCollection.UndoRedoReset();
                        SaveCommand.RaiseCanExecuteChanged();
                        SetStatusImage(HasDirtyModel);
                        // The recently-used entry is stamped in UTC with the new document name and
                        // location.
                        _recentlyUsedDeployFileService.AddItem(new Wpf.Core.Models.RecentlyUsedItem(DocumentInfo.Name, DocumentInfo.Location, DateTime.UtcNow));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // The error message is queued on the current dispatcher at Normal priority, so it
                // is raised on that dispatcher's thread.
                await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    MessageService.ShowErrorAsync(ex);
                }));
            }
        }

        /// <summary>
        /// For each item not created as a dependency, resolves its component and template and sets
        /// its variables. With a template deployment, the item takes the template's file name and
        /// weight, and each deployment script is added as a dependency item. Without one, it takes
        /// a weight from _weightedPaths and is detached from any component.
        /// </summary>
        private void ApplyDeploymentDependencies(DynamicProxyList<DynamicProxy<DeploymentItem>> deploymentItems, CancellationToken cancellationToken)
        {
            // Holds every path already known, so a dependency script shared by several items is
            // added to deploymentItems only once.
            var existingItemPaths = new HashSet<string>(deploymentItems.Select(s => s.ProxiedObject.Path));
            var wvm = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
            if (wvm is null)
            {
                return;
            }
            var components = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.RepositoryService.GetComponentsByFileNames(deploymentItems.Select(s => s.ProxiedObject.FileName).ToList());
            // The loop runs over a snapshot, so dependency items appended during this pass are not
            // processed themselves.
            foreach (var item in deploymentItems.ToArray())
            {
                // Cancellation is checked once per item; items handled before it keep the changes
                // already made to them.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                // Triggered items are dependencies created by this method; they are skipped so
                // their computed weight is not replaced by template data.
                if (!item.ProxiedObject.Triggered)
                {
                    // The component is matched on both FileName and Category; if none matches,
                    // null is passed on to the template lookup and variable builder.
                    var itemComponent = components
                        .FirstOrDefault(c =>
                        c.FileName.Equals(item.ProxiedObject.FileName)
                        && c.Category.Equals(item.ProxiedObject.Category));

                    var templateComponent = wvm.GetTemplateComponent(itemComponent, item.ProxiedObject.Category, item.ProxiedObject.FileName);

                    item.ProxiedObject.Variables = GetVariablesJsonString(itemComponent, item.ProxiedObject.Category, item.ProxiedObject.FileName, templateComponent);
                    if (templateComponent is not null && templateComponent.Deployment is not null)
                    {
                        item.ProxiedObject.Template = templateComponent.FileName;
                        item.ProxiedObject.Weight = templateComponent.Deployment.Weight;
                        item.SetProperty("IsInBasket", _basketService.BasketModel.BasketCollection.Any(d => d.Category == item.ProxiedObject.Category && d.FileName == item.ProxiedObject.FileName));
                        var itemKey = item.ProxiedObject.Path;
                        if (!existingItemPaths.Contains(itemKey))
                        {
                            existingItemPaths.Add(itemKey);
                        }

                        if (templateComponent.Deployment.Scripts is not null)
                        {
                            foreach (var s in templateComponent.Deployment.Scripts)
                            {
                                // Joins the workspace base path and the script path with exactly
                                // one slash and no leading slash. Example: base "/db/" with
                                // "/Views/v.sql" gives "db/Views/v.sql", base "db" with
                                // "Views/v.sql" gives "db/Views/v.sql", and an empty base with
                                // "/x.sql" gives "x.sql".
                                var path = new StringBuilder();
                                var basePath = wvm.VersionControlBasePath;
                                if (basePath.StartsWith("/"))
                                {
                                    basePath = basePath.Substring(1);
                                }

                                path.Append(basePath);

                                if (basePath.EndsWith("/") || string.IsNullOrWhiteSpace(basePath))
                                {
                                    var ss = s.Path;
                                    if (ss.StartsWith("/"))
                                    {
                                        path.Append(ss.Substring(1));
                                    }
                                    else
                                    {
                                        path.Append(ss);
                                    }
                                }
                                else
                                {
                                    var ss = s.Path;
                                    if (ss.StartsWith("/"))
                                    {
                                        path.Append(ss);
                                    }
                                    else
                                    {
                                        path.Append("/");
                                        path.Append(ss);
                                    }
                                }

                                // Example: deployment weight 100 and script weight 5 give 105 when
                                // adding, 95 when subtracting, and 5 otherwise. The add flag is
                                // checked before the subtract flag.
                                int weighting;
                                if (s.IsAddWeighting)
                                {
                                    weighting = templateComponent.Deployment.Weight + s.Weight;
                                }
                                else if (s.IsSubtractWeighting)
                                {
                                    weighting = templateComponent.Deployment.Weight - s.Weight;
                                }
                                else
                                {
                                    weighting = s.Weight;
                                }

                                // Existing items are searched in ItemCollection by a
                                // case-insensitive suffix match on the built path. A match is
                                // reused and its weight is overwritten; otherwise a new triggered
                                // item with an empty version is created.
                                var proxyItem = ItemCollection.FirstOrDefault(p => p.ProxiedObject.Path.EndsWith(path.ToString(), StringComparison.OrdinalIgnoreCase));
                                if (proxyItem is null)
                                {
                                    var myItem = new DeploymentItem
                                    {
                                        Category = _basketService.GetCategoryFromPath(path.ToString()),
                                        FileName = _basketService.GetFileNameFromPath(path.ToString()),
                                        Path = path.ToString(),
                                        Weight = weighting,
                                        Triggered = true,
                                        Version = string.Empty
                                    };
                                    proxyItem = new DynamicProxy<DeploymentItem>(myItem);
                                }
                                else
                                {
                                    proxyItem.SetProperty("Weight", weighting);
                                }
                                proxyItem.SetProperty("IsInBasket", _basketService.BasketModel.BasketCollection.Any(d => d.Category == proxyItem.ProxiedObject.Category && d.FileName == proxyItem.ProxiedObject.FileName));
                                var dependencyKey = proxyItem.ProxiedObject.Path;
                                // The dependency is added only when no entry has the same path
                                // (ignoring case) and the same weight, and its path is not yet in
                                // the known set.
                                if (!deploymentItems.Where(p => p.ProxiedObject.Path.Equals(proxyItem.ProxiedObject.Path, StringComparison.OrdinalIgnoreCase) && p.ProxiedObject.Weight.Equals(proxyItem.ProxiedObject.Weight)).Any() && !existingItemPaths.Contains(dependencyKey))
                                {
                                    // Added dependencies are marked unpersisted so they count as
                                    // unsaved changes.
                                    proxyItem.IsPersisted = false;
                                    deploymentItems.Add(proxyItem);
                                    existingItemPaths.Add(dependencyKey);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Starts at int.MinValue so an item that matches no weighted path sorts
                        // below any real weight. Each matching prefix overwrites the weight, so
                        // the last match in enumeration order wins; for "/db" -> 10 followed by
                        // "/db/tables" -> 20, "/db/tables/a.sql" ends with 20.
                        item.ProxiedObject.Weight = int.MinValue;
                        foreach (var p in _weightedPaths)
                        {
                            if (item.ProxiedObject.Path.StartsWith(p.Key, StringComparison.OrdinalIgnoreCase))
                            {
                                item.ProxiedObject.Weight = p.Value;
                            }
                        }
                        // Clearing FileName and Category detaches the item from any component, and
                        // it is marked as not in the basket.
                        item.ProxiedObject.FileName = null;
                        item.ProxiedObject.Category = null;
                        item.SetProperty("IsInBasket", false);
                        var itemKey = item.ProxiedObject.Path;
                        if (!existingItemPaths.Contains(itemKey))
                        {
                            existingItemPaths.Add(itemKey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the selected items up and rebuilds the selection from a snapshot taken before the
        /// move, so the same items stay selected afterwards.
        /// </summary>
        private void MoveSelectedUp()
        {
            var proxies = SelectedItems.OfType<DynamicProxy<DeploymentItem>>().ToArray();

            ItemCollection.MoveItemsUp(proxies);
            SelectedItems.Clear();
            foreach(var p in proxies)
            {
                SelectedItems.Add(p);
            }
        }
    }
}
