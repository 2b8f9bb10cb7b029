/*
 * Collects a TFS server URL and collection name and turns them into a TfsVersionControlSession.
 * The form is prefilled from the most recently used saved TFS connection found through the
 * version-control session service. Both fields are required, but errors are reported only after
 * EnableValidation is switched on, because the constructor starts with validation results hidden.
 * An optional local directory given to the constructor becomes the session's workspace path.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using EldeTia.Foundation;
using EldeTia.Foundation.Base;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.TeamFoundation;
using EldeTia.UI.ViewModels.Interfaces;

namespace EldeTia.UI.ViewModels
{
    public class TfsConnectionViewModel : ViewModelBase, IVersionControlConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsConnectionViewModel));
        /// <summary>
        /// Optional local workspace path. When it is null, CreateVersionControlSession leaves the
        /// session's own LocalWorkspacePath untouched.
        /// </summary>
        private string _directoryName;
        public string ServerUrl
        {
            get { return GetValue<string>(ServerUrlProperty); }
            set { SetValue(ServerUrlProperty, value); }
        }

        public string CollectionName
        {
            get { return GetValue<string>(CollectionNameProperty); }
            set { SetValue(CollectionNameProperty, value); }
        }
        
            /// <summary>
            /// Filled by the constructor with at most one entry, the most recently used TFS
            /// connection.
            /// </summary>
            public ObservableCollection<BaseConnectionString> PreviousConnections 
            {
                get { return GetValue<ObservableCollection<BaseConnectionString>>(PreviousConnectionsProperty); }
                set { SetValue(PreviousConnectionsProperty, value); }
            }
        
            /// <summary>
            /// Public wrapper over the protected Catel close, passing a null result.
            /// </summary>
            public async Task CloseViewModelAsync()
            {
                await base.CloseViewModelAsync(null);
            }
        
            /// <summary>
            /// Gets or sets the SelectedConnection property value.
            /// </summary>
            public TfsConnectionString SelectedConnection 
            {
                get { return GetValue<TfsConnectionString>(SelectedConnectionProperty); }
                // Besides storing the choice, this copies its server URL and collection name into
                // the editable fields, so picking a connection fills the form. Later edits to
                // those fields do not change the stored connection string.
                set {
                    SetValue(SelectedConnectionProperty, value);
                    ServerUrl = value.ServerUrl;
                    CollectionName = value.CollectionName;
                }
            }

            /// <summary>
            /// Returns without adding anything while results are hidden, so no error is reported
            /// until EnableValidation is true. After that, a blank or whitespace-only value in
            /// either field adds one error for that field.
            /// </summary>
            protected override void ValidateFields(List<IFieldValidationResult> validationResults)
            {
                if (HideValidationResults)
                    return;

                if (string.IsNullOrWhiteSpace(ServerUrl))
                {
                    validationResults.Add(FieldValidationResult.CreateError(ServerUrlProperty, "Server Url is required"));
                }

                if (string.IsNullOrWhiteSpace(CollectionName))
                {
                    validationResults.Add(FieldValidationResult.CreateError(CollectionNameProperty, "Collection Name is required"));
                }
            }
    
            /// <summary>
            /// Builds the session from whatever ServerUrl and CollectionName currently hold; it
            /// does not consult the validation results itself.
            /// </summary>
            public IVersionControlSession CreateVersionControlSession()
            {
                var session = new TfsVersionControlSession(ServerUrl, CollectionName);
                if (_directoryName != null)
                {
                    session.LocalWorkspacePath = _directoryName;
                }
                return session;
            }
            /// <summary>
            /// Inverse view of HideValidationResults, so setting it to true makes ValidateFields
            /// start reporting missing fields.
            /// </summary>
            public bool EnableValidation
            {
                get { return !HideValidationResults; }
                set { HideValidationResults = !value; }
            }

            public TfsConnectionViewModel(string directoryName)
            {
                _directoryName = directoryName;
                 
                // Validation starts hidden and is not run on initialization, so an empty form
                // shows no errors when first opened.
                HideValidationResults = true;
                ValidateModelsOnInitialization = false;
                PreviousConnections = new ObservableCollection<BaseConnectionString>();
                var versionControlSessionService = DependencyResolver.Resolve<IVersionControlSessionService>();
                var versionControlConnections = versionControlSessionService.VersionControlConnections;

                // The first check only asks whether any saved connection is TFS. When none is, the
                // form stays empty and PreviousConnections stays empty.
                if (versionControlConnections.Connections.FirstOrDefault(x => VersionControlSystem.TFS.Equals(x.VersionControlSystem)) != null)
                {
                    // Picks the TFS connection with the latest LastUsed. For example, of two TFS
                    // entries last used at 10:00 and 11:30, the 11:30 one is parsed, listed and
                    // selected, which also fills ServerUrl and CollectionName.
                    var defaultConnection = versionControlConnections.Connections.Where(c => c.VersionControlSystem == VersionControlSystem.TFS)
                        .OrderByDescending(c => c.LastUsed).FirstOrDefault();
                    if (defaultConnection != null)
                    {
                        var tfsConnectionString = new TfsConnectionString(defaultConnection.ConnectionString);
                        PreviousConnections.Add(tfsConnectionString);
                        SelectedConnection = tfsConnectionString;
                    }
                }
            }

            /// <summary>
            /// Fixed to TFS and read-only, so this connection always reports TFS as its
            /// task-tracking system.
            /// </summary>
            public TaskTrackingSystem TaskTrackingSystem { get;  } = TaskTrackingSystem.TFS;

    /// <summary>
    /// Catel registrations that back the GetValue/SetValue calls above; the names come from nameof,
    /// so they follow renames of the properties.
    /// </summary>
    public static readonly PropertyData ServerUrlProperty = RegisterProperty(nameof(ServerUrl), typeof(string));
    public static readonly PropertyData CollectionNameProperty = RegisterProperty(nameof(CollectionName), typeof(string));
    public static readonly PropertyData PreviousConnectionsProperty = RegisterProperty(nameof(PreviousConnections), typeof(ObservableCollection<BaseConnectionString>));
    public static readonly PropertyData SelectedConnectionProperty = RegisterProperty(nameof(SelectedConnection), typeof(TfsConnectionString));
  }
}
