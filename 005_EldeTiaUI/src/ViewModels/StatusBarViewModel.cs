/*
 * Feeds a status bar with the current database session, the current workspace, version-control and
 * task-tracking state, and a license status. The database session and workspace are tracked by
 * handling their service models' PropertyChanged events, while the version-control and
 * task-tracking models are handed to Catel's model mapping, which keeps the [ViewModelToModel]
 * properties in step. The license status is computed at construction and again on every license
 * change. The workspace is also read once in InitializeAsync. OnClosedAsync detaches the database
 * and workspace handlers added by the constructor.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Catel;
using Catel.Data;
using Catel.MVVM;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.LicenseManager.Annotations;
using EldeTia.UI.Services.Interfaces;
using License = EldeTia.LicenseManager.License;

namespace EldeTia.UI.ViewModels
{
    public class StatusBarViewModel : ViewModelBase
    {
        /// <summary>
        /// Kept so the change handler can reread the current session from the model whose event it
        /// listens to, and so OnClosedAsync can detach from that same model.
        /// </summary>
        private readonly IDbSessionService _dbSessionService;
        private readonly IWorkspaceService _workspaceService;

        public IDatabaseSession CurrentDatabaseSession
        {
            get { return GetValue<IDatabaseSession>(CurrentDatabaseSessionProperty); }
            set { SetValue(CurrentDatabaseSessionProperty, value); }
        }

        public WorkspaceViewModel CurrentWorkspaceViewModel
        {
            get { return GetValue<WorkspaceViewModel>(CurrentWorkspaceViewModelProperty); }
            set { SetValue(CurrentWorkspaceViewModelProperty, value); }
        }

        public bool HasWorkspace
        {
            get { return GetValue<bool>(HasWorkspaceProperty); }
            set { SetValue(HasWorkspaceProperty, value); }
        }

        public bool HasDatabaseConnection
        {
            get { return GetValue<bool>(HasDatabaseConnectionProperty); }
            set { SetValue(HasDatabaseConnectionProperty, value); }
        }

        /// <summary>
        /// Marks this object as a Catel model that CurrentTaskTrackingSession reads from and writes
        /// back to; the private setter means it is assigned only in the constructor.
        /// </summary>
        [Model]
        public ITaskTrackingSessionModel TaskTrackingSessionModel
        {
            [UsedImplicitly]
            get { return GetValue<ITaskTrackingSessionModel>(TaskTrackingSessionModelProperty); }
            private set { SetValue(TaskTrackingSessionModelProperty, value); }
        }

        [Model]
        public IVersionControlSessionModel VersionControlSessionModel
        {
            get { return GetValue<IVersionControlSessionModel>(VersionControlSessionModelProperty); }
            private set { SetValue(VersionControlSessionModelProperty, value); }
        }

        /// <summary>
        /// Mirrored from the model's property of the same name by Catel's view-model-to-model
        /// mapping, so no event handler is needed here, unlike the database and workspace values.
        /// </summary>
        [ViewModelToModel(nameof(TaskTrackingSessionModel), nameof(CurrentTaskTrackingSession))]
        public ITaskTrackingSession CurrentTaskTrackingSession
        {
            get { return GetValue<ITaskTrackingSession>(CurrentTaskTrackingSessionProperty); }
            set { SetValue(CurrentTaskTrackingSessionProperty, value); }
        }

        [ViewModelToModel(nameof(VersionControlSessionModel), nameof(CurrentBranch))]
        public IVersionControlBranch CurrentBranch
        {
            get { return GetValue<IVersionControlBranch>(CurrentBranchProperty); }
            set { SetValue(CurrentBranchProperty, value); }
        }

        [ViewModelToModel(nameof(VersionControlSessionModel), nameof(CurrentVersionControlSession))]
        public IVersionControlSession CurrentVersionControlSession
        {
            get { return GetValue<IVersionControlSession>(CurrentVersionControlSessionProperty); }
            set { SetValue(CurrentVersionControlSessionProperty, value); }
        }

        public string LicenseStatus
        {
            get { return GetValue<string>(LicenseStatusProperty); }
            private set { SetValue(LicenseStatusProperty, value); }
        }

        public string LicenseStatusMessage
        {
            get { return GetValue<string>(LicenseStatusMessageProperty); }
            private set { SetValue(LicenseStatusMessageProperty, value); }
        }

        /// <summary>
        /// Argument.IsNotNull throws when any of the four services is null, so every later use of
        /// the fields can assume an instance. SetLicenseStatus runs once here so LicenseStatus has
        /// a value before any license change is raised.
        /// </summary>
        public StatusBarViewModel(IDbSessionService dbSessionService, IVersionControlSessionService versionControlSessionService, IWorkspaceService workspaceService, ITaskTrackingSessionService taskTrackingSessionService)
        {
            Argument.IsNotNull(nameof(dbSessionService), dbSessionService);
            Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
            Argument.IsNotNull(nameof(workspaceService), workspaceService);
            Argument.IsNotNull(nameof(taskTrackingSessionService), taskTrackingSessionService);

            _dbSessionService = dbSessionService;
            _workspaceService = workspaceService;
            _dbSessionService.DatabaseSessionModel.PropertyChanged += DatabaseSessionModelPropertyChanged;
            _workspaceService.WorkspaceModel.PropertyChanged += WorkspaceModelPropertyChanged;
            VersionControlSessionModel = versionControlSessionService.VersionControlSessionModel;
            TaskTrackingSessionModel = taskTrackingSessionService.TaskTrackingSessionModel;
            License.Instance.PropertyChanged += LicenseStatusPropertyChanged;
            SetLicenseStatus();
        }

        private void LicenseStatusPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SetLicenseStatus();
        }

        /// <summary>
        /// Yields one of three strings. A valid server license counts as "Warn" once DaysUnverified
        /// exceeds 1: 2 days gives "Warn", while 1 day or a non-server license gives "Valid". Any
        /// invalid license gives "Invalid". The message only prefixes the status, for example
        /// "License Status: Warn".
        /// </summary>
        private void SetLicenseStatus()
        {
            if (License.Instance.IsLicenseValid())
            {
                if (License.Instance.IsServerLicense && License.Instance.DaysUnverified > 1)
                {
                    LicenseStatus = "Warn";
                }
                else
                {
                    LicenseStatus = "Valid";
                }
            }
            else
            {
                LicenseStatus = "Invalid";
            }
            LicenseStatusMessage = "License Status: " + LicenseStatus;
        }

        /// <summary>
        /// The workspace is read here as well as in the change handler because the handler only
        /// reacts to later changes. HasWorkspace is derived from the value read, so the two stay
        /// consistent.
        /// </summary>
        protected override Task InitializeAsync()
        {
            CurrentWorkspaceViewModel = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
            HasWorkspace = CurrentWorkspaceViewModel != null;
            return base.InitializeAsync();
        }

        /// <summary>
        /// Acts only on a change named CurrentWorkspaceViewModel, which works because this view
        /// model's property has the same name as the model's. The value is reread from the
        /// service's model, not from the sender.
        /// </summary>
        private void WorkspaceModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(CurrentWorkspaceViewModel)))
            {
                CurrentWorkspaceViewModel = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
                HasWorkspace = CurrentWorkspaceViewModel != null;
            }
        }

        /// <summary>
        /// Follows the same pattern for the database session: HasDatabaseConnection is true exactly
        /// when the model reports a non-null session. Both values are set only when the model
        /// raises this change.
        /// </summary>
        private void DatabaseSessionModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(CurrentDatabaseSession)))
            {
                CurrentDatabaseSession = _dbSessionService.DatabaseSessionModel.CurrentDatabaseSession;
                HasDatabaseConnection = CurrentDatabaseSession != null;
            }
        }

        /// <summary>
        /// Removes the two handlers added in the constructor so the service models no longer hold
        /// or call into this closed view model. The base close runs afterwards.
        /// </summary>
        protected override async Task OnClosedAsync(bool? result)
        {
            _dbSessionService.DatabaseSessionModel.PropertyChanged -= DatabaseSessionModelPropertyChanged;
            _workspaceService.WorkspaceModel.PropertyChanged -= WorkspaceModelPropertyChanged;
            await base.OnClosedAsync(result);
        }

        /// <summary>
        /// These Catel registrations are the keys that every GetValue/SetValue call above uses.
        /// Each registered name must match its CLR property, which nameof keeps in step.
        /// </summary>
        public static readonly PropertyData CurrentWorkspaceViewModelProperty = RegisterProperty(nameof(CurrentWorkspaceViewModel), typeof(WorkspaceViewModel));
        public static readonly PropertyData LicenseStatusProperty = RegisterProperty(nameof(LicenseStatus), typeof(string));
        public static readonly PropertyData LicenseStatusMessageProperty = RegisterProperty(nameof(LicenseStatusMessage), typeof(string));
        public static readonly PropertyData CurrentDatabaseSessionProperty = RegisterProperty(nameof(CurrentDatabaseSession), typeof(IDatabaseSession));
        public static readonly PropertyData HasWorkspaceProperty = RegisterProperty(nameof(HasWorkspace), typeof(bool));
        public static readonly PropertyData HasDatabaseConnectionProperty = RegisterProperty(nameof(HasDatabaseConnection), typeof(bool));
        public static readonly PropertyData TaskTrackingSessionModelProperty = RegisterProperty(nameof(TaskTrackingSessionModel), typeof(ITaskTrackingSessionModel));
        public static readonly PropertyData VersionControlSessionModelProperty = RegisterProperty(nameof(VersionControlSessionModel), typeof(IVersionControlSessionModel));
        public static readonly PropertyData CurrentTaskTrackingSessionProperty = RegisterProperty(nameof(CurrentTaskTrackingSession), typeof(ITaskTrackingSession));
        public static readonly PropertyData CurrentBranchProperty = RegisterProperty(nameof(CurrentBranch), typeof(IVersionControlBranch));
        public static readonly PropertyData CurrentVersionControlSessionProperty = RegisterProperty(nameof(CurrentVersionControlSession), typeof(IVersionControlSession));
    }
}
