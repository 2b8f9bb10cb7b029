/*
 * Compares the selected component's file against another copy in an external tool, opens it in an
 * external editor, commits, undoes or diffs it through the current version-control session, and
 * saves components. Each command pairs a predicate that gates it with an action. The compare
 * actions differ only in how they build the second path, and all pass two paths to Compare, which
 * checks that both files exist and starts the configured tool. Saving runs in layers:
 * SaveComponentsAsync moves the blocking SaveComponents off the calling thread, and SaveComponents
 * runs SaveComponentsImpl through a limited-concurrency scheduler. SaveComponentsImpl validates
 * the components, then runs deletes, updates and inserts as chunked tasks. SelectedComponent,
 * _isLicenseValid and the balanced Push/Pop calls on _pleaseWaitService are shared across these
 * methods.
 */
using EldeTia.Core;
using EldeTia.Core.EventAggregator;
using EldeTia.Core.Extensions;
using EldeTia.Core.IO;
using EldeTia.Core.Messaging;
using EldeTia.Core.Threading;
using EldeTia.Data.Interfaces;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.LicenseManager;
using EldeTia.PackageManager;
using EldeTia.SqlServer;
using EldeTia.TeamFoundation.VersionControl;
using EldeTia.UI.Commands.Model;
using EldeTia.UI.Commands.WorkSpace;
using EldeTia.UI.Events.Model;
using EldeTia.UI.Errors.WorkSpace;
using EldeTia.UI.Models;
using EldeTia.UI.Properties;
using EldeTia.UI.Rules.Model;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using EldeTia.UI.Graph;
using EldeTia.Wpf.Core.Helpers;
using Catel;
using Catel.Configuration;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls.GridView;
using EldeTia.Data;
using Catel.Windows;
using Catel.Windows.Threading;
using Catel.Threading;

