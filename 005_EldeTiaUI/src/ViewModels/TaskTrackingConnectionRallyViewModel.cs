/*
 * Edits the connection settings for a Rally task tracker and builds a RallyTaskTrackingSession
 * from them. Each field is a Catel registered property. The SelectedAuthentication setter switches
 * among password, single sign-on and API key modes: it sets the three Is...Authentication flags
 * and restores credentials kept in private cache fields, which the Username, Password and ApiKey
 * setters refill as values are typed. The constructor fills the choice lists, picks defaults and
 * loads the last used Rally connection through the SelectedConnection setter, which spreads it
 * into the fields. ValidateFields checks required fields per mode only once EnableValidation is
 * true, and CreateTaskTrackingSession reads the fields back.
 */
using Catel.Data;
using Catel.IoC;
using EldeTia.Foundation;
using EldeTia.Foundation.Base;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Rally;
using EldeTia.UI.ViewModels.Interfaces;

namespace EldeTia.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using Catel;
    using Catel.Logging;
    using Catel.MVVM;

    public class TaskTrackingConnectionRallyViewModel : ViewModelBase, ITaskTrackingConnection
    {
        /// <summary>
        /// The username cache is shared by all three modes, while the password and API key caches
        /// each belong to their own mode. All three start empty, so the first switch into password
        /// or API key mode sets that mode's secret field to empty.
        /// </summary>
        private string _cachedUsername = string.Empty;
        private string _cachedPassword = string.Empty;
        private string _cachedApiKey = string.Empty;

        #region Fields

        #region Server Url

        /// <summary>
        /// The <see cref="ServerUrl" /> property data.
        /// </summary>
        public static readonly PropertyData ServerUrlProperty = RegisterProperty("ServerUrl", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Server Url
        /// </summary>
        public string ServerUrl
        {
            get { return GetValue<string>(ServerUrlProperty); }

            set { SetValue(ServerUrlProperty, value); }
        }
        #endregion

        #region Authentication

        /// <summary>
        /// The <see cref="SelectedAuthentication" /> property data.
        /// </summary>
        public static readonly PropertyData SelectedAuthenticationProperty = RegisterProperty("SelectedAuthentication", typeof(Authentication), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// A change of mode first caches the credentials of the mode being left, then stores the
        /// new value, then turns on exactly one of the three flags and restores cached values for
        /// the mode entered.
        /// </summary>
        public Authentication SelectedAuthentication
        {
            get { return GetValue<Authentication>(SelectedAuthenticationProperty); }

            set
            {
                // When the new value equals the current one, the whole body is skipped: nothing is
                // cached, no flag changes and nothing is restored.
                if (!SelectedAuthentication.Equals(value))
                {
                    if (Authentication.Password.Equals(SelectedAuthentication))
                    {
                        // Cache the password in case the user wants to switch back
                        _cachedUsername = Username;
                        _cachedPassword = Password;
                    }

                    // Leaving API key mode keeps the typed token and the username, so returning to
                    // this mode later brings the token back.
                    if (Authentication.ApiKey.Equals(SelectedAuthentication))
                    {
                        // Cache the API Token in case the user wants to switch back
                        _cachedApiKey = ApiKey;
                        _cachedUsername = _cachedUsername = Username;
                    }

                    // Single sign-on has no secret, so only the username is kept when leaving it.
                    if (Authentication.SingleSignOn.Equals(SelectedAuthentication))
                    {
                        _cachedUsername = _cachedUsername = Username;
                    }

                    // Stored only after the caching above, because those checks read
                    // SelectedAuthentication to find the mode being left.
                    SetValue(SelectedAuthenticationProperty, value);

                    if (Authentication.SingleSignOn.Equals(value))
                    {
                        IsPasswordAuthentication = false;
                        IsApiKeyAuthentication = false;
                        IsSingleSignOnAuthentication = true;

                        IsUsernameRequired = true;
                        // Keeps the current username and copies it into the shared cache, so it
                        // carries over from whichever mode was left.
                        Username = _cachedUsername = Username;
                    }
                    else if (Authentication.ApiKey.Equals(value))
                    {
                        IsPasswordAuthentication = false;
                        IsSingleSignOnAuthentication = false;
                        IsApiKeyAuthentication = true;

                        IsUsernameRequired = true;
                        Username = _cachedUsername = Username;
                        // Restores the token last typed in API key mode, or empty if none.
                        // IsApiKeyAuthentication is already true at this point, so the ApiKey
                        // setter caches the same value again.
                        ApiKey = _cachedApiKey;
                    }
                    else
                    {
                        // Any value other than single sign-on or API key lands here and turns on
                        // password mode.
                        IsPasswordAuthentication = true;
                        IsUsernameRequired = true;
                        IsSingleSignOnAuthentication = false;
                        IsApiKeyAuthentication = false;

                        // Restores both cached values. Trace: in password mode with user u and
                        // password p, switching to API key caches u and p; switching back sets
                        // Username to u and Password to p.
                        Username = _cachedUsername;
                        Password = _cachedPassword;
                    }
                }
            }
        }

        #endregion
        #region ProjectScope

        /// <summary>
        /// The <see cref="SelectedProjectScope" /> property data.
        /// </summary>
        public static readonly PropertyData SelectedProjectScopeProperty = RegisterProperty("SelectedProjectScope", typeof(ProjectScope), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        public ProjectScope SelectedProjectScope
        {
            get { return GetValue<ProjectScope>(SelectedProjectScopeProperty); }

            set { SetValue(SelectedProjectScopeProperty, value); }
        }
        #endregion

        #region Username

        /// <summary>
        /// The <see cref="Username" /> property data.
        /// </summary>
        public static readonly PropertyData UsernameProperty = RegisterProperty("Username", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Username
        /// </summary>
        public string Username
        {
            get { return GetValue<string>(UsernameProperty); }

            set
            {
                SetValue(UsernameProperty, value);

                // Cached only while password mode is on; in the other modes the username is cached
                // when a mode is left or entered instead.
                if (IsPasswordAuthentication)
                {
                    // Cache the value in case the user wants to switch back
                    _cachedUsername = Username;
                }
            }
        }
        #endregion
        #region ProjectName

        /// <summary>
        /// The <see cref="ProjectName" /> property data.
        /// </summary>
        public static readonly PropertyData ProjectNameProperty = RegisterProperty("ProjectName", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Project Name
        /// </summary>
        public string ProjectName
        {
            get { return GetValue<string>(ProjectNameProperty); }

            set { SetValue(ProjectNameProperty, value); }
        }
        #endregion

        #region Password

        /// <summary>
        /// The <see cref="Password" /> property data.
        /// </summary>
        public static readonly PropertyData PasswordProperty = RegisterProperty("Password", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Password
        /// </summary>
        public string Password
        {
            get { return GetValue<string>(PasswordProperty); }

            set
            {
                SetValue(PasswordProperty, value);

                // Cached only in password mode, so a password set while another mode is active is
                // not kept for a later switch.
                if (IsPasswordAuthentication)
                {
                    // Cache the value in case the user wants to switch back
                    _cachedPassword = Password;
                }
            }
        }
        #endregion

        #region ApiKey

        /// <summary>
        /// The <see cref="ApiKey" /> property data.
        /// </summary>
        public static readonly PropertyData ApiKeyProperty = RegisterProperty("ApiKey", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// The API Token
        /// </summary>
        public string ApiKey
        {
            get { return GetValue<string>(ApiKeyProperty); }

            set
            {
                SetValue(ApiKeyProperty, value);

                // Cached only in API key mode, so a token set in another mode is not restored on a
                // later switch to API key.
                if (IsApiKeyAuthentication)
                {
                    // Cache the token in case the user wants to switch back to
                    _cachedApiKey = ApiKey;
                }
            }
        }
        #endregion

        #region SCM Repository Name

        /// <summary>
        /// The <see cref="ScmRepositoryName" /> property data.
        /// </summary>
        public static readonly PropertyData ScmRepositoryNameProperty = RegisterProperty("ScmRepositoryName", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Scm Repository Name
        /// </summary>
        public string ScmRepositoryName
        {
            get { return GetValue<string>(ScmRepositoryNameProperty); }

            set { SetValue(ScmRepositoryNameProperty, value); }
        }
        #endregion

        #region Proxy

        /// <summary>
        /// The <see cref="WebProxyUrl" /> property data.
        /// </summary>
        public static readonly PropertyData WebProxyUrlProperty = RegisterProperty("WebProxyUrl", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Web Proxy Url
        /// </summary>
        public string WebProxyUrl
        {
            get { return GetValue<string>(WebProxyUrlProperty); }

            set { SetValue(WebProxyUrlProperty, value); }
        }

        /// <summary>
        /// The <see cref="WebProxyUsername" /> property data.
        /// </summary>
        public static readonly PropertyData WebProxyUsernameProperty = RegisterProperty("WebProxyUsername", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Web Proxy Username
        /// </summary>
        public string WebProxyUsername
        {
            get { return GetValue<string>(WebProxyUsernameProperty); }

            set { SetValue(WebProxyUsernameProperty, value); }
        }

        /// <summary>
        /// The <see cref="WebProxyPassword" /> property data.
        /// </summary>
        public static readonly PropertyData WebProxyPasswordProperty = RegisterProperty("WebProxyPassword", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Web Proxy Password
        /// </summary>
        public string WebProxyPassword
        {
            get { return GetValue<string>(WebProxyPasswordProperty); }

            set { SetValue(WebProxyPasswordProperty, value); }
        }

        #endregion

        #region IsPasswordAuthentication

        /// <summary>
        /// The <see cref="IsPasswordAuthentication" /> property data.
        /// </summary>
        public static readonly PropertyData IsPasswordAuthenticationProperty = RegisterProperty("IsPasswordAuthentication", typeof(bool), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Is Password Authentication selected?
        /// </summary>
        public bool IsPasswordAuthentication
        {
            get { return GetValue<bool>(IsPasswordAuthenticationProperty); }

            set { SetValue(IsPasswordAuthenticationProperty, value); }
        }
        #endregion

        #region IsSingleSignOnAuthentication

        /// <summary>
        /// The <see cref="IsSingleSignOnAuthentication" /> property data.
        /// </summary>
        public static readonly PropertyData IsSingleSignOnAuthenticationProperty = RegisterProperty("IsSingleSignOnAuthentication", typeof(bool), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Are we using Single Sign On authentication?
        /// </summary>
        public bool IsSingleSignOnAuthentication
        {
            get { return GetValue<bool>(IsSingleSignOnAuthenticationProperty); }

            set { SetValue(IsSingleSignOnAuthenticationProperty, value); }
        }
        #endregion

        #region IsApiKeyAuthentication

        /// <summary>
        /// The <see cref="IsApiKeyAuthentication" /> property data.
        /// </summary>
        public static readonly PropertyData IsApiKeyAuthenticationProperty = RegisterProperty("IsApiKeyAuthentication", typeof(bool), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Are we using API Key authentication?
        /// </summary>
        public bool IsApiKeyAuthentication
        {
            get { return GetValue<bool>(IsApiKeyAuthenticationProperty); }

            set { SetValue(IsApiKeyAuthenticationProperty, value); }
        }
        #endregion


        #region IsUserNameRequired

        /// <summary>
        /// The <see cref="IsUsernameRequired" /> property data.
        /// </summary>
        public static readonly PropertyData IsUsernameRequiredProperty = RegisterProperty("IsUsernameRequired", typeof(bool), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// UserName Entry available
        /// </summary>
        public bool IsUsernameRequired
        {
            get { return GetValue<bool>(IsUsernameRequiredProperty); }

            set { SetValue(IsUsernameRequiredProperty, value); }
        }
        #endregion

        #region IsEnabled

        /// <summary>
        /// The <see cref="IsEnabled" /> property data.
        /// </summary>
        public static readonly PropertyData IsEnabledProperty = RegisterProperty("IsEnabled", typeof(bool), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Is the current selection enabled
        /// </summary>
        public bool IsEnabled
        {
            get { return GetValue<bool>(IsEnabledProperty); }

            set { SetValue(IsEnabledProperty, value); }
        }
        #endregion



        /// <summary>
        /// The <see cref="PreviousConnections" /> property data.
        /// </summary>
        public static readonly PropertyData PreviousConnectionsProperty = RegisterProperty("PreviousConnections", typeof(ObservableCollection<BaseConnectionString>), null, null, true, true);

        /// <summary>
        /// Previously Connected Connections
        /// </summary>
        public ObservableCollection<BaseConnectionString> PreviousConnections
        {
            get { return GetValue<ObservableCollection<BaseConnectionString>>(PreviousConnectionsProperty); }

            set { SetValue(PreviousConnectionsProperty, value); }
        }

        /// <summary>
        /// Parameterless wrapper that passes null as the close result.
        /// </summary>
        public async Task CloseViewModelAsync()
        {
            await CloseViewModelAsync(null);
        }

        /// <summary>
        /// The <see cref="SelectedConnection" /> property data.
        /// </summary>
        public static readonly PropertyData SelectedConnectionProperty = RegisterProperty("SelectedConnection", typeof(RallyConnectionString), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        /// <summary>
        /// Selected Connection
        /// </summary>
        public RallyConnectionString SelectedConnection
        {
            get { return GetValue<RallyConnectionString>(SelectedConnectionProperty); }

            // Stores the connection and then spreads it into the individual fields. The value must
            // not be null, because its members are read right after it is stored.
            set
            {
                SetValue(SelectedConnectionProperty, value);

                ServerUrl = value.ServerUrl;
                WebProxyUrl = value.WebProxyUrl;
                WebProxyUsername = value.WebProxyUsername;
                WebProxyPassword = value.WebProxyPassword;
                ScmRepositoryName = value.ScmRepositoryName;
                ProjectName = value.ProjectName;

                SelectedProjectScope = value.ProjectScope;
                // Username is set before the mode switch, so the connection's username ends up in
                // the field whichever mode is left or entered. The switch caches it and then
                // either keeps it or restores the same cached value.
                Username = value.Username;
                SelectedAuthentication = value.Authentication;

                // Secrets are applied after the switch, because the switch restores cached secrets
                // and would otherwise overwrite them. Only the secret of the mode that ends up
                // active is copied.
                if (IsPasswordAuthentication)
                {
                    Password = value.Password;
                }

                if (IsApiKeyAuthentication)
                {
                    ApiKey = value.ApiKey;
                }
            }
        }

        public bool EnableValidation
        {
            // Inverts HideValidationResults, so setting this to true makes ValidateFields report
            // errors.
            get { return !HideValidationResults; }
            set
            {
                HideValidationResults = !value;
            }
        }
        #endregion

        /// <summary>
        /// While validation is hidden, this returns without errors. Otherwise it requires Username
        /// in each of the three modes, Password in password mode and ApiKey in API key mode. For
        /// example, API key mode with a blank username and key and a filled URL gives two errors.
        /// </summary>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            if (HideValidationResults)
            {
                // We aren't testing the connection from inside.  Outside Testing will handle validation
                return;
            }

            if (Authentication.Password.Equals(SelectedAuthentication))
            {
                if (string.IsNullOrWhiteSpace(Username))
                {
                    validationResults.Add(FieldValidationResult.CreateError(UsernameProperty, "Username is required"));
                }
                if (string.IsNullOrWhiteSpace(Password))
                {
                    validationResults.Add(FieldValidationResult.CreateError(PasswordProperty, "Password is required"));
                }
            }

            if (Authentication.SingleSignOn.Equals(SelectedAuthentication) && string.IsNullOrWhiteSpace(Username))
            {
                validationResults.Add(FieldValidationResult.CreateError(UsernameProperty, "Username is required"));
            }

            if (Authentication.ApiKey.Equals(SelectedAuthentication))
            {
                if (string.IsNullOrWhiteSpace(Username))
                {
                    validationResults.Add(FieldValidationResult.CreateError(UsernameProperty, "Username is required"));
                }
                if (string.IsNullOrWhiteSpace(ApiKey))
                {
                    validationResults.Add(FieldValidationResult.CreateError(ApiKeyProperty, "Api Key is required"));
                }
            }


            // Checked whatever the mode, so a blank URL is reported even when
            // SelectedAuthentication matches none of the three modes.
            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                validationResults.Add(FieldValidationResult.CreateError(ServerUrlProperty, "Server Url is required"));
            }
        }


        /// <summary>
        /// Builds the connection string from the current fields and picks the constructor by mode.
        /// Password and API key pass their secret in the same position after Username, and single
        /// sign-on passes none. Any other mode gives null. Validation is not consulted here, so
        /// blank fields pass through unchanged.
        /// </summary>
        public ITaskTrackingSession CreateTaskTrackingSession()
        {
            if (SelectedAuthentication == Authentication.Password)
            {
                return new RallyTaskTrackingSession(new RallyConnectionString(ServerUrl, SelectedAuthentication, Username, Password, ScmRepositoryName,
                    WebProxyUrl, WebProxyUsername, WebProxyPassword, ProjectName, SelectedProjectScope));
            }

            if (SelectedAuthentication == Authentication.SingleSignOn)
            {
                return new RallyTaskTrackingSession(new RallyConnectionString(ServerUrl, SelectedAuthentication, Username, ScmRepositoryName,
                    WebProxyUrl, WebProxyUsername, WebProxyPassword, ProjectName, SelectedProjectScope));
            }

            if (SelectedAuthentication == Authentication.ApiKey)
            {
                return new RallyTaskTrackingSession(new RallyConnectionString(ServerUrl, SelectedAuthentication, Username, ApiKey, ScmRepositoryName,
                    WebProxyUrl, WebProxyUsername, WebProxyPassword, ProjectName, SelectedProjectScope));
            }

            return null;

        }

        public string ApplicatioName { get; }

        /// <summary>
        /// Choices offered to the view; the constructor fills both lists in a fixed order and
        /// selects the first entry of each.
        /// </summary>
        public List<Authentication> AuthenticationList { get; } = new List<Authentication>();

        public List<ProjectScope> ProjectScopeList { get; } = new List<ProjectScope>();

        public TaskTrackingConnectionRallyViewModel()
        {
            AuthenticationList.Add(Authentication.Password);
            AuthenticationList.Add(Authentication.SingleSignOn);
            AuthenticationList.Add(Authentication.ApiKey);

            // Selects Password through the switching setter, which sets the flags only if the
            // current value differs from Password.
            SelectedAuthentication = AuthenticationList[0];

            ProjectScopeList.Add(ProjectScope.None);
            ProjectScopeList.Add(ProjectScope.Project);
            ProjectScopeList.Add(ProjectScope.ProjectAndChildren);
            ProjectScopeList.Add(ProjectScope.Workspace);

            SelectedProjectScope = ProjectScopeList[0];

            // Validation stays hidden until EnableValidation is set, and with
            // ValidateModelsOnInitialization off, a fresh form shows no required-field errors.
            HideValidationResults = true;

            ValidateModelsOnInitialization = false;

            PreviousConnections = new ObservableCollection<BaseConnectionString>();

            // The session service is resolved from Catel's DependencyResolver at construction
            // rather than passed in.
            var taskTrackingConnections = DependencyResolver.Resolve<ITaskTrackingSessionService>().TaskTrackingConnections;

            // Only Rally entries count. The newest by LastUsed is parsed into a
            // RallyConnectionString and becomes the single entry of PreviousConnections. Selecting
            // it runs after the defaults above, so its values replace them in every field,
            // including the authentication mode and the project scope.
            if (taskTrackingConnections.Connections.FirstOrDefault(x => x.TaskTrackingSystem == TaskTrackingSystem.Rally) != null)
            {

                var lastConnection = taskTrackingConnections.Connections.Where(c => c.TaskTrackingSystem == TaskTrackingSystem.Rally)
                    .OrderByDescending(c => c.LastUsed).FirstOrDefault();

                if (lastConnection != null)
                {
                    var connectionString = new RallyConnectionString(lastConnection.ConnectionString);

                    PreviousConnections.Add(connectionString);

                    SelectedConnection = connectionString;
                }
            }

        }
    }
}
