/*
 * Keeps the list of offered task tracking systems in step with the current version control
 * session, and adds or removes command manager actions to match whichever sessions are open. It
 * also loads and saves task tracking connection properties as a JSON file, and opens or closes
 * task tracking sessions through a connection dialog. The constructor subscribes to
 * PropertyChanged on both the version control and the task tracking session models, and those
 * handlers do most of the work. Both handlers register and unregister actions through one shared
 * name list, so an action is never registered twice. TaskTrackingConnections is filled by a load
 * the constructor starts but does not await, so it stays unset until that load has run.
 */
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using Catel.Windows.Threading;
using EldeTia.Core;
using EldeTia.Core.EventAggregator;
using EldeTia.Core.Services.Interfaces;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.Rally;
using EldeTia.Rally.ViewModels;
using EldeTia.UI.Models;
using EldeTia.UI.ViewModels;
using EldeTia.Wpf.Core.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace EldeTia.UI.Services
{
    public class TaskTrackingSessionService : ITaskTrackingSessionService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TaskTrackingSessionService));

        private readonly IServiceLocator _serviceLocator;
        private readonly IViewModelFactory _viewModelFactory;
        private readonly ICommandManager _commandManager;
        private readonly IEventAggregatorService _eventAggregatorService;
        private readonly IUIVisualizerService _uiVisualizerService;
        /// <summary>
        /// Both the load and the save resolve this name against the application data directory, so
        /// they read and write the same file.
        /// </summary>
        private static readonly string PropertiesFileName = @"TaskTrackingProperties.json";

        public ITaskTrackingSessionModel TaskTrackingSessionModel { get; }

        /// <summary>
        /// Assigned by InitializeTask, which sets it to an empty instance when the file is missing
        /// or cannot be deserialized.
        /// </summary>
        public TaskTrackingConnections TaskTrackingConnections { get; private set; }

        /// <summary>
        /// Holds the four systems added in the constructor, plus at most one extra system derived
        /// from the version control system, and is re-sorted after each change.
        /// </summary>
        public List<TaskTrackingSystem> TaskTrackingSystems { get; } = new List<TaskTrackingSystem>();
        /// <summary>
        /// Remembers which extra system was added for which version control system, so it can be
        /// taken out again when the version control session changes; every entry is cleared before
        /// a new one is added.
        /// </summary>
        private Dictionary<VersionControlSystem, TaskTrackingSystem> _versionControlSystemTaskTrackingSystems = new Dictionary<VersionControlSystem, TaskTrackingSystem>();

        public TaskTrackingSessionService(IServiceLocator serviceLocator, IViewModelFactory viewModelFactory,
            IVersionControlSessionService versionControlSessionService, ICommandManager commandManager,
            IEventAggregatorService eventAggregatorService, IUIVisualizerService uiVisualizerService)
        {
            Argument.IsNotNull(nameof(serviceLocator), serviceLocator);
            Argument.IsNotNull(nameof(viewModelFactory), viewModelFactory);
            Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
            Argument.IsNotNull(nameof(commandManager), commandManager);
            Argument.IsNotNull(nameof(eventAggregatorService), eventAggregatorService);
            Argument.IsNotNull(nameof(uiVisualizerService), uiVisualizerService);

            _serviceLocator = serviceLocator;
            _viewModelFactory = viewModelFactory;
            _commandManager = commandManager;
            _eventAggregatorService = eventAggregatorService;
            _uiVisualizerService = uiVisualizerService;

            TaskTrackingSystems.Add(TaskTrackingSystem.Jira);
            TaskTrackingSystems.Add(TaskTrackingSystem.Rally);
            TaskTrackingSystems.Add(TaskTrackingSystem.Octane);
            TaskTrackingSystems.Add(TaskTrackingSystem.TeamFoundationPlanning);

            // Reacts only to changes of CurrentVersionControlSession.
            versionControlSessionService.VersionControlSessionModel.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(VersionControlSessionModel.CurrentVersionControlSession))
                {
                    if(sender is VersionControlSessionModel versionControlSessionModel)
                    {
                        // Matches only when TaskTrackingSystem has a member with the same name as
                        // the version control system; a null session gives a null string, TryParse
                        // fails, and the list is left as it is.
                        if (Enum.TryParse(versionControlSessionModel.CurrentVersionControlSession?.VersionControlSystem.ToString(), out TaskTrackingSystem taskTrackingSystem))
                        {
                            // Enumerates a snapshot, because removing from the dictionary while
                            // enumerating it directly would throw.
                            foreach (KeyValuePair<VersionControlSystem, TaskTrackingSystem> keyValuePair in _versionControlSystemTaskTrackingSystems.ToArray())
                            {
                                try
                                {
                                    _versionControlSystemTaskTrackingSystems.Remove(keyValuePair.Key);
                                    TaskTrackingSystems.Remove(keyValuePair.Value);
                                }
                                catch (Exception){}
                            }
                            // A name that matches one of the four base systems adds nothing and is
                            // not recorded, so the base entries are never removed by the loop
                            // above.
                            if (!TaskTrackingSystems.Contains(taskTrackingSystem))
                            {
                                if(versionControlSessionModel.CurrentVersionControlSession != null)
                                {
                                    _versionControlSystemTaskTrackingSystems.Add(
                                        versionControlSessionModel.CurrentVersionControlSession.VersionControlSystem, taskTrackingSystem);
                                }
                                TaskTrackingSystems.Add(taskTrackingSystem);
                            }
                        }
                        // Runs whether or not the parse succeeded: the Open and Close actions
                        // exist only while a non-null, non-TFS version control session is current.
                        if (versionControlSessionModel.CurrentVersionControlSession == null || versionControlSessionModel.IsTfsVersionControlSession)
                        {
                            UnregisterTaskTrackingActions();
                        }
                        else
                        {
                            RegisterTaskTrackingActions();
                        }
                    }
                    // Sorting compares enum values, so the list order follows the enum's
                    // underlying values, not the order of insertion.
                    TaskTrackingSystems.Sort((x, y) => x.CompareTo(y));
                }
            };

            TaskTrackingSystems.Sort((x, y) => x.CompareTo(y));

            TaskTrackingSessionModel = new TaskTrackingSessionModel();
            // Whenever the current task tracking session changes, this swaps the system-specific
            // actions in or out; a null session unregisters all three.
            TaskTrackingSessionModel.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(TaskTrackingSessionModel.CurrentTaskTrackingSession))
                {
	                // RegisterAction skips names that are already registered, so setting a Rally
	                // session twice registers each action only once.
	                if (TaskTrackingSessionModel?.CurrentTaskTrackingSession?.TaskTrackingSystem == TaskTrackingSystem.Rally)
	                {
                        RegisterAction("TaskTracking.RallySCM", ExecuteOpenScmRepositoryAction);
		                RegisterAction("TaskTracking.RallyChangeSets", ExecuteOpenRallyChangeSetsAction);
                    }
                    else
	                {
		                UnregisterAction("TaskTracking.RallySCM", ExecuteOpenScmRepositoryAction);
		                UnregisterAction("TaskTracking.RallyChangeSets", ExecuteOpenRallyChangeSetsAction);
                    }

                    if (TaskTrackingSessionModel?.CurrentTaskTrackingSession?.TaskTrackingSystem == TaskTrackingSystem.TeamFoundationPlanning)
                    {
                        RegisterAction("TaskTracking.ViewTasks", ExecuteViewTasksAction);
                    }
                    else
                    {
                        UnregisterAction("TaskTracking.ViewTasks", ExecuteViewTasksAction);
                    }
                }
            };

            // Not awaited, so construction finishes before the properties file has been read.
            InitializeAsync();
        }

	    /// <summary>
	    /// Does nothing unless the current session is a GitTaskTrackingSession; the dialog is
	    /// queued on the dispatcher so it is created and shown on the UI thread.
	    /// </summary>
	    private void ExecuteViewTasksAction()
        {
            if (TaskTrackingSessionModel.CurrentTaskTrackingSession is GitTaskTrackingSession)
            {
                DispatcherHelper.CurrentDispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        TaskTrackingViewTasksViewModel viewModel = _viewModelFactory.CreateViewModel<TaskTrackingViewTasksViewModel>();
                        await _uiVisualizerService.ShowDialogAsync(viewModel);
                    }
                    catch (Exception e)
                    {
                        // The lambda runs after this method has returned, so only this inner catch
                        // can log failures from creating or showing the dialog.
                        Log.Error(e, $"TaskTrackingSessionService: ExecuteViewTasksAction");
                    }
                });
            }
        }

        /// <summary>
        /// Passes the current Rally session into the view model factory; any other session type
        /// does nothing.
        /// </summary>
        private void ExecuteOpenScmRepositoryAction()
        {
            try
            {
                ITaskTrackingSession taskTrackingSession = TaskTrackingSessionModel.CurrentTaskTrackingSession;
                if (taskTrackingSession is RallyTaskTrackingSession rallyTaskTrackingSession)
                {
                    DispatcherHelper.CurrentDispatcher.BeginInvoke(async () =>
                    {
                        try
                        {
                            RallyScmViewModel viewModel = _viewModelFactory.CreateViewModel<RallyScmViewModel>(rallyTaskTrackingSession);
                            await _uiVisualizerService.ShowDialogAsync(viewModel);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, $"TaskTrackingSessionService: ExecuteOpenScmRepositoryAction");
                        }
                    });
                }
            }
            catch (Exception e)
            {
                // Covers reading the current session and queueing the work; failures inside the
                // queued lambda are logged by the inner catch.
                Log.Error(e);
            }
        }

        private void ExecuteOpenRallyChangeSetsAction()
        {
            try
            {
                ITaskTrackingSession taskTrackingSession = TaskTrackingSessionModel.CurrentTaskTrackingSession;
                if (taskTrackingSession is RallyTaskTrackingSession rallyTaskTrackingSession)
                {
                    DispatcherHelper.CurrentDispatcher.BeginInvoke(async () =>
                    {
                        try
                        {
                            RallyChangesetViewModel viewModel = _viewModelFactory.CreateViewModel<RallyChangesetViewModel>(rallyTaskTrackingSession);
                            await _uiVisualizerService.ShowDialogAsync(viewModel);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, $"TaskTrackingSessionService: ExecuteOpenRallyChangeSetsAction");
                        }
                    });
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }


        /// <summary>
        /// Names of the actions this service has registered with the command manager. Only the name
        /// is checked, not the delegate.
        /// </summary>
        private readonly List<string> _registeredActions = new List<string>();

        /// <summary>
        /// Registers a name only once; a repeated call with the same name and a different action is
        /// ignored.
        /// </summary>
        private void RegisterAction(string cmdString, Action action)
        {
            if (!_registeredActions.Contains(cmdString))
            {
                _commandManager.RegisterAction(cmdString, action);
                _registeredActions.Add(cmdString);
            }
        }

        /// <summary>
        /// Unregistering a name that was never registered does nothing, so the session handlers can
        /// call this on every change.
        /// </summary>
        private void UnregisterAction(string cmdString, Action action)
        {
            if (_registeredActions.Contains(cmdString))
            {
                _commandManager.UnregisterAction(cmdString, action);
                _registeredActions.Remove(cmdString);
            }
        }


        private async void InitializeAsync()
        {
            await TaskHelper.RunAndWaitAsync(InitializeTask);
        }

        /// <summary>
        /// Reads the saved connections synchronously; any deserialization failure is logged and
        /// replaced by an empty instance, so callers after the load never see a null.
        /// </summary>
        private void InitializeTask()
        {
            string fullPath = Path.Combine(PathUtils.GetApplicationDataDirectory(), PropertiesFileName);
            if (File.Exists(fullPath))
            {
                try
                {
                    TaskTrackingConnections = JsonUtils.DeserializeFromFile<TaskTrackingConnections>(fullPath);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    TaskTrackingConnections = new TaskTrackingConnections();
                }
            }
            else
            {
                TaskTrackingConnections = new TaskTrackingConnections();
            }
        }

        /// <summary>
        /// Called only from the version control handler, for a non-null, non-TFS session.
        /// </summary>
        private void RegisterTaskTrackingActions()
        {
            RegisterAction("TaskTracking.Open", ExecuteSessionOpenAction);
            RegisterAction("TaskTracking.Close", ExecuteSessionCloseAction);
        }

        private void UnregisterTaskTrackingActions()
        {
            UnregisterAction("TaskTracking.Open", ExecuteSessionOpenAction);
            UnregisterAction("TaskTracking.Close", ExecuteSessionCloseAction);
        }

        /// <summary>
        /// A null current session is ignored by CloseTaskTrackingSession.
        /// </summary>
        private void ExecuteSessionCloseAction()
        {
            var session = TaskTrackingSessionModel.CurrentTaskTrackingSession;
            CloseTaskTrackingSession(session);
        }

        private void ExecuteSessionOpenAction()
        {
            // Blocks the calling thread until the dialog has been closed.
            TaskHelper.RunAndWait(async () =>
            {
                if (await ShowTaskTrackingSessionDialogAsync())
                {
                    // Published only after an OK result; by then the current session is the one
                    // the dialog created, so its ConnectionId is the new connection's.
                    _eventAggregatorService.PublishOnBackgroundThread(
                        new TaskTrackingConnectionEvent(TaskTrackingSessionModel?.CurrentTaskTrackingSession.ConnectionId));
                }
            });
        }

        /// <summary>
        /// Writes the in-memory connections to the same file that InitializeTask reads.
        /// </summary>
        public async void SaveTaskTrackingPropertiesAsync()
        {
            await TaskHelper.RunAndWaitAsync(SaveTaskTrackingPropertiesTask);
        }

        private void SaveTaskTrackingPropertiesTask()
        {
            string fullPath = Path.Combine(PathUtils.GetApplicationDataDirectory(), PropertiesFileName);
            JsonUtils.SerializeToFile(TaskTrackingConnections, fullPath);
        }

        /// <summary>
        /// Returns true only for an OK result. Cancel, any other result, or an exception returns
        /// false, and an exception also clears the current session.
        /// </summary>
        public async Task<bool> ShowTaskTrackingSessionDialogAsync()
        {
            try
            {
                {
                    TaskTrackingConnectionViewModel viewModel = _viewModelFactory.CreateViewModel<TaskTrackingConnectionViewModel>();
                    // This resolves its own IUIVisualizerService from the service locator instead
                    // of using the injected field.
                    IUIVisualizerService uiVisualizerService = _serviceLocator.GetDependencyResolver().Resolve<IUIVisualizerService>();
                    await uiVisualizerService.ShowDialogAsync(viewModel);

                    if (viewModel.MessageResult == MessageResult.OK)
                    {
                        // Setting the current session first raises the session handler, so actions
                        // are switched before old sessions are closed.
                        TaskTrackingSessionModel.CurrentTaskTrackingSession = viewModel.TaskTrackingSession;

                        // Snapshots the matches before removing them. For example, with sessions A
                        // and B open where only A has the new connection string, A is removed and
                        // closed, B stays, and the new session is appended; errors from closing
                        // are swallowed.
                        foreach (ITaskTrackingSession session in TaskTrackingSessionModel.TaskTrackingSessionCollection
                                .Where(x => x.ConnectionString.Equals(viewModel.TaskTrackingSession.ConnectionString)).ToList())
                        {
                            try
                            {
                                TaskTrackingSessionModel.TaskTrackingSessionCollection.Remove(session);
                                session.Close();
                            }
                            catch (Exception){}
                        }

                        TaskTrackingSessionModel.TaskTrackingSessionCollection.Add(viewModel.TaskTrackingSession);
                        return true;
                    }
                    else if (viewModel.MessageResult == MessageResult.Cancel)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to connect task tracking session");
                TaskTrackingSessionModel.CurrentTaskTrackingSession = null;
            }

            return false;
        }

        /// <summary>
        /// Also clears the current session even when the one passed in was not the current one,
        /// which unregisters the system-specific actions; Close runs last, after the models are
        /// updated.
        /// </summary>
        public void CloseTaskTrackingSession(ITaskTrackingSession taskTrackingSession)
        {
            if (taskTrackingSession == null)
            {
                return;
            }
            TaskTrackingSessionModel.TaskTrackingSessionCollection.Remove(taskTrackingSession);
			TaskTrackingSessionModel.CurrentTaskTrackingSession = null;
			taskTrackingSession.Close();
        }
    }
}
