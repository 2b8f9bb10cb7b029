/*
 * A Catel view model for a dialog that picks a task tracking system and shows a connection editor
 * for that system. It validates the editor and tests the connection. When a real connect succeeds,
 * it makes that session current and stores it as the last-used connection. Setting
 * SelectedTaskTrackingSystem swaps CurrentContentModel to an editor that is cached per system, and
 * moves the PropertyChanged hook onto it so the Connect and Test commands re-check CanExecute. A
 * successful connect goes through SaveAndCloseViewModelAsync, which leads to SaveAsync recording
 * the connection. CloseAsync removes the hook and closes every cached editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Windows.Threading;
using EldeTia.Foundation;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.UI.ViewModels.Interfaces;
using EldeTia.Wpf.Core.Helpers;

namespace EldeTia.UI.ViewModels
{
    public sealed class TaskTrackingConnectionViewModel : ViewModelBase

    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (TaskTrackingConnectionViewModel));
        private readonly IMessageService _messageService;
        private readonly IPleaseWaitService _pleaseWaitService;
        private readonly ITaskTrackingSessionService _taskTrackingConnectionService;
        private readonly IVersionControlSessionService _versionControlSessionService;
        /// <summary>
        /// Holds one editor per system, so values typed into an editor are still there after
        /// switching away and back. Only systems that got an editor in
        /// ChangeTaskTrackingConnectionModel are ever added.
        /// </summary>
        private readonly Dictionary<TaskTrackingSystem, ITaskTrackingConnection> _taskTrackingConnections = new Dictionary<TaskTrackingSystem, ITaskTrackingConnection>();
        /// <summary>
        /// Keeps its default value until Cancel runs or a non-test connect succeeds. The opener
        /// reads it through MessageResult to tell the two outcomes apart.
        /// </summary>
        private MessageResult _result;

        public TaskTrackingConnectionViewModel(IMessageService messageService, IPleaseWaitService pleaseWaitService
                                                , ITaskTrackingSessionService taskTrackingSessionService
                                                , IVersionControlSessionService versionControlSessionService
                                               )
        {
            Argument.IsNotNull("messageService", messageService);
            Argument.IsNotNull("pleaseWaitService", pleaseWaitService);
            Argument.IsNotNull("taskTrackingSessionService", taskTrackingSessionService);
            Argument.IsNotNull("versionControlSessionService", versionControlSessionService);

            _messageService = messageService;
            _pleaseWaitService = pleaseWaitService;
            _taskTrackingConnectionService = taskTrackingSessionService;
            _versionControlSessionService = versionControlSessionService;

            Title = "Task Tracking Connection";
            // Connect and Test share the same execute and can-execute methods, and the testMode
            // flag is the only difference between them.
            ConnectCommand = new TaskCommand(() => OnConnectExecute(false), OnConnectCanExecute);
            TestCommand = new TaskCommand(() => OnConnectExecute(true), OnConnectCanExecute);
            CancelCommand = new Command(OnCancelExecuteAsync);
        }

        public TaskTrackingSystem SelectedTaskTrackingSystem
        {
            get { return GetValue<TaskTrackingSystem>(SelectedTaskTrackingSystemProperty); }
            // The editor is swapped before the value is stored, and this happens on every set,
            // even when the value is unchanged. That is harmless: the cached editor is reused, and
            // its handler is removed before being added again.
            set { ChangeTaskTrackingConnectionModel(value); SetValue(SelectedTaskTrackingSystemProperty, value); }
        }

        public static readonly PropertyData SelectedTaskTrackingSystemProperty = RegisterProperty("SelectedTaskTrackingSystem", typeof (TaskTrackingSystem), null, null, true);

        public ITaskTrackingConnection CurrentContentModel
        {
            get { return GetValue<ITaskTrackingConnection>(CurrentContentModelProperty); }
            set { SetValue(CurrentContentModelProperty, value); }
        }

        public static readonly PropertyData CurrentContentModelProperty = RegisterProperty("CurrentContentModel", typeof (ITaskTrackingConnection), null, null, true);

        public ITaskTrackingSession TaskTrackingSession
        {
            get { return GetValue<ITaskTrackingSession>(TaskTrackingSessionProperty); }
            set { SetValue(TaskTrackingSessionProperty, value); }
        }

        public static readonly PropertyData TaskTrackingSessionProperty = RegisterProperty("TaskTrackingSession", typeof (ITaskTrackingSession), null, null, true);

        /// <summary>
        /// Read from the service each time it is accessed; the list is not copied or cached here.
        /// </summary>
        public List<TaskTrackingSystem> TaskTrackingSystemList => _taskTrackingConnectionService.TaskTrackingSystems;

        public MessageResult MessageResult => _result;

        public ICatelCommand CancelCommand { get; set; }
        public ICatelCommand ConnectCommand { get; private set; }
        public ICatelCommand TestCommand { get; private set; }

        /// <summary>
        /// Unhooks the previous editor, looks up or creates the editor for the chosen system, then
        /// hooks the new one. A second selection of the same system reuses the cached instance
        /// instead of creating a new one.
        /// </summary>
        private void ChangeTaskTrackingConnectionModel(TaskTrackingSystem taskTrackingSystem)
        {
            // Only editors that derive from ObservableObject are hooked. For any other editor,
            // changes to its fields would not refresh the commands.
            var oldModel = CurrentContentModel as ObservableObject;

            if (oldModel != null)
            {
                oldModel.PropertyChanged -= TaskTrackingConnectionPropertyChanged;
            }

            ITaskTrackingConnection taskTrackingConnectionModel;

            // For a system with no matching branch below, the model stays null and nothing is
            // cached. CurrentContentModel then becomes null, which disables both commands.
            if (!_taskTrackingConnections.TryGetValue(taskTrackingSystem, out taskTrackingConnectionModel))
            {
                if (taskTrackingSystem == TaskTrackingSystem.TeamFoundationServer)
                {
                    taskTrackingConnectionModel = new TaskTrackingConnectionTfsViewModel();
                }
                if (taskTrackingSystem == TaskTrackingSystem.Rally)
                {
                    taskTrackingConnectionModel = new TaskTrackingConnectionRallyViewModel();
                }
                if (taskTrackingSystem == TaskTrackingSystem.Jira)
                {
                    taskTrackingConnectionModel = new TaskTrackingConnectionJiraViewModel();
                }
                if (taskTrackingSystem == TaskTrackingSystem.Git)
                {
                    taskTrackingConnectionModel = new TaskTrackingConnectionGitViewModel(_versionControlSessionService);
                }

                if (taskTrackingConnectionModel != null)
                    _taskTrackingConnections.Add(taskTrackingSystem, taskTrackingConnectionModel);
            }

            var newModel = taskTrackingConnectionModel as ObservableObject;

            if (newModel != null)
            {
                newModel.PropertyChanged += TaskTrackingConnectionPropertyChanged;
            }

            CurrentContentModel = taskTrackingConnectionModel;
        }

        /// <summary>
        /// Any property change in the current editor, such as typing a server address, makes both
        /// commands re-query OnConnectCanExecute.
        /// </summary>
        private void TaskTrackingConnectionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ConnectCommand.RaiseCanExecuteChanged();
            TestCommand.RaiseCanExecuteChanged();
        }

        #region Overrides of ViewModelBase
        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // The initial system is chosen in this order: the session that is already current,
            // then the system of the last-used stored connection, and finally Git when no
            // last-used id is recorded.
            if (_taskTrackingConnectionService.TaskTrackingSessionModel.CurrentTaskTrackingSession != null)
            {
                SelectedTaskTrackingSystem = _taskTrackingConnectionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskTrackingSystem;
            }
            else
            {
                var lastUsedConnectionId = _taskTrackingConnectionService.TaskTrackingConnections.LastUsedConnectionId;

                // If a last-used id is set but no stored connection has that id, no system is
                // selected. CurrentContentModel then stays null until the user picks one.
                if (!string.IsNullOrWhiteSpace(lastUsedConnectionId))
                {
                    var taskTrackingConnection = _taskTrackingConnectionService.TaskTrackingConnections.Connections.FirstOrDefault(c => c.Id == lastUsedConnectionId);

                    if (taskTrackingConnection != null)
                    {
                        SelectedTaskTrackingSystem = taskTrackingConnection.TaskTrackingSystem;
                    }
                }
                else
                {
                    SelectedTaskTrackingSystem = TaskTrackingSystem.Git;
                }
            }
        }

        private async void OnCancelExecuteAsync()
        {
            // Set before closing so the caller sees Cancel once the dialog has closed.
            _result = MessageResult.Cancel;

            await CloseViewModelAsync(true);
        }

        private async Task OnConnectExecute(bool testMode)
        {
            // With no editor there is nothing to validate or connect. The command's can-execute
            // already blocks this case, so this line only guards against a direct call.
            if (CurrentContentModel == null) return;

            // Validation is switched on only at the first connect attempt, so the editor does not
            // show errors before the user tries.
            CurrentContentModel.EnableValidation = true;

            // Both this view model and the editor are validated, but only the editor's HasErrors
            // decides whether to continue.
            Validate(true);

            CurrentContentModel.Validate(true);

            if (CurrentContentModel.HasErrors)
            {
                await _messageService.ShowWarningAsync("There are  errors in the connection details. Please correct.", "Please Correct Errors");
                return;
            }

            var taskTrackingConnectionModel = CurrentContentModel;

            if (taskTrackingConnectionModel != null)
            {
                try
                {
                    // The session is built here, outside the please-wait callback. Errors thrown
                    // while building it are caught by the outer catch further down.
                    var taskTrackingSession = taskTrackingConnectionModel.CreateTaskTrackingSession();

                    // The connection test runs inside the please-wait callback. Messages from the
                    // test are raised through the dispatcher with BeginInvoke so they are shown on
                    // the UI dispatcher.
                    _pleaseWaitService.Show(async () =>
                        {
                            try
                            {
                                var result = await taskTrackingSession.TestConnection();

                                // Only a real connect that succeeds closes the dialog. In test
                                // mode, or after a failed test, a message is shown and the dialog
                                // stays open for edits.
                                if (!testMode && result)
                                {
                                    _result = MessageResult.OK;
                                    TaskTrackingSession = taskTrackingSession;
                                    // Also set on the shared session model, so that the next
                                    // InitializeAsync preselects this session's system.
                                    _taskTrackingConnectionService.TaskTrackingSessionModel.CurrentTaskTrackingSession = taskTrackingSession;

                                    // Saving runs SaveAsync, which records the connection before
                                    // the view model closes.
                                    await this.SaveAndCloseViewModelAsync();
                                }
                                else
                                {
                                    if (_messageService != null)
                                    {
                                        if (result)
                                        {
                                            await DispatcherHelper.CurrentDispatcher.BeginInvoke(async () => await _messageService.ShowInformationAsync("Successfully connected to task tracking system " + taskTrackingSession.ConnectionSummary, "Task Tracking Connection Test Successful"));
                                        }
                                        else
                                        {
                                            await DispatcherHelper.CurrentDispatcher.BeginInvoke(async () => await _messageService.ShowInformationAsync("Failed to connect to task tracking system " + taskTrackingSession.ConnectionSummary, "Task Tracking Connection Test Failed"));
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures from the test, or from saving and closing, are logged
                                // and shown, and the dialog remains open.
                                Log.Error(ex);

                                if (_messageService != null)
                                {
                                    await DispatcherHelper.CurrentDispatcher.BeginInvoke(async () => await _messageService.ShowErrorAsync(ex.Flatten("", false), "Tracking Connection Failed"));
                                }
                            }
                        }
                        , "");
                }
                catch (Exception ex)
                {
                    Log.Error(ex);

                    if (_messageService != null)
                    {
                        await DispatcherHelper.CurrentDispatcher.BeginInvoke(async () => await _messageService.ShowErrorAsync(ex.Flatten("", false), "Tracking Connection Failed"));
                    }
                }
            }
        }

        private bool OnConnectCanExecute()
        {
            // The command is enabled only when an editor exists and reports no errors.
            return CurrentContentModel != null && !CurrentContentModel.HasErrors;
        }

        protected override async Task<bool> SaveAsync()
        {
            // The bookkeeping runs inside Task.Run. It does nothing if no session was set, for
            // example when saving is reached without a successful connect.
            await Task.Run(() =>
            {
                if (TaskTrackingSession != null)
                {
                    var connections = _taskTrackingConnectionService.TaskTrackingConnections;
                    // Recording the id here lets the next InitializeAsync find this connection as
                    // the last used one.
                    connections.LastUsedConnectionId = TaskTrackingSession.ConnectionId;

                    var taskTrackingConnection = connections.Connections.FirstOrDefault(x => x.Id == TaskTrackingSession.ConnectionId);

                    // An existing entry with the same id is updated in place, so ids are not
                    // duplicated. A new entry is added only when no stored connection matches.
                    if (taskTrackingConnection == null)
                    {
                        taskTrackingConnection = new TaskTrackingConnection();
                        taskTrackingConnection.Id = TaskTrackingSession.ConnectionId;

                        connections.Connections.Add(taskTrackingConnection);
                    }

                    taskTrackingConnection.TaskTrackingSystem = TaskTrackingSession.TaskTrackingSystem;
                    taskTrackingConnection.ConnectionString = TaskTrackingSession.ConnectionString;
                    taskTrackingConnection.LastUsed = DateTime.UtcNow;

                    // Persists the connection list with the updated entry.
                    _taskTrackingConnectionService.SaveTaskTrackingPropertiesAsync();
                }
            });

            // Always reports success to the save pipeline, whatever happened inside the work
            // above.
            return await Task.FromResult(true);
        }

        protected override async Task CloseAsync()
        {
            // Only the current editor is subscribed, because ChangeTaskTrackingConnectionModel
            // always unhooks the previous one. So only this editor needs unhooking here.
            var model = CurrentContentModel as ObservableObject;

            if (model != null)
            {
                model.PropertyChanged -= TaskTrackingConnectionPropertyChanged;
            }

            // Every cached editor is closed, including those not currently shown, before the base
            // close runs.
            foreach (var contentModel in _taskTrackingConnections.Values)
            {
                await contentModel.CloseViewModelAsync();
            }

            await base.CloseAsync();
        }
        #endregion
    }
}
