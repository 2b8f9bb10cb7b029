/*
 * View model for a Microsoft SQL Server connection form. It holds the server, database,
 * authentication mode, credentials and certificate flag, and it fills its list of previous
 * connections from the session service's Microsoft vendor settings. Switching between SQL and OS
 * authentication swaps the visible credentials with a private cache: SQL logins are kept aside
 * while the Windows identity is shown, and they are put back on the return. CreateDatabaseSession
 * and GetEncryptedConnectionString turn the current state into a session or a connection string.
 * Field validation stays off until HideValidationResults is cleared, for example through
 * EnableValidation.
 */
using Catel;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Catel.Reflection;
using EldeTia.Core.Helpers;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.SqlServer;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Interfaces;
using EldeTia.Wpf.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace EldeTia.UI.ViewModels
{
    public class MicrosoftConnectionViewModel : ViewModelBase, IDatabaseConnectionModel, IConnection
    {
        #region Properties Statics

        /// <summary>
        /// The connection name property data.
        /// </summary>
        public static readonly PropertyData ConnectionNameProperty = RegisterProperty(nameof(ConnectionName), typeof(string));

        /// <summary>
        /// The trust server certificate property data.
        /// </summary>
        public static readonly PropertyData TrustServerCertificateProperty = RegisterProperty(nameof(TrustServerCertificate), typeof(bool));

        /// <summary>
        /// The username property data.
        /// </summary>
        public static readonly PropertyData UsernameProperty = RegisterProperty(nameof(Username), typeof(string));

        /// <summary>
        /// The password property data.
        /// </summary>
        public static readonly PropertyData PasswordProperty = RegisterProperty(nameof(Password), typeof(string));

        /// <summary>
        /// The selected authentication property data.
        /// </summary>
        public static readonly PropertyData SelectedAuthenticationProperty = RegisterProperty(nameof(SelectedAuthentication), typeof(Authentication));

        /// <summary>
        /// The data source name property data.
        /// </summary>
        public static readonly PropertyData DataSourceProperty = RegisterProperty(nameof(DataSource), typeof(string));

        /// <summary>
        /// The Is password authentication property data.
        /// </summary>
        public static readonly PropertyData IsPasswordAuthenticationProperty = RegisterProperty(nameof(IsPasswordAuthentication), typeof(bool));

        /// <summary>
        /// The database name property data.
        /// </summary>
        public static readonly PropertyData DatabaseNameProperty = RegisterProperty(nameof(DatabaseName), typeof(string));

        /// <summary>
        /// The is database name enabled property data.
        /// </summary>
        public static readonly PropertyData IsDatabaseNameEnabledProperty = RegisterProperty(nameof(IsDatabaseNameEnabled), typeof(bool));

        /// <summary>
        /// The is enabled property data.
        /// </summary>
        public static readonly PropertyData IsEnabledProperty = RegisterProperty(nameof(IsEnabled), typeof(bool));

        /// <summary>
        /// The previous connections property data.
        /// </summary>
        public static readonly PropertyData PreviousConnectionsProperty = RegisterProperty(nameof(PreviousConnections), typeof(ObservableCollection<MicrosoftConnectionString>));

        /// <summary>
        /// The selected connection property data.
        /// </summary>
        public static readonly PropertyData SelectedConnectionProperty = RegisterProperty(nameof(SelectedConnection), typeof(MicrosoftConnectionString));

        #endregion Properties Statics

        #region Fields

        /// <summary>
        /// Filled in the constructor with Sql first and OsAuthentication second, so index 0 is the
        /// default mode. AuthenticationList hands out this same instance.
        /// </summary>
        private readonly List<Authentication> _authenticationList = new List<Authentication>();

        /// <summary>
        /// Keeps the SQL login while OS authentication shows the Windows identity, so switching
        /// back can restore it. CreateDatabaseSession reads these values when OS authentication is
        /// selected.
        /// </summary>
        private string _cachedUsername = string.Empty;
        private string _cachedPassword = string.Empty;

        #endregion Fields

        #region Properties

        /// <summary>
        /// The Connection name.
        /// </summary>
        public string ConnectionName
        {
            get { return GetValue<string>(ConnectionNameProperty); }
            set { SetValue(ConnectionNameProperty, value); }
        }

        /// <summary>
        /// Determines whether the server certificate is trusted.
        /// </summary>
        public bool TrustServerCertificate
        {
            get { return GetValue<bool>(TrustServerCertificateProperty); }
            set { SetValue(TrustServerCertificateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>
        /// The username.
        /// </value>
        public string Username
        {
            get { return GetValue<string>(UsernameProperty); }
            set
            {
                SetValue(UsernameProperty, value);

                // Caches only under password authentication. Otherwise the Windows identity name
                // written during OS authentication would overwrite the stored SQL login.
                if (IsPasswordAuthentication)
                {
                    _cachedUsername = Username;
                }
            }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password
        {
            get { return GetValue<string>(PasswordProperty); }
            set
            {
                SetValue(PasswordProperty, value);

                if (IsPasswordAuthentication)
                {
                    _cachedPassword = Password;
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected authentication.
        /// </summary>
        /// <value>
        /// The selected authentication.
        /// </value>
        public Authentication SelectedAuthentication
        {
            get { return GetValue<Authentication>(SelectedAuthenticationProperty); }
            set
            {
                // Selecting the mode that is already current does nothing, so the cache and the
                // visible credentials are left untouched.
                if (!SelectedAuthentication.Equals(value))
                {
                    // Snapshots the SQL credentials before leaving SQL mode, because the setters
                    // below overwrite the visible fields.
                    if (Authentication.Sql.Equals(SelectedAuthentication))
                    {
                        _cachedUsername = Username;
                        _cachedPassword = Password;
                    }

                    SetValue(SelectedAuthenticationProperty, value);

                    // IsPasswordAuthentication is cleared before Username and Password are
                    // written. This keeps those setters from copying the identity name and the
                    // empty password into the cache. For example, SQL user "sa" stays cached while
                    // the form shows the current Windows account.
                    if (Authentication.OsAuthentication.Equals(value))
                    {
                        IsPasswordAuthentication = false;

                        var identity = WindowsIdentity.GetCurrent();
                        if (identity != null)
                        {
                            Username = identity.Name;
                        }

                        // An empty password is shown because OS authentication uses no password.
                        Password = string.Empty;
                    }
                    else
                    {
                        // Set true before restoring, so the restored values also pass through the
                        // caching setters. The cache ends up holding the same values.
                        IsPasswordAuthentication = true;

                        Username = _cachedUsername;
                        Password = _cachedPassword;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the server.
        /// </summary>
        /// <value>
        /// The name of the server.
        /// </value>
        public string DataSource
        {
            get { return GetValue<string>(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        /// <summary>
        /// Determines whether the user is connected with a username and password.
        /// </summary>
        public bool IsPasswordAuthentication
        {
            get { return GetValue<bool>(IsPasswordAuthenticationProperty); }
            set { SetValue(IsPasswordAuthenticationProperty, value); }
        }

        /// <summary>
        /// Gets or sets the name of the database.
        /// </summary>
        /// <value>
        /// The name of the database.
        /// </value>
        public string DatabaseName
        {
            get { return GetValue<string>(DatabaseNameProperty); }
            set { SetValue(DatabaseNameProperty, value); }
        }

        /// <summary>
        /// Determines whether [is database name enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is database name enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool IsDatabaseNameEnabled
        {
            get { return GetValue<bool>(IsDatabaseNameEnabledProperty); }
            set { SetValue(IsDatabaseNameEnabledProperty, value); }
        }

        /// <summary>
        /// Determines whether this connection is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get { return GetValue<bool>(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets the previous connections.
        /// </summary>
        /// <value>
        /// The previous connections.
        /// </value>
        public ObservableCollection<MicrosoftConnectionString> PreviousConnections
        {
            get { return GetValue<ObservableCollection<MicrosoftConnectionString>>(PreviousConnectionsProperty); }
            set { SetValue(PreviousConnectionsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the selected connection.
        /// </summary>
        /// <value>
        /// The selected connection.
        /// </value>
        public MicrosoftConnectionString SelectedConnection
        {
            get { return GetValue<MicrosoftConnectionString>(SelectedConnectionProperty); }
            set
            {
                SetValue(SelectedConnectionProperty, value);

                // The authentication mode is applied before the credentials, so the switch logic
                // runs first and its output is then overridden. The setters assume value is a
                // connection object whose fields can be read.
                this.DataSource = value.DataSourceName;
                this.DatabaseName = value.DatabaseName;
                this.SelectedAuthentication = value.Authentication;
                this.ConnectionName = value.ConnectionName;
                this.TrustServerCertificate = value.TrustServerCertificate;

                // For an OS-authentication entry, the stored username and password go only to the
                // cache. The form keeps the Windows identity that the mode switch just wrote.
                // Under SQL authentication the visible setters also update the cache, because
                // IsPasswordAuthentication is true.
                if (Authentication.OsAuthentication.Equals(value.Authentication))
                {
                    _cachedUsername = value.Username;
                    _cachedPassword = value.Password;
                }
                else
                {
                    this.Username = value.Username;
                    this.Password = value.Password;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the validation results are shown.
        /// </summary>
        public bool EnableValidation
        {
            // Inverse view of HideValidationResults: setting EnableValidation to true turns field
            // validation on.
            get { return !HideValidationResults; }
            set { HideValidationResults = !value; }
        }

        #endregion Properties

        #region Constructor

        public MicrosoftConnectionViewModel()
        {
            // Validation starts hidden so that a blank form shows no errors. ValidateFields
            // returns at once while this flag is set.
            HideValidationResults = true;
            ValidateModelsOnInitialization = false;

            _authenticationList.Add(Authentication.Sql);
            _authenticationList.Add(Authentication.OsAuthentication);
            // Goes through the SelectedAuthentication setter, so the same switching rules apply to
            // the default mode as to a user choice.
            this.SelectedAuthentication = _authenticationList[0];

            this.PreviousConnections = new ObservableCollection<MicrosoftConnectionString>();

            // Takes the first vendor entry marked Microsoft. If there is none, PreviousConnections
            // stays empty and no connection is preselected.
            var dataSessionService = DependencyResolver.Resolve<IDbSessionService>();
            var microsoftSqlConnectionProperties = dataSessionService.DatabaseProperties.VendorProperties.FirstOrDefault(x => DatabaseVendor.Microsoft.Equals(x.DatabaseVendor));
            if (microsoftSqlConnectionProperties != null)
            {
                var lastUsedConnection = microsoftSqlConnectionProperties.LastConnections.FirstOrDefault();

                // Newest LastUsed first. Each stored value is turned into a
                // MicrosoftConnectionString by assigning its ConnectionString property.
                foreach (var connection in microsoftSqlConnectionProperties.Connections.OrderByDescending(o => o.LastUsed))
                {
                    var previousConnection = new MicrosoftConnectionString() { ConnectionString = connection.Value };
                    this.PreviousConnections.Add(previousConnection);

                    // Preselect the last used connection.
                    if (lastUsedConnection != null && lastUsedConnection.ConnectionKey.Equals(connection.Key))
                    {
                        // Assigning here runs the SelectedConnection setter, which copies every
                        // field into the form. If more than one key matched, the later one in the
                        // ordered list would win.
                        this.SelectedConnection = previousConnection;
                    }
                }
            }
        }

        #endregion Constructor

        #region Tasks

        /// <summary>
        /// Builds the application name from the entry assembly's title and current version. If
        /// there is no entry assembly, ApplicatioName stays null, and sessions created later
        /// receive null.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            var assembly = AssemblyHelper.GetEntryAssembly();
            if (assembly != null)
            {
                _applicatioName = $"{assembly.Title()} {VersionHelper.GetCurrentVersion(assembly)}";
            }
        }

        #endregion Tasks

        #region Methods

        /// <summary>
        /// Adds nothing while results are hidden. Username and password are required only under SQL
        /// authentication. Under OS authentication the form shows the Windows name and an empty
        /// password, so those two checks do not apply.
        /// </summary>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            if (HideValidationResults)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(this.ConnectionName))
            {
                validationResults.Add(FieldValidationResult.CreateError(ConnectionNameProperty, $"Connection Name is required"));
            }

            if (Authentication.Sql.Equals(this.SelectedAuthentication))
            {
                if (string.IsNullOrWhiteSpace(this.Username))
                {
                    validationResults.Add(FieldValidationResult.CreateError(UsernameProperty, $"Username is required"));
                }

                if (string.IsNullOrWhiteSpace(this.Password))
                {
                    validationResults.Add(FieldValidationResult.CreateError(PasswordProperty, $"Password is required"));
                }
            }

            if (string.IsNullOrWhiteSpace(this.DataSource))
            {
                validationResults.Add(FieldValidationResult.CreateError(DataSourceProperty, $"Server is required"));
            }

            if (string.IsNullOrWhiteSpace(this.DatabaseName))
            {
                validationResults.Add(FieldValidationResult.CreateError(DatabaseNameProperty, $"Database is required"));
            }
        }

        public IDatabaseSession CreateDatabaseSession()
        {
            // Starts from the cache. Under OS authentication the visible Username is the Windows
            // identity, while the cache holds the SQL login from the last switch or the last
            // loaded connection.
            var username = _cachedUsername;
            var password = _cachedPassword;

            // Under SQL authentication the visible fields are current and take the place of the
            // cached values.
            if (Authentication.Sql.Equals(this.SelectedAuthentication))
            {
                username = this.Username;
                password = this.Password;
            }

            // The application name comes from InitializeAsync; before that it is null.
            return new MicrosoftDatabaseSession(this.ConnectionName, this.DataSource, this.DatabaseName, this.SelectedAuthentication, this.TrustServerCertificate, username, password, this.ApplicatioName);
        }

        /// <summary>
        /// Builds a MicrosoftConnectionString from the visible fields and returns its
        /// ConnectionString property. Unlike CreateDatabaseSession, it reads the displayed Username
        /// and Password and not the cache. Under OS authentication it therefore carries the Windows
        /// identity name and an empty password.
        /// </summary>
        public string GetEncryptedConnectionString()
        {
            var connectionString = new MicrosoftConnectionString()
            {
                ConnectionName = ConnectionName,
                Authentication = SelectedAuthentication,
                Username = Username,
                DatabaseName = DatabaseName,
                Password = Password,
                DataSourceName = DataSource,
                TrustServerCertificate = TrustServerCertificate
            };

            return connectionString.ConnectionString;
        }

        #endregion Methods

        #region Fields

        /// <summary>
        /// Written only by InitializeAsync and read through ApplicatioName.
        /// </summary>
        private string _applicatioName;

        /// <summary>
        /// Gives the list the view binds its authentication choices to. Changes made to it affect
        /// the instance this view model keeps.
        /// </summary>
        public List<Authentication> AuthenticationList
        {
            get { return _authenticationList; }
        }

        public string ApplicatioName
        {
            get { return _applicatioName; }
        }

        #endregion Fields
    }
}
