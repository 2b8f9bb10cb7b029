using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using EldeTia.Foundation;
using EldeTia.Foundation.Base;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl;
using EldeTia.TeamFoundation;
using EldeTia.UI.ViewModels.Interfaces;

namespace EldeTia.UI.ViewModels;

/// <summary>
/// View model for a team server connection, used both as the version control connection and the
/// task tracking connection, so both sessions built from it share the same ServerUrl and
/// CollectionName.
/// </summary>
public class TaskTrackingConnectionTfsViewModel : ViewModelBase, IVersionControlConnection, ITaskTrackingConnection
    {
        #region Properties
        /// <summary>
        /// Register the ServerUrl property so it is known in the class.
        /// </summary>
        public static readonly Catel.Data.PropertyData ServerUrlProperty = Catel.Data.ModelBase.RegisterProperty<string>(nameof(ServerUrl));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public string ServerUrl
        {
            get
            {
                return GetValue<string>(ServerUrlProperty);
            }
            set
            {
                SetValue<string>(ServerUrlProperty, value);
            }
        }

        /// <summary>
        /// Register the CollectionName property so it is known in the class.
        /// </summary>
        public static readonly Catel.Data.PropertyData CollectionNameProperty = Catel.Data.ModelBase.RegisterProperty<string>(nameof(CollectionName));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public string CollectionName
        {
            get
            {
                return GetValue<string>(CollectionNameProperty);
            }
            set
            {
                SetValue<string>(CollectionNameProperty, value);
            }
        }

        /// <summary>
        /// Register the PreviousConnections property so it is known in the class.
        /// </summary>
        public static readonly Catel.Data.PropertyData PreviousConnectionsProperty = Catel.Data.ModelBase.RegisterProperty<System.Collections.ObjectModel.ObservableCollection<BaseConnectionString>>(nameof(PreviousConnections));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<BaseConnectionString> PreviousConnections
        {
            get
            {
                return GetValue<System.Collections.ObjectModel.ObservableCollection<BaseConnectionString>>(PreviousConnectionsProperty);
            }
            set
            {
                SetValue<System.Collections.ObjectModel.ObservableCollection<BaseConnectionString>>(PreviousConnectionsProperty, value);
            }
        }
        #endregion

        #region Constructors
        private static readonly ILog Log = LogManager.GetLogger(typeof(TaskTrackingConnectionTfsViewModel));

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskTrackingConnectionTfsViewModel" /> class.
        /// </summary>
        public TaskTrackingConnectionTfsViewModel()
        {
            // Validation starts hidden so an empty form opens without errors; EnableValidation
            // turns it on later, and ValidateFields returns nothing while it stays hidden.
            HideValidationResults = true;
            ValidateModelsOnInitialization = false;
            
            PreviousConnections = new System.Collections.ObjectModel.ObservableCollection<BaseConnectionString>();

            var connections = DependencyResolver.Resolve<ITaskTrackingSessionService>().TaskTrackingConnections;

            // A match here only tells whether any saved connection for this system exists; the
            // connection actually used is chosen below by LastUsed.
            var exactConnection = connections.Connections.FirstOrDefault(x => TaskTrackingSystem.Equals(x.TaskTrackingSystem));

            // If there is a saved team foundation connection, then use the most recent one by default
            if (exactConnection != null)
            {
                // Of all saved connections for this system, the newest by LastUsed wins, so with
                // three saved ones only the most recently used appears in PreviousConnections.
                TaskTrackingConnection? lastTfsConnection = connections.Connections.Where(c => c.TaskTrackingSystem == TaskTrackingSystem).OrderByDescending(c => c.LastUsed).FirstOrDefault();

                if (lastTfsConnection != null)
                {
                    TfsTaskTrackingConnectionString recentConnection = new TfsTaskTrackingConnectionString(lastTfsConnection.ConnectionString);
                    PreviousConnections.Add(recentConnection);

                    // Setting SelectedConnection also copies its ServerUrl and CollectionName into
                    // the editable fields, so the form opens filled in.
                    SelectedConnection = recentConnection;
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Register the SelectedConnection property so it is known in the class.
        /// </summary>
        public static readonly Catel.Data.PropertyData SelectedConnectionProperty = Catel.Data.ModelBase.RegisterProperty<TfsTaskTrackingConnectionString>(nameof(SelectedConnection));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public TfsTaskTrackingConnectionString SelectedConnection
        {
            get
            {
                return GetValue<TfsTaskTrackingConnectionString>(SelectedConnectionProperty);
            }
            set
            {
                // The URL and collection are copied out of the chosen connection after storing it;
                // later edits to ServerUrl or CollectionName do not flow back into
                // SelectedConnection. A null value (a typed URL) leaves both fields as they are.
                SetValue<TfsTaskTrackingConnectionString>(SelectedConnectionProperty, value);
                if (value != null)
                {
                    ServerUrl = value.ServerUrl;
                    CollectionName = value.CollectionName;
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the task tracking system of this connection.
        /// </summary>
        public TaskTrackingSystem TaskTrackingSystem { get; } = TaskTrackingSystem.TfsTaskTrackingSystem;
        #endregion
        
        #region TaskTrackingConnection Implementation
        #region Overrides FromViewModelBase
        /// <summary>
        /// Method to invoke when validating fields and/or business rules.
        /// </summary>
        /// <param name="validationResults">The validation result list where the <see cref="T:Catel.Data.IFieldValidationResult" />
        /// or <see cref="T:Catel.Data.IBusinessRuleValidationResult" /> can be added to (when validating custom fields or
        /// business rules).</param>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            // While results are hidden no errors are reported, so a blank URL or collection passes
            // until EnableValidation is set to true.
            if (HideValidationResults)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                validationResults.Add(FieldValidationResult.CreateError(ServerUrlProperty, "Server Url is required"));
            }

            if (string.IsNullOrWhiteSpace(CollectionName))
            {
                validationResults.Add(FieldValidationResult.CreateError(CollectionNameProperty, "Collection Name is required"));
            }

            
        }
        #endregion
        #endregion

        

        public async Task CloseViewModelAsync()
        {
            await base.CloseViewModelAsync(null);
        }

        public IVersionControlSession CreateVersionControlSession()
        {
            // Both session factories read the current field values at call time, so edits made
            // after choosing a saved connection are what get used.
            return new TfsVersionControlSession(ServerUrl,CollectionName);
        }

        public ITaskTrackingSession CreateTaskTrackingSession()
        {
            return new TfsTaskTrackingSession(ServerUrl, CollectionName);
        }

        public bool EnableValidation
        {
            get => !HideValidationResults;
            // Inverse view of HideValidationResults: enabling validation clears the hide flag and
            // the reverse.
            set => HideValidationResults = !value;
        }

    }
