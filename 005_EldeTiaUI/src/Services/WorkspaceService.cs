/*
 * Tracks the open workspaces in one WorkspaceModel: a collection of WorkspaceViewModel instances
 * plus the current one. Opening by file path either makes an already open view model current again
 * or builds a new one through the view model factory, then records it in the recently used list
 * and recomputes IsActive on every entry. Opening by directory runs on the dispatcher: it searches
 * the folder for an existing workspace XML, or builds a .ds folder with a default workspace.xml,
 * and then hands the file to the path-based open. Closing asks the view model to release its
 * documents, save and close. It then removes the view model and empties several subfolders of its
 * working directory in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Catel;
using Catel.Logging;
using Catel.MVVM;
using Catel.Threading;
using Catel.Windows.Threading;
using EldeTia.Foundation.Workspace;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels;
using EldeTia.Wpf.Core.Helpers;
using EldeTia.Wpf.Core.Models;

namespace EldeTia.UI.Services
{
    /// <summary>
    /// Owns one WorkspaceModel for its whole lifetime, and every open, close and update acts on
    /// that shared instance.
    /// </summary>
    public class WorkspaceService : IWorkspaceService
    {
        #region Fields
        private static readonly ILog Log = LogManager.GetLogger(typeof(WorkspaceService));

        private readonly IViewModelFactory _viewModelFactory;

        private readonly IRecentlyUsedWorkspacesService _recentlyUsedWorkspacesService;

        /// <summary>
        /// Created once in the constructor and never replaced, so anything bound to WorkspaceModel
        /// keeps seeing the same collection and current workspace.
        /// </summary>
        private readonly WorkspaceModel _workspaceModel;

        public WorkspaceModel WorkspaceModel { get { return _workspaceModel; } }

        #endregion

        #region Constructors

        public WorkspaceService(IViewModelFactory viewModelFactory, IRecentlyUsedWorkspacesService recentlyUsedWorkspacesService)
        {
            Argument.IsNotNull(() => viewModelFactory);
            Argument.IsNotNull(() => recentlyUsedWorkspacesService);

            _viewModelFactory = viewModelFactory;
            _recentlyUsedWorkspacesService = recentlyUsedWorkspacesService;

            _workspaceModel = new WorkspaceModel();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Swaps the context on the open view model whose FileName equals workspaceFile exactly,
        /// with a case-sensitive string comparison; a path with no match, including null, changes
        /// nothing.
        /// </summary>
        public void UpdateWorkspace(string workspaceFile, WorkspaceContext workspaceContext)
        {
            Argument.IsNotNull(() => workspaceContext);

            // Entries that are null or have no FileName are skipped, so they can never match and
            // never throw here.
            WorkspaceViewModel workspaceViewModel = _workspaceModel.WorkspacesViewModelCollection.FirstOrDefault(w => w != null && w.FileName != null && w.FileName.Equals(workspaceFile));
            if (workspaceViewModel != null)
            {
                workspaceViewModel.WorkspaceContext = workspaceContext;
            }
        }
        #endregion

        #region IWorkspaceService implementation

        /// <summary>
        /// Returns true when an open workspace was made current again or a new one was created and
        /// added; returns false when the file is missing, the factory yields null, or the new view
        /// model has no Title.
        /// </summary>
        public bool OpenWorkspace(string workspaceFile)
        {
            WorkspaceViewModel wvm = _workspaceModel.WorkspacesViewModelCollection.FirstOrDefault(w => w != null && w.FileName != null && w.FileName.Equals(workspaceFile));
            if (wvm != null)
            {
                // A Workspace for this workspaceFIle is already open, make it current
                _workspaceModel.CurrentWorkspaceViewModel = wvm;

                // Making an existing workspace current again also starts a version-control
                // reconnect through that view model.
                TaskHelper.RunAndWaitAsync(() => wvm.ConnectToVersionControlAsync());
            }
            else
            {
                // File.Exists also returns false for a null or empty path, so such input ends here
                // before the factory is called.
                if (!File.Exists(workspaceFile))
                {
                    return false;
                }

                // The file path is passed to the factory as the view model's constructor argument;
                // Title and WorkingDirectory below come from whatever that view model loaded.
                WorkspaceViewModel workspaceViewModel = _viewModelFactory.CreateViewModel<WorkspaceViewModel>(workspaceFile);
                if (workspaceViewModel != null)
                {
                    // A view model without a Title is never added, made current or recorded as
                    // recently used, so a failed load leaves the model unchanged.
                    if (!string.IsNullOrEmpty(workspaceViewModel.Title))
                    {
                        _workspaceModel.WorkspacesViewModelCollection.Add(workspaceViewModel);
                        _workspaceModel.CurrentWorkspaceViewModel = workspaceViewModel;
                        // The recently used entry takes the view model's own FileName, not the raw
                        // argument, and is stamped with local time.
                        _recentlyUsedWorkspacesService.AddItem(new RecentlyUsedItem(workspaceViewModel.Title, workspaceViewModel.FileName, DateTime.Now));
                    }
                    else
                    {
                        Log.Error("Missing Workspace Title for file {0}", workspaceFile);
                        return false;
                    }

                    Log.Info("Workspace Working Directory: " + workspaceViewModel.WorkingDirectory);
                }
                else
                {
                    Log.Error("Failed to create WorkspaceViewModel for file {0}", workspaceFile);
                    return false;
                }
            }

            // Update the workspace VM IsActive property
            foreach (WorkspaceViewModel wVm in _workspaceModel.WorkspacesViewModelCollection)
            {
                // Runs after both branches, so afterwards the current view model is the one marked
                // active and every other entry, as compared by Equals, is cleared.
                wVm.IsActive = wVm.Equals(_workspaceModel.CurrentWorkspaceViewModel);
            }

            return true;
        }

        /// <summary>
        /// Closing follows a fixed order: first close the documents, then save and close, then
        /// remove the view model from the collection, and last empty the working folders. A false
        /// result means the workspace stays open and nothing is deleted.
        /// </summary>
        public bool CloseWorkspaceViewModel(WorkspaceViewModel workspaceViewModel)
        {
            bool closed = false;

            try
            {
                if (!workspaceViewModel.TryCloseDocuments())
                {
                    // this workspace cannot be saved
                    return false;
                }

                closed = true;
                // RunAndWait blocks until the async save finishes, so closed holds the awaited
                // result when it is tested on the next line.
                TaskHelper.RunAndWait(async () => closed =  await workspaceViewModel.SaveAndCloseViewModelAsync());
                if (closed)
                {
                    // Only remove from workspaceViewModelCollection if the SaveAndCloseViewModel is true
                    if (_workspaceModel.WorkspacesViewModelCollection.Contains(workspaceViewModel))
                    {
                        _workspaceModel.WorkspacesViewModelCollection.Remove(workspaceViewModel);
                    }

                    // Delete workspace folders
                    List<string> directoryList = new List<string>
                        {
                            Path.Combine(workspaceViewModel.WorkingDirectory, "dms"),
                            Path.Combine(workspaceViewModel.WorkingDirectory, "tfs"),
                            Path.Combine(workspaceViewModel.WorkingDirectory, "git"),
                            Path.Combine(workspaceViewModel.WorkingDirectory, "tmp"),
                            Path.Combine(workspaceViewModel.WorkingDirectory, "wtd"),
                        };

                    // Each existing folder is emptied on its own task, and WaitAll blocks until
                    // all of them finish; any exception that escapes, such as one raised by
                    // WaitAll, goes to the catch below.
                    List<Task> taskList = new List<Task>();
                    foreach (string path in directoryList)
                    {
                        if (Directory.Exists(path))
                        {
                            taskList.Add(Task.Factory.StartNew(() => DeleteFolderContents(path)));
                        }
                    }

                    Task.WaitAll(taskList.ToArray());
                }

                return closed;
            }
            catch (Exception ex)
            {
                // Any exception during closing is logged, and the workspace is then reported as
                // closed so the caller can carry on.
                Log.Error(ex, $"Failed to close Workspace {workspaceViewModel.FileName}");

                // continue to exit the application if there is a problem closing a Workspace
                return true;
            }
        }

        /// <summary>
        /// Opens a Workspace defined in the '.ds' folder in the selected DirectoryInfo. Creates a new workspace if none exists.
        /// </summary>
        /// <param name="newWorkspaceDirectoryInfo">The DirectoryInfo to open the Workspace on.</param>
        public async Task<bool> OpenWorkspace(DirectoryInfo newWorkspaceDirectoryInfo)
        {
            // Written inside the dispatcher callback and read only after the await, so the value
            // returned is the one set by that callback.
            bool result = false;

            // The lookup, folder creation and open all run through the current dispatcher, so the
            // collection changes made by OpenWorkspace(string) happen on the dispatcher's thread.
            await DispatcherHelper.CurrentDispatcher.BeginInvokeIfRequired(() =>
                {
                    // First, check if the new DirectoryInfo is the same as the current workspace.
                    DirectoryInfo currentWorkspaceDirectoryInfo = null;
                    string currentWorkspaceDirectoryFullName = WorkspaceModel?.CurrentWorkspaceViewModel?.DirectoryName;
                    if (!string.IsNullOrEmpty(currentWorkspaceDirectoryFullName))
                    {
                        currentWorkspaceDirectoryInfo = new DirectoryInfo(currentWorkspaceDirectoryFullName);
                    }

                    // If the directory is the same as the current workspace's and that folder
                    // exists, nothing happens and the result stays false; the comparison uses
                    // DirectoryInfo.Equals.
                    if (currentWorkspaceDirectoryInfo == null || !currentWorkspaceDirectoryInfo.Exists || !currentWorkspaceDirectoryInfo.Equals(newWorkspaceDirectoryInfo))
                    {
                        // Check if a Workspace exists in the new DirectoryInfo path
                        FileInfo newWorkspaceFileInfo = FindExistingWorkspace(newWorkspaceDirectoryInfo.FullName);
                        // A workspace found anywhere under the directory tree, even in a nested
                        // folder, is opened instead of creating a new one.
                        if (newWorkspaceFileInfo != null)
                        {
                            // Open the new existing workspace
                            result = OpenWorkspace(newWorkspaceFileInfo.FullName);
                        }
                        else
                        {
                            // No existing Workspace. Create one from scratch.
                            string workspaceFullName = Path.Combine(newWorkspaceDirectoryInfo.FullName, ".ds");
                            // If .ds already exists but no workspace XML was found, nothing is
                            // created and the result stays false.
                            if (!Directory.Exists(workspaceFullName))
                            {
                                try
                                {
                                    // Each subfolder is created only when missing, so content
                                    // already in components, templates or packages is kept.
                                    Directory.CreateDirectory(workspaceFullName);

                                    // Create sub directories for the Workspace
                                    string componentsDirectory = Path.Combine(newWorkspaceDirectoryInfo.FullName, "components");
                                    if (!Directory.Exists(componentsDirectory))
                                    {
                                        Directory.CreateDirectory(componentsDirectory);
                                    }

                                    string templatesDirectory = Path.Combine(newWorkspaceDirectoryInfo.FullName, "templates");
                                    if (!Directory.Exists(templatesDirectory))
                                    {
                                        Directory.CreateDirectory(templatesDirectory);
                                    }

                                    string packagesDirectory = Path.Combine(newWorkspaceDirectoryInfo.FullName, "packages");
                                    if (!Directory.Exists(packagesDirectory))
                                    {
                                        Directory.CreateDirectory(packagesDirectory);
                                    }

                                    // Keep older versions of the package in an archive subfolder
                                    string archiveDirectory =
                                        Path.Combine(newWorkspaceDirectoryInfo.FullName, "packages", "archive");
                                    if (!Directory.Exists(archiveDirectory))
                                    {
                                        Directory.CreateDirectory(archiveDirectory);
                                    }

                                    // Create the Workspace.
                                    WorkspaceContext workspaceContext = new WorkspaceContext
                                    {
                                        Name = newWorkspaceDirectoryInfo.Name,
                                        ComponentPath = "components",
                                        FormattingRules = new FormattingRules()
                                        {
                                            CaseFormatting = CaseFormatting.ToUpper,
                                            EnforceSingleSpace = true,
                                        },
                                    };

                                    // Add templates
                                    workspaceContext.TemplateElements.Add(new TemplateElement
                                    {
                                        Path = "templates",
                                        IsEnabled = true
                                    });

                                    // Add packagesDirectory as a path element
                                    workspaceContext.PathElements.Add(new PathElement
                                    {
                                        Path = "packages",
                                        IsCloaked = false,
                                        Weight = 10000
                                    });

                                    // Cloak the archive folder for older versions of packages
                                    workspaceContext.PathElements.Add(new PathElement
                                    {
                                        Path = "packages/archive",
                                        IsCloaked = true
                                    });

                                    // Set up some default standards
                                    workspaceContext.FormattingRules.SearchReplaceItems.Add(new SearchReplaceItem
                                    {
                                        SearchText = " ",
                                        ReplaceText = "_",
                                        IsEnabled = true
                                    });
                                    // Together with the rule above, this is stored as a default
                                    // search-and-replace rule that is enabled at creation.
                                    workspaceContext.FormattingRules.SearchReplaceItems.Add(new SearchReplaceItem
                                    {
                                        SearchText = ":",
                                        ReplaceText = "",
                                        IsEnabled = true
                                    });

                                    // For a directory C:\work\proj this gives
                                    // C:\work\proj\.ds\workspace.xml. The context is written there
                                    // first, so the path-based open below finds the file on disk.
                                    string workspaceFile = Path.Combine(newWorkspaceDirectoryInfo.FullName, ".ds", "workspace.xml");
                                    EldeTia.Core.Utils.XmlUtils.SerializeObject(workspaceContext, workspaceFile);

                                    // Finally, create and open the new Workspace.
                                    result = OpenWorkspace(Path.Combine(newWorkspaceDirectoryInfo.FullName, ".ds", "workspace.xml"));
                                }
                                catch (Exception ex)
                                {
                                    // An IO or serialization failure is logged and the result
                                    // stays false; any folders already created remain on disk.
                                    Log.Error(ex);
                                }
                            }
                        }
                    }
                }
            );

            return result;
        }

        /// <summary>
        /// Enumerates every .xml file under path recursively and returns the first whose text
        /// contains the closing Workspace tag. The order depends on the file system, so if several
        /// files match, which one is returned is not fixed. It returns null when no file matches.
        /// </summary>
        private FileInfo FindExistingWorkspace(string path)
        {
            // EnumerateFiles sits outside the try, so a missing or inaccessible root folder throws
            // to the caller, while a failure on a single file only skips that file.
            foreach (string filename in Directory.EnumerateFiles(path, "*.xml", SearchOption.AllDirectories))
            {
                try
                {
                    string content = File.ReadAllText(filename);
                    if (content.Contains("</Workspace>"))
                    {
                        return new FileInfo(filename);
                    }
                }
                catch (Exception ex)
                {
                    // Files that cannot be read are logged at debug level and skipped, so one
                    // locked file does not stop the search.
                    Log.Debug(ex);
                }
            }

            return null;
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Empties the folder but keeps the folder itself: subfolders are deleted recursively, then
        /// files. Each failure is logged, and the loop moves on to the next item.
        /// </summary>
        private void DeleteFolderContents(string path)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            foreach (DirectoryInfo dir in directoryInfo.GetDirectories())
            {
                try
                {
                    dir.Delete(true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to delete directory {0}", dir.FullName);
                }
            }

            foreach (FileInfo fil in directoryInfo.GetFiles())
            {
                try
                {
                    fil.Delete();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to delete file {0}", fil.FullName);
                }
            }
        }
        #endregion
    }
}
