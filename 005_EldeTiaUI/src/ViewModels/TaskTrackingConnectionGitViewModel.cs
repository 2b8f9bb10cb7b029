/*
 * View model for a Git-backed task-tracking connection, offering the ITaskTrackingConnection
 * members without any credential fields of its own. The constructor loads the most recently used
 * stored connection whose system is File into PreviousConnections and selects it.
 * CreateTaskTrackingSession ignores that selection and reuses the current version control session
 * when it is a Git one. Validation is hidden from construction, and ValidateFields adds no
 * results, so any checking is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Catel;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using EldeTia.Foundation;
using EldeTia.Foundation.Base;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.UI.ViewModels.Interfaces;

namespace EldeTia.UI.ViewModels
{
    public class TaskTrackingConnectionGitViewModel : ViewModelBase, ITaskTrackingConnection
    {
        private readonly IVersionControlSessionService _versionControlSessionService;

        public EldeTia.Foundation.TaskTrackingSystem TaskTrackingSystem { get; }

        #region PreviousConnections
        public static readonly PropertyData PreviousConnectionsProperty = RegisterProperty("PreviousConnections", typeof(ObservableCollection<BaseConnectionString>), null, null, true, true);

        public ObservableCollection<BaseConnectionString> PreviousConnections
        {
            get => GetValue<ObservableCollection<BaseConnectionString>>(PreviousConnectionsProperty);

            set => SetValue(PreviousConnectionsProperty, value);
        }
        #endregion

        public async Task CloseViewModelAsync()
        {
            // Parameterless wrapper that passes null as the close result.
            await CloseViewModelAsync(null);
        }

        #region SelectedConnection
        public static readonly PropertyData SelectedConnectionProperty = RegisterProperty("SelectedConnection", typeof(GitTaskTrackingConnectionString),
            null);

        public GitTaskTrackingConnectionString SelectedConnection
        {
            get => GetValue<GitTaskTrackingConnectionString>(SelectedConnectionProperty);

            set => SetValue(SelectedConnectionProperty, value);
        }
        #endregion

        /// <summary>
        /// Adds no errors whether validation is hidden or not, so this view model never reports
        /// field errors.
        /// </summary>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            if (HideValidationResults)
            {
                // We aren't testing the connection from inside.  Outside Testing will handle validation
                return;
            }
        }




        public ITaskTrackingSession CreateTaskTrackingSession()
        {
            var session = _versionControlSessionService.CurrentVersionControlSession;

            // Only a Git version control session can build the task tracking session; any other
            // session type, or none at all, gives null.
            if (session is GitVersionControlSession s)
            {
                return s.BuildTaskTrackingSession();
            }

            return null;
        }

        public bool EnableValidation
        {
            // Inverts HideValidationResults, so setting this to true turns validation on.
            get => !HideValidationResults;
            set => HideValidationResults = !value;
        }


        public TaskTrackingConnectionGitViewModel(IVersionControlSessionService versionControlSessionService)
        {
            _versionControlSessionService = versionControlSessionService;

            HideValidationResults = true;

            // Together with the hidden results above, this keeps a fresh form free of validation
            // errors.
            ValidateModelsOnInitialization = false;

            PreviousConnections = new ObservableCollection<BaseConnectionString>();

            var taskTrackingConnections = DependencyResolver.Resolve<ITaskTrackingSessionService>().TaskTrackingConnections;

            // Only stored connections of the File system count. The newest by LastUsed is parsed
            // into a GitTaskTrackingConnectionString and becomes both the single entry of
            // PreviousConnections and the selection.
            if (taskTrackingConnections.Connections.FirstOrDefault(x => x.TaskTrackingSystem == TaskTrackingSystem.File) != null)
            {
                var lastConnection = taskTrackingConnections.Connections.Where(c => c.TaskTrackingSystem == TaskTrackingSystem.File)
                    .OrderByDescending(c => c.LastUsed).FirstOrDefault();

                if (lastConnection != null)
                {
                    var connectionString = new GitTaskTrackingConnectionString(lastConnection.ConnectionString);

                    PreviousConnections.Add(connectionString);

                    SelectedConnection = connectionString;
                }
            }
        }
    }
}