namespace EldeTia.UI.ViewModels
{
    public sealed partial class ComponentViewModel
        : DocumentViewModel,
            IHandle<VersionControlEvent>,
            IHandle<VersionControlBranchEvent>
    {
        #region Methods

        /// <summary>
        /// The two branches are checked independently, not as else-if, so if both flags are true
        /// both check-in dialogs run one after the other. The Git branch works on SelectedComponent
        /// only, while the other branch uses every selected component proxy.
        /// </summary>
        private async Task CommitAsync()
        {
            if (IsGitVersionControlSystem)
            {
                try
                {
                    // Staging happens only when the current session really is a
                    // GitVersionControlSession; with any other session type the dialog still
                    // opens, with nothing staged.
                    if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is GitVersionControlSession session)
                    {
                        await session.Stage(new[] { GetLocalFileName(SelectedComponent) });
                    }

                    var viewModel = _viewModelFactory.CreateViewModel<VersionControlGitCheckInViewModel>();
                    await _uiVisualizerService.ShowDialogAsync(viewModel);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // The lambda is cast to Action, so the Task returned by ShowErrorAsync is
                    // discarded, and awaiting BeginInvoke waits only until the error dialog has
                    // been started on the UI thread, not until it is closed.
                    await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => MessageService.ShowErrorAsync(ex)));
                }
            }
            if (IsTfsVersionControlSystem)
            {
                // Each checked-in item carries the proxy, DirectoryName and the workspace's
                // VersionControlComponentPath, so a multi-selection is checked in with one dialog.
                var selectedComponents = SelectedItems.OfType<DynamicProxy<Component>>().ToArray();
                List<IVersionedItem> checkInItems = new List<IVersionedItem>();
                foreach (var component in selectedComponents)
                {
                    checkInItems.Add(new ComponentVersionedItem(component, DirectoryName, WorkspaceViewModel.VersionControlComponentPath));
                }

                try
                {
                    var viewModel = _viewModelFactory.CreateViewModel<VersionControlTfsCheckInViewModel>(checkInItems);
                    await _uiVisualizerService.ShowDialogAsync(viewModel);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// The null test short-circuits before File.Exists, and the command stays disabled until
        /// the configured editor path names an existing file.
        /// </summary>
        private bool OpenExternalCanExecute()
        {
            return SelectedComponent != null && _settingsService.ApplicationSettings.ExternalSqlEditorPath != null && File.Exists(_settingsService.ApplicationSettings.ExternalSqlEditorPath);
        }

        /// <summary>
        /// SourceFileName and WorkingFileName are dynamic proxy properties that are filled lazily
        /// here when blank, so later reads see a full path.
        /// </summary>
        private async Task OpenExternalExecuteAsync()
        {
            await TaskHelper.RunAndWaitAsync(() =>
            {
                if (SelectedComponent != null)
                {
                    // For example, DirectoryName "D:\src" and RelativeFileName "Tables\T1.sql"
                    // give the source path "D:\src\Tables\T1.sql". WorkingFileName is built the
                    // same way from WorkingDirectory.
                    if (string.IsNullOrWhiteSpace((string)SelectedComponent.GetProperty("SourceFileName")))
                    {
                        SelectedComponent.SetProperty("SourceFileName",
                            Path.Combine(DirectoryName, SelectedComponent.ProxiedObject.RelativeFileName));
                    }
                    if (string.IsNullOrWhiteSpace((string)SelectedComponent.GetProperty("WorkingFileName")))
                    {
                        SelectedComponent.SetProperty("WorkingFileName",
                            Path.Combine(WorkingDirectory, SelectedComponent.ProxiedObject.RelativeFileName));
                    }
                    string executableArguments = _settingsService.ApplicationSettings.ExternalSqlEditorArguments;
                    // The working copy wins whenever it exists on disk; otherwise the source path
                    // is used without checking that it exists.
                    object fileName = File.Exists((string)SelectedComponent.GetProperty("WorkingFileName")) ? SelectedComponent.GetProperty("WorkingFileName") : SelectedComponent.GetProperty("SourceFileName");
                    // ExternalSqlEditorArguments is a composite format string: its {0} placeholder
                    // receives the chosen file name.
                    var processContext = new ProcessContext()
                    {
                        FileName = _settingsService.ApplicationSettings.ExternalSqlEditorPath,
                        Arguments = string.Format(executableArguments, fileName),
                        UseShellExecute = true
                    };
                    _processService.StartProcess(processContext);
                }
            });
        }

        /// <summary>
        /// The session is read once before the background work, so the whole comparison uses the
        /// same session even if the current session changes meanwhile.
        /// </summary>
        private async Task CompareRemoteAsync()
        {
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            await TaskHelper.RunAndWaitAsync(async () =>
            {
                try
                {
                    // Every exit path after this Push removes the wait indicator, either by Pop on
                    // the early returns and before comparing, or by Hide in the catch, so it never
                    // stays on screen.
                    _pleaseWaitService.Push("");
                    if (SelectedComponent == null)
                    {
                        // Nothing to do
                        _pleaseWaitService.Pop();
                        return;
                    }

                    if (vcs == null || string.IsNullOrEmpty(this.WorkspaceViewModel.VersionControlComponentPath))
                    {
                        // hide the waiting
                        _pleaseWaitService.Pop();
                        return;
                    }
                    var relativeFileName = Path.Combine(this.WorkspaceViewModel.VersionControlComponentPath, SelectedComponent.ProxiedObject.RelativeFileName);
                    // Version-control paths use forward slashes: VersionControlComponentPath "db"
                    // and RelativeFileName "Tables\T1.sql" give "db/Tables/T1.sql".
                    relativeFileName = relativeFileName.Replace('\\', '/');
                    // The target keeps the literal "${Version}" token, and the same template is
                    // given to WriteLatestVersionControlEntry. The returned version is substituted
                    // into it below to locate the written file. For example, WorkingDirectory "W"
                    // and a Git session give "W\git\${Version}\Tables\T1.sql", and version "a1b2"
                    // gives "W\git\a1b2\Tables\T1.sql".
                    string tgtFilePath = Path.Combine(this.WorkspaceViewModel.WorkingDirectory, (Convert.ToString(vcs.VersionControlSystem)).ToLower(), "${Version}", SelectedComponent.ProxiedObject.RelativeFileName);

                    string version = await vcs.WriteLatestVersionControlEntry(relativeFileName, tgtFilePath);
                    string fileName1 = GetLocalFileName(SelectedComponent);
                    string fileName2 = tgtFilePath.Replace("${Version}", version);

                    // The indicator is popped before Compare, so it is gone while the tool starts
                    // or a file-not-found message appears.
                    _pleaseWaitService.Pop();

                    Compare(fileName1, fileName2);
                }
                catch (Exception ex)
                {
                    _pleaseWaitService.Hide();
                    Log.Error(ex);
                }
            });
        }

        /// <summary>
        /// VersionStatus is a string and is compared with the enum names, so StagedIndexNew,
        /// Untracked and Nonexistent components, and any component whose FileStatus is "NotFound",
        /// cannot be compared remotely.
        /// </summary>
        private bool CanCompareRemote()
        {
            if (SelectedComponent == null)
            {
                return false;
            }
            if (!_isLicenseValid)
            {
                return false;
            }
            if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession == null)
            {
                return false;
            }
            if ("NotFound".Equals((string)SelectedComponent.GetProperty("FileStatus")))
            {
                return false;
            }
            if (SelectedComponent.ProxiedObject.VersionStatus == VersionControlFileStatus.StagedIndexNew.ToString())
            {
                return false;
            }
            else if (SelectedComponent.ProxiedObject.VersionStatus == VersionControlFileStatus.Untracked.ToString())
            {
                return false;
            }
            else if (SelectedComponent.ProxiedObject.VersionStatus == VersionControlFileStatus.Nonexistent.ToString())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the working copy, first, against the copy under DirectoryName, second; the
        /// order decides which file fills {0} and which fills {1} in the compare tool's arguments.
        /// </summary>
        private async Task ExternalCompareOriginalExecuteAsync()
        {
            await TaskHelper.RunAndWaitAsync(() =>
            {
                if (SelectedComponent != null)
                {
                    string fileName1 = System.IO.Path.Combine(WorkingDirectory, SelectedComponent.ProxiedObject.RelativeFileName);
                    string fileName2 = System.IO.Path.Combine(DirectoryName, SelectedComponent.ProxiedObject.RelativeFileName);
                    Compare(fileName1, fileName2);
                }
            });
        }

        /// <summary>
        /// Both the proxy's IsDirty flag and a FileStatus of exactly "Dirty" are required; either
        /// one alone leaves the command disabled.
        /// </summary>
        private bool CanExternalCompareOriginalExecute()
        {
            if (SelectedComponent == null)
            {
                return false;
            }
            if (!_isLicenseValid)
            {
                return false;
            }
            return (SelectedComponent.IsDirty && "Dirty".Equals((string)SelectedComponent.GetProperty("FileStatus")));
        }

        /// <summary>
        /// The second file is the component's relative path under CompareBaseDirectoryPath. Compare
        /// reports the error if the local file is missing.
        /// </summary>
        private async Task ExternalCompareDirectoryExecuteAsync()
        {
            await TaskHelper.RunAndWaitAsync(() =>
            {
                if (SelectedComponent != null)
                {
                    string fileName1 = GetLocalFileName(SelectedComponent);
                    string fileName2 = System.IO.Path.Combine(ApplicationSettings.CompareBaseDirectoryPath, SelectedComponent.ProxiedObject.RelativeFileName);
                    Compare(fileName1, fileName2);
                }
            });
        }

        /// <summary>
        /// The null test uses ?. so a missing ApplicationSettings object also disables the command,
        /// and it comes before Path.Combine, which would throw on a null path.
        /// </summary>
        private bool CanExternalCompareDirectoryExecute()
        {
            if (ApplicationSettings?.CompareBaseDirectoryPath == null)
            {
                return false;
            }
            if (SelectedComponent == null)
            {
                return false;
            }
            if (!_isLicenseValid)
            {
                return false;
            }
            // A blank or whitespace base path disables the command instead of resolving to a path
            // relative to the current directory.
            if (string.IsNullOrWhiteSpace(ApplicationSettings.CompareBaseDirectoryPath))
            {
                return false;
            }
            return File.Exists(Path.Combine(ApplicationSettings.CompareBaseDirectoryPath, SelectedComponent.ProxiedObject.RelativeFileName));
        }

        /// <summary>
        /// This method is not wrapped in TaskHelper.RunAndWaitAsync because it shows a dialog. The
        /// local path is taken before the dialog opens, and cancelling the dialog does nothing.
        /// </summary>
        private async Task ExternalCompareDatabaseExecuteAsync()
        {
            if (SelectedComponent != null)
            {

                string fileName1 = GetLocalFileName(SelectedComponent);
                try
                {
                    var viewModel = new DatabaseConnectionViewModel();
                    await _uiVisualizerService.ShowDialogAsync(viewModel);
                    // Only an OK result continues. Exceptions from the dialog, from extraction or
                    // from Compare are all caught below and logged with one message.
                    if (viewModel.MessageResult == MessageResult.OK)
                    {
                        if (!Directory.Exists(TempDirectory))
                        {
                            Directory.CreateDirectory(TempDirectory);
                        }
                        // CancellationToken.None means this extraction cannot be cancelled, and it
                        // writes into TempDirectory, which the line before creates if needed.
                        await ExtractComponent(SelectedComponent, viewModel.DatabaseSession, TempDirectory, false, CancellationToken.None, false);
                        // The comparison expects the extracted file at TempDirectory combined with
                        // the same RelativeFileName. If it is absent, Compare shows a
                        // file-not-found error.
                        var fileName2 = Path.Combine(TempDirectory, SelectedComponent.ProxiedObject.RelativeFileName);
                        Compare(fileName1, fileName2);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to connect database session");
                }
            }
        }

        private bool CanExternalCompareDatabaseExecute()
        {
            if (SelectedComponent == null)
            {
                return false;
            }
            if (!_isLicenseValid)
            {
                return false;
            }
            // Only the local side is checked here; the database side exists only after extraction.
            return File.Exists(GetLocalFileName(SelectedComponent));
        }

        /// <summary>
        /// Every external comparison ends here. The first missing file is reported, and the method
        /// returns without starting the tool. ShowErrorAsync is not awaited, so the method returns
        /// right away.
        /// </summary>
        private void Compare(string fileName1, string fileName2)
        {
            if (!File.Exists(fileName1))
            {
                MessageService.ShowErrorAsync($"Cannot find file: {fileName1}", "File Not Found");
                return;
            }
            if (!File.Exists(fileName2))
            {
                MessageService.ShowErrorAsync($"Cannot find file: {fileName2}", "File Not Found");
                return;
            }
            // In the ExternalCompareToolArguments template, {0} receives fileName1 and {1}
            // receives fileName2; callers pass the local or working file first.
            string executableArguments = ApplicationSettings.ExternalCompareToolArguments;
            var processContext = new ProcessContext()
            {
                FileName = ApplicationSettings.ExternalCompareToolPath,
                Arguments = string.Format(executableArguments, fileName1, fileName2),
                UseShellExecute = true
            };
            _processService.StartProcess(processContext);
        }

        /// <summary>
        /// All selected proxies are discarded in one DiscardFileChanges call with their relative
        /// paths; an empty selection returns without touching the wait indicator.
        /// </summary>
        private async Task UndoChangesAsync()
        {
            var vcs = _versionControlSessionService?.CurrentVersionControlSession;
            if (vcs != null && SelectedItems != null)
            {
                var files = SelectedItems.OfType<DynamicProxy<Component>>().Select(GetRelativePath).ToArray();
                if (files.Length > 0)
                {
                    // The finally calls Hide, so the indicator is cleared whether
                    // DiscardFileChanges succeeds or throws.
                    _pleaseWaitService.Push("");
                    try
                    {
                        await vcs.DiscardFileChanges(files);
                    }
                    catch (Exception ex)
                    {
                        _pleaseWaitService.Pop();
                        Log.Error(ex);
                    }
                    finally
                    {
                        _pleaseWaitService.Hide();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the compare commands, this check reads neither _isLicenseValid nor any file or
        /// version status.
        /// </summary>
        private bool CanUndoChanges()
        {
            if (_versionControlSessionService?.CurrentVersionControlSession == null)
            {
                return false;
            }
            if (SelectedComponent == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// SelectedComponent is copied to a local variable so that a change of selection during the
        /// await does not change the path or the document name.
        /// </summary>
        private async Task VersionControlDiffToHeadAsync()
        {
            var vcs = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
            var selectedComponent = SelectedComponent;
            if (vcs != null && selectedComponent != null)
            {
                try
                {
                    // The second argument is true when VersionStatus contains "Workdir", as
                    // ModWorkdir does.
                    var differences = await vcs.Diff(GetRelativePath(selectedComponent), selectedComponent.ProxiedObject.VersionStatus.Contains("Workdir"));

                    // The document name replaces every ".sql" in the file name with ".diff", so
                    // "T1.sql" becomes "T1.diff".
                    var diffDocument = new DiffDocument()
                    {
                        Content = differences,
                        Name = selectedComponent.ProxiedObject.FileName.Replace(".sql", ".diff")
                    };
                    // Opening the document is sent to the dispatcher because the awaited Diff may
                    // resume on another thread.
                    await DispatcherHelper.CurrentDispatcher.BeginInvoke(() =>
                    {
                        WorkspaceViewModel.OpenDiffDocument(diffDocument);
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Only ModWorkdir, Modified and StagedIndexMod enable the diff. The status is read through
        /// GetProperty, and Equals against an object is false for any non-string value.
        /// </summary>
        private bool CanVersionControlDiffToHead()
        {
            if (SelectedComponent == null)
            {
                return false;
            }
            if (!_isLicenseValid)
            {
                return false;
            }
            if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession == null)
            {
                return false;
            }
            var fileStatus = SelectedComponent.GetProperty("FileStatus");
            if ("NotFound".Equals(fileStatus))
            {
                return false;
            }
            var versionStatus = SelectedComponent.GetProperty(nameof(Component.VersionStatus));
            if (VersionControlFileStatus.ModWorkdir.ToString().Equals(versionStatus))
            {
                return true;
            }
            if (VersionControlFileStatus.Modified.ToString().Equals(versionStatus))
            {
                return true;
            }
            if (VersionControlFileStatus.StagedIndexMod.ToString().Equals(versionStatus))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each of the three conditions needs _isLicenseValid; the third lets a multi-selection be
        /// saved when any selected proxy is dirty, even though SelectedComponent itself is clean.
        /// </summary>
        private bool SaveSelectedCanExecute()
        {
            bool canSaveDirtyComponent = SelectedComponent != null && SelectedComponent.IsDirty && _isLicenseValid;
            bool canSaveNewComponent = SelectedComponent != null && !SelectedComponent.IsPersisted && _isLicenseValid;
            bool canSaveAllComponent = SelectedItems != null && _isLicenseValid && SelectedItems.OfType<DynamicProxy<Component>>().Any(c => c.IsDirty);
            return canSaveDirtyComponent || canSaveNewComponent || canSaveAllComponent;
        }

        private async Task<bool> SaveComponentsAsync(IList<DynamicProxy<Component>> components)
        {
            // SaveComponents blocks on Task.WaitAll, so it runs on the thread pool to keep the
            // calling thread free.
            bool saveTask = await Task.Run(() => SaveComponents(components));

            // The command refresh, status image and version-control refresh are skipped while the
            // document is closing; the save result is returned either way.
            if (!IsClosing)
            {
                SaveCommand.RaiseCanExecuteChanged();
                if (CommandManager.GetCommand("Save.SaveAll") is Command saveAllCommand)
                {
                    saveAllCommand.RaiseCanExecuteChanged();
                }
                SetStatusImage(HasDirtyModel);
                await VersionControlRefreshStatus(components);
            }
            return saveTask;
        }

        /// <summary>
        /// Returns false unless SaveComponentsImpl reports success. The file-system watcher is
        /// switched off for the whole save so that the save's own file writes raise no watcher
        /// events, and the finally turns it back on.
        /// </summary>
        private bool SaveComponents(IList<DynamicProxy<Component>> components)
        {
            bool result = false;
            ProgressViewModel progressViewModel = null;
            try
            {
                _fileSystemWatcher.EnableRaisingEvents = false;
                // we use the progress for validation when there are more than 50 components
                if (components.Count > 50)
                {
                    // The progress view model is created through the dispatcher because it is
                    // bound to UI. The null check that follows reads progressViewModel, so
                    // creation must be complete when this call returns.
                    DispatcherHelper.CurrentDispatcher.InvokeIfRequired(() =>
                    {
                        progressViewModel = _viewModelFactory.CreateViewModel<ProgressViewModel>();
                        progressViewModel.IsIndeterminate = true;
                    });
                }
                if (progressViewModel == null)
                {
                    _pleaseWaitService.Push("");
                }
                Task saveTask;
                // Settings.Default.MaxDOP values below 1 are raised to 1, so a 0 or -3 from
                // settings becomes 1 for the scheduler.
                int maxDOP = Settings.Default.MaxDOP;
                if (maxDOP < 1)
                {
                    maxDOP = 1;
                }
                var scheduler = new LimitedConcurrencyLevelTaskScheduler(maxDOP);
                var taskFactory = new TaskFactory(scheduler);
                if (progressViewModel != null)
                {
                    // The save starts through the limited-concurrency factory with the progress
                    // dialog's token, so cancelling in the dialog is seen by SaveComponentsImpl.
                    // The finally calls TaskCompleted even after a logged error.
                    saveTask = taskFactory.StartNew(async () =>
                    {
                        try
                        {
                            result = await SaveComponentsImpl(components, progressViewModel.CancellationToken);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                        }
                        finally
                        {
                            progressViewModel.TaskCompleted();
                        }
                    }, progressViewModel.CancellationToken);
                    progressViewModel.AddTask(saveTask);

                    // The dialog is shown directly on the UI thread and marshalled there
                    // otherwise; in neither case is it awaited, so the save runs while the dialog
                    // is open.
                    if (Application.Current.Dispatcher != null && Application.Current.Dispatcher.CheckAccess())
                    {
                        _uiVisualizerService.ShowDialogAsync(progressViewModel);
                    }
                    else
                    {
                        Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal,
                            (Action)(() => _uiVisualizerService.ShowDialogAsync(progressViewModel)));
                    }
                }
                else
                {
                    saveTask = taskFactory.StartNew(async () =>
                    {
                        try
                        {
                            result = await SaveComponentsImpl(components, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                        }
                    });
                }
                // An AggregateException from the wait is flattened into the log and forces a false
                // result.
                Task.WaitAll(saveTask);
            }
            catch (AggregateException ex)
            {
                Log.Error(ex.Flatten());
                result = false;
            }
            finally
            {
                _fileSystemWatcher.EnableRaisingEvents = true;
                // Pop runs only when progressViewModel is null, the same condition under which
                // Push ran, so pushes and pops stay paired.
                if (progressViewModel == null)
                {
                    _pleaseWaitService.Pop();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false when validation finds errors or duplicate Ids are present. It returns true
        /// when cancellation is seen at a checkpoint and true after a normal save, even though work
        /// may be left undone.
        /// </summary>
        private async Task<bool> SaveComponentsImpl(IList<DynamicProxy<Component>> components, CancellationToken cancellationToken)
        {
            bool hasTransactionalComponents = false;
            // Every component's errors are cleared first; rules are applied only to members of
            // ComponentsCollection that are not deleted. Once one component has errors the flag is
            // not reassigned, so a later clean component cannot reset it. Any error stops the save
            // before files or the database are touched.
            if (_validationRules != null && _validationRules.Any())
            {
                foreach (var component in components)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return true;
                    }
                    component.ClearErrors();
                    if (ComponentsCollection.Contains(component) && !component.IsDeleted)
                    {
                        component.ApplyRules(_validationRules);
                    }
                    if (!hasTransactionalComponents)
                    {
                        hasTransactionalComponents = component.HasErrors;
                    }
                }
            }
            if (hasTransactionalComponents)
            {
                return false;
            }
            #region remove from collection new deleted items and files

            // Components that were deleted but never persisted exist only locally: they are
            // removed from the collection, their working and source files are deleted, and their
            // undo history and dirty flag are reset. A failure is logged per component, and the
            // loop goes on.
            var deletedNewComponents = components.Where(c => c.IsDeleted && !c.IsPersisted).ToList();
            foreach (var deletedComponent in deletedNewComponents)
            {
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return true;
                    }
                    ComponentsCollection.Remove(deletedComponent);
                    string workingFileName = System.IO.Path.Combine(WorkingDirectory, deletedComponent.ProxiedObject.RelativeFileName);
                    if (File.Exists(workingFileName))
                    {
                        File.Delete(workingFileName);
                    }
                    string sourceFileName = System.IO.Path.Combine(DirectoryName, deletedComponent.ProxiedObject.RelativeFileName);
                    if (File.Exists(sourceFileName))
                    {
                        File.Delete(sourceFileName);
                    }
                    ApplyFileSystemAttributes(deletedComponent, false);
                    ComponentsCollection.UndoRedoReset(deletedComponent);
                    deletedComponent.IsDirty = false;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

            #endregion
            var tasks = new List<Task>();
            #region save deleted items

            // Persisted deletions over 1000 are split with ChunkBy(1000), each chunk getting its
            // own DeleteChunkAsync task; 1000 or fewer make a single task.
            var deletedComponents = components.Where(c => c.IsDeleted && c.IsPersisted).ToList();
            if (deletedComponents.Any())
            {
                if (deletedComponents.Count > 1000)
                {
                    var chunks = deletedComponents.ChunkBy(1000);
                    foreach (var chunk in chunks)
                    {
                        tasks.Add(DeleteChunkAsync(cancellationToken, chunk));
                    }
                }
                else
                {
                    tasks.Add(DeleteChunkAsync(cancellationToken, deletedComponents));
                }
            }

            #endregion

            #region update existing

            // Updates cover proxies that are persisted, dirty and not deleted, and use the same
            // 1000 threshold.
            var dirtyComponents = components.Where(c => !c.IsDeleted && c.IsPersisted && c.IsDirty).ToList();
            if (dirtyComponents.Any())
            {
                if (dirtyComponents.Count > 1000)
                {
                    var chunks = dirtyComponents.ChunkBy(1000);
                    foreach (var chunk in chunks)
                    {
                        tasks.Add(UpdateChunkAsync(cancellationToken, chunk));
                    }
                }
                else
                {
                    tasks.Add(UpdateChunkAsync(cancellationToken, dirtyComponents));
                }
            }
            #endregion

            #region insert new

            // Inserts cover proxies that are neither deleted nor persisted; their chunk threshold
            // is 2000.
            var newComponents = components.Where(c => !c.IsDeleted && !c.IsPersisted).ToList();

            // The duplicate check spans every component passed in, not only new ones. Each member
            // of a duplicate group gets an error and is dropped from the inserts, so two new
            // proxies with Id 7 are both skipped.
            var duplicateIds = components.GroupBy(x => x.ProxiedObject.Id)
                .Where(g => g.Count() > 1)
                .Select(y => y.Key)
                .ToList();

            foreach (var duplicate in duplicateIds)
            {
                foreach (DynamicProxy<Component> duplicateComponent in components.Where(i => i.ProxiedObject.Id == duplicate))
                {
                    duplicateComponent.AddErrorMessage("Duplicate Item, please check the dynamic sql for duplicates ignoring case");
                    newComponents.Remove(duplicateComponent);
                }
            }

            if (newComponents.Any())
            {
                if (newComponents.Count > 2000)
                {
                    var chunks = newComponents.ChunkBy(2000);
                    foreach (var chunk in chunks)
                    {
                        tasks.Add(InsertChunkAsync(cancellationToken, chunk));
                    }
                }
                else
                {
                    tasks.Add(InsertChunkAsync(cancellationToken, newComponents));
                }
            }

            #endregion

            // This blocks until every delete, update and insert task finishes; a faulting task
            // makes WaitAll throw an AggregateException out of this method.
            Task.WaitAll(tasks.ToArray());
            
            // The warning is shown on the dispatcher after all chunks have run, and false is
            // returned even though the items that were not duplicates have been processed.
            if (duplicateIds.Any())
            {
                await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(async () =>
                    await MessageService.ShowWarningAsync("Cannot save all items as duplicates have been found, please correct your template to remove duplicates."));
                return false;
            }
            return true;
        }
        #endregion
    }
}
