/*
 * Edits one Oracle connection in the UI and turns it into a database session. The constructor sets
 * form defaults and loads the saved Oracle connections from the session service, newest first,
 * preselecting the last-used one; picking a saved connection copies its fields into the bindable
 * Catel properties. Switching between password and Windows sign-in swaps the shown credentials,
 * and two private caches keep the password-mode values meanwhile. CreateDatabaseSession builds a
 * provider connection string from the selected connection type and authentication, adds the wallet
 * and TNS admin folders, and hands it to OracleDatabaseSession. GetEncryptedConnectionString packs
 * the same fields into an OracleConnectionString for storing.
 */
#nullable disable
namespace EldeTia.UI.ViewModels
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;
    using System.Threading.Tasks;

    using Catel.Data;
    using Catel.IoC;
    using Catel.MVVM;
    using Catel.Reflection;

    using EldeTia.Core.Helpers;
    using EldeTia.Foundation;
    using EldeTia.Foundation.Database;
    using EldeTia.Foundation.Database.Exceptions;
    using EldeTia.Foundation.Database.Interfaces;
    using EldeTia.Oracle;
    using EldeTia.Oracle.Common;
    using EldeTia.UI.Services.Interfaces;
    using EldeTia.UI.ViewModels.Interfaces;
    using EldeTia.Wpf.Core.Helpers;

    /// <summary>
    /// Every bindable value lives in Catel's property store through the PropertyData fields below.
    /// Field validation stays silent until EnableValidation is set to true, because the constructor
    /// hides validation results.
    /// </summary>
    public class OracleConnectionViewModel : ViewModelBase, IDatabaseConnectionModel, IConnection
    {
        /// <summary>
        /// Placeholders: {0} host, {1} port, {2} to {4} the optional SERVICE_NAME, INSTANCE_NAME
        /// and SID clauses (each empty when its field is blank), {5} the credentials part. Host and
        /// port are inserted as typed.
        /// </summary>
        private static readonly string BasicConnectionString = "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA={2}{3}{4}));{5}";

        /// <summary>
        /// {0} is the DataSource field inserted unescaped, {1} the credentials part.
        /// </summary>
        private static readonly string DataSourceConnectionString = "Data Source={0};{1}";


        /// <summary>
        /// Values are escaped before insertion, so a password containing ';' or '=' is read by
        /// the provider as part of the value.
        /// </summary>
        private static readonly string PasswordCredentialsString = "User Id={0};Password={1};";

        /// <summary>
        /// The "/" user id asks the provider for operating-system authentication, so no password is
        /// added in Windows mode.
        /// </summary>
        private static readonly string WindowsCredentialsString = "User Id=/;";

        /// <summary>
        /// Stays null until InitializeAsync finds an entry assembly, and it is passed to
        /// OracleDatabaseSession as is.
        /// </summary>
        private string _applicatioName;

        /// <summary>
        /// Holds Password first, and the constructor selects that first entry as the starting
        /// authentication.
        /// </summary>
        private List<Authentication> _authenticationList = new List<Authentication>();

        /// <summary>
        /// Password-mode credentials are kept here while Windows mode shows the account name and an
        /// empty password, so switching back restores what the user typed.
        /// </summary>
        private string _cachedPassword = string.Empty;

        private string _cachedUsername = string.Empty;

        /// <summary>
        /// Only Basic, DataSource and Custom are offered, so Cloud can be reached only through a
        /// saved connection whose ConnectionType is Cloud.
        /// </summary>
        private readonly List<OracleConnectionType> _connectionTypeList = new List<OracleConnectionType>();

        /// <summary>
        /// Register the IsBasicConnectionType property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsBasicConnectionTypeProperty = RegisterProperty("IsBasicConnectionType", typeof(bool));

        public static readonly PropertyData IsDataSourceConnectionTypeProperty = RegisterProperty("IsDataSourceConnectionType", typeof(bool));

        public static readonly PropertyData IsCloudConnectionTypeProperty = RegisterProperty("IsCloudConnectionType", typeof(bool));

        public static readonly PropertyData IsCustomConnectionTypeProperty = RegisterProperty("IsCustomConnectionType", typeof(bool));

        public static readonly PropertyData WalletLocationProperty = RegisterProperty("WalletLocation", typeof(string));

        public static readonly PropertyData TnsAdminLocationProperty = RegisterProperty("TnsAdminLocation", typeof(string));

        public static readonly PropertyData SelectedConnectionTypeProperty = RegisterProperty("SelectedConnectionType", typeof(OracleConnectionType));

        public static readonly PropertyData UrlProperty = RegisterProperty("Url", typeof(string));

        public static readonly PropertyData OracleSidProperty = RegisterProperty("OracleSid", typeof(string));

        public static readonly PropertyData InstanceNameProperty = RegisterProperty("InstanceName", typeof(string));

        public static readonly PropertyData CustomConnectStringProperty = RegisterProperty("CustomConnectString", typeof(string));

        public static readonly PropertyData ConnectionNameProperty = RegisterProperty("ConnectionName", typeof(string));

        public static readonly PropertyData HostnameProperty = RegisterProperty("Hostname", typeof(string));

        public static readonly PropertyData PortProperty = RegisterProperty("Port", typeof(string));

        public static readonly PropertyData IsPortEnabledProperty = RegisterProperty("IsPortEnabled", typeof(bool));

        public static readonly PropertyData ServiceNameProperty = RegisterProperty("ServiceName", typeof(string));

        public static readonly PropertyData IsServiceNameEnabledProperty = RegisterProperty("IsServiceNameEnabled", typeof(bool));

        public static readonly PropertyData DataSourceProperty = RegisterProperty("DataSource", typeof(string));

        public static readonly PropertyData UsernameProperty = RegisterProperty("Username", typeof(string));

        public static readonly PropertyData PasswordProperty = RegisterProperty("Password", typeof(string));

        public static readonly PropertyData SelectedAuthenticationProperty = RegisterProperty("SelectedAuthentication", typeof(Authentication));

        public static readonly PropertyData IsPasswordAuthenticationProperty = RegisterProperty("IsPasswordAuthentication", typeof(bool));

        /// <summary>
        /// Register the DatabaseName property so it is known in the class.
        /// </summary>
        public static readonly PropertyData DatabaseNameProperty = RegisterProperty("DatabaseName", typeof(string));

        public static readonly PropertyData IsDatabaseNameEnabledProperty = RegisterProperty("IsDatabaseNameEnabled", typeof(bool));

        public static readonly PropertyData IsEnabledProperty = RegisterProperty("IsEnabled", typeof(bool));

        public static readonly PropertyData PreviousConnectionsProperty = RegisterProperty("PreviousConnections", typeof(ObservableCollection<OracleConnectionString>));

        public static readonly PropertyData SelectedConnectionProperty = RegisterProperty("SelectedConnection", typeof(OracleConnectionString));

        /// <summary>
        /// The Catel validation switches must be set before any property is assigned, so that
        /// setting the defaults raises no visible errors.
        /// </summary>
        public OracleConnectionViewModel()
        {
            HideValidationResults = true;
            ValidateModelsOnInitialization = false;

            this._connectionTypeList.Add(OracleConnectionType.Basic);

            this._connectionTypeList.Add(OracleConnectionType.DataSource);

            this._connectionTypeList.Add(OracleConnectionType.Custom);

            // Going through the property setter, rather than the store, also sets
            // IsBasicConnectionType and clears the other three flags.
            this.SelectedConnectionType = this._connectionTypeList[0];

            this.PreviousConnections = new ObservableCollection<OracleConnectionString>();
            // 1521 is the usual Oracle listener port and is only a starting value; a selected
            // saved connection overwrites it.
            this.Port = "1521";
            this._authenticationList.Add(Authentication.Password);
            this._authenticationList.Add(Authentication.Windows);
            this.SelectedAuthentication = this._authenticationList[0];
            

            // The IDbSessionService is resolved here, while the view model is being built. When no
            // Oracle vendor entry exists, PreviousConnections stays empty and no connection is
            // preselected.
            VendorProperties vendor = this.DependencyResolver.Resolve<IDbSessionService>().DatabaseProperties.VendorProperties.FirstOrDefault(x => DatabaseVendor.Oracle.Equals(x.DatabaseVendor));
            if(vendor != null)
            {
                // Only the first LastConnection entry is used to choose the preselected item.
                LastConnection lastCon = vendor.LastConnections.FirstOrDefault();
                // Sorting by LastUsed descending puts the most recently used connection at the top
                // of the list.
                var ordered = vendor.Connections.OrderByDescending(o=>o.LastUsed);
                foreach(ConnectionString con in ordered){
                    // Assigning the stored value to ConnectionString is how the individual fields
                    // (host, port, credentials and so on) become readable from the object.
                    var oracleCon = new OracleConnectionString(){
                        ConnectionString = con.Value
                    };
                    this.PreviousConnections.Add(oracleCon);

                    // Setting SelectedConnection copies all of its fields into the form, so the
                    // form opens showing the last-used connection.
                    if(lastCon != null && lastCon.ConnectionKey.Equals(con.Key)){
                        this.SelectedConnection = oracleCon;
                    }
                }
            }
            
        }

        /// <summary>
        /// This and the following plain properties only read and write the Catel store, which
        /// raises change notifications for the bindings.
        /// </summary>
        public bool IsBasicConnectionType
        {
            get => this.GetValue<bool>(IsBasicConnectionTypeProperty);
            set => this.SetValue(IsBasicConnectionTypeProperty, value);
        }

        public bool IsDataSourceConnectionType
        {
            get => this.GetValue<bool>(IsDataSourceConnectionTypeProperty);
            set => this.SetValue(IsDataSourceConnectionTypeProperty, value);
        }

        public bool IsCloudConnectionType
        {
            get => this.GetValue<bool>(IsCloudConnectionTypeProperty);
            set => this.SetValue(IsCloudConnectionTypeProperty, value);
        }

        public bool IsCustomConnectionType
        {
            get => this.GetValue<bool>(IsCustomConnectionTypeProperty);
            set => this.SetValue(IsCustomConnectionTypeProperty, value);
        }

        public string WalletLocation
        {
            get => this.GetValue<string>(WalletLocationProperty);
            set => this.SetValue(WalletLocationProperty, value);
        }

        public string TnsAdminLocation
        {
            get => this.GetValue<string>(TnsAdminLocationProperty);
            set => this.SetValue(TnsAdminLocationProperty, value);
        }

        /// <summary>
        /// Exactly one of the four Is...ConnectionType flags ends up true for the four known
        /// values, and the views can bind visibility to them.
        /// </summary>
        public OracleConnectionType SelectedConnectionType
        {
            get => this.GetValue<OracleConnectionType>(SelectedConnectionTypeProperty);
            set
            {
                this.SetValue(SelectedConnectionTypeProperty, value);
                this.IsCustomConnectionType = OracleConnectionType.Custom.Equals(value);
                this.IsBasicConnectionType = OracleConnectionType.Basic.Equals(value);
                this.IsDataSourceConnectionType = OracleConnectionType.DataSource.Equals(value);
                this.IsCloudConnectionType = OracleConnectionType.Cloud.Equals(value);
            }
        }

        public string Url
        {
            get => this.GetValue<string>(UrlProperty);
            set => this.SetValue(UrlProperty, value);
        }

        public string OracleSid
        {
            get => this.GetValue<string>(OracleSidProperty);
            set => this.SetValue(OracleSidProperty, value);
        }

        public string InstanceName
        {
            get => this.GetValue<string>(InstanceNameProperty);
            set => this.SetValue(InstanceNameProperty, value);
        }

        public string CustomConnectString
        {
            get => this.GetValue<string>(CustomConnectStringProperty);
            set => this.SetValue(CustomConnectStringProperty, value);
        }

        public string ConnectionName
        {
            get => this.GetValue<string>(ConnectionNameProperty);
            set => this.SetValue(ConnectionNameProperty, value);
        }

        /// <summary>
        /// Gets or sets the hostname.
        /// </summary>
        /// <value>The hostname.</value>
        public string Hostname
        {
            get => this.GetValue<string>(HostnameProperty);
            set => this.SetValue(HostnameProperty, value);
        }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public string Port
        {
            get => this.GetValue<string>(PortProperty);
            set => this.SetValue(PortProperty, value);
        }

        public bool IsPortEnabled
        {
            get => this.GetValue<bool>(IsPortEnabledProperty);
            set => this.SetValue(IsPortEnabledProperty, value);
        }

        /// <summary>
        /// Gets or sets the ServiceName.
        /// </summary>
        /// <value>The service name.</value>
        public string ServiceName
        {
            get => this.GetValue<string>(ServiceNameProperty);
            set => this.SetValue(ServiceNameProperty, value);
        }

        public bool IsServiceNameEnabled
        {
            get => this.GetValue<bool>(IsServiceNameEnabledProperty);
            set => this.SetValue(IsServiceNameEnabledProperty, value);
        }

        /// <summary>
        /// Gets or sets the data source.
        /// </summary>
        /// <value>The data source.</value>
        public string DataSource
        {
            get => this.GetValue<string>(DataSourceProperty);
            set => this.SetValue(DataSourceProperty, value);
        }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public string Username
        {
            get => this.GetValue<string>(UsernameProperty);
            // The cache is written only in password mode. SelectedAuthentication turns the flag
            // off before putting the Windows account name here, so that name never replaces the
            // cached user name.
            set
            {
                this.SetValue(UsernameProperty, value);
                if (this.IsPasswordAuthentication)
                {
                    this._cachedUsername = Username;
                }
            }
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        /// <value>The password.</value>
        public string Password
        {
            get => this.GetValue<string>(PasswordProperty);
            // Same caching rule as Username: the empty password set for Windows mode never
            // replaces the cached password.
            set
            {
                this.SetValue(PasswordProperty, value);
                if (this.IsPasswordAuthentication)
                {
                    this._cachedPassword = Password;
                }
            }
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        /// <value>The selected authentication.</value>
        public Authentication SelectedAuthentication
        {
            get => this.GetValue<Authentication>(SelectedAuthenticationProperty);
            // Choosing the current value again does nothing. On leaving Password mode the current
            // credentials are cached first, and only then are they replaced by the Windows
            // identity.
            set
            {
                if (!this.SelectedAuthentication.Equals(value))
                {
                    if (Authentication.Password.Equals(this.SelectedAuthentication))
                    {
                        this._cachedUsername = this.Username;
                        this._cachedPassword = this.Password;
                    }

                    this.SetValue(SelectedAuthenticationProperty, value);

                    if (Authentication.Windows.Equals(value))
                    {
                        // The flag must be cleared before Username and Password are assigned;
                        // otherwise their setters would overwrite the cache with the Windows name
                        // and an empty string.
                        this.IsPasswordAuthentication = false;
                        WindowsIdentity identity = WindowsIdentity.GetCurrent();
                        if (identity != null)
                        {
                            this.Username = identity.Name;
                        }

                        this.Password = string.Empty;
                    }
                    else
                    {
                        // The flag is set before the restore, so the restored values are written
                        // back to the cache unchanged.
                        this.IsPasswordAuthentication = true;
                        this.Username = this._cachedUsername;
                        this.Password = this._cachedPassword;
                    }
                }
            }
        }

        public bool IsPasswordAuthentication
        {
            get => this.GetValue<bool>(IsPasswordAuthenticationProperty);
            set => this.SetValue(IsPasswordAuthenticationProperty, value);
        }

        public string DatabaseName
        {
            get => this.GetValue<string>(DatabaseNameProperty);
            set => this.SetValue(DatabaseNameProperty, value);
        }

        public bool IsDatabaseNameEnabled
        {
            get => this.GetValue<bool>(IsDatabaseNameEnabledProperty);
            set => this.SetValue(IsDatabaseNameEnabledProperty, value);
        }

        public bool IsEnabled
        {
            get => this.GetValue<bool>(IsEnabledProperty);
            set => this.SetValue(IsEnabledProperty, value);
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        /// <value>The previous connections.</value>
        public ObservableCollection<OracleConnectionString> PreviousConnections
        {
            get => this.GetValue<ObservableCollection<OracleConnectionString>>(PreviousConnectionsProperty);
            set => this.SetValue(PreviousConnectionsProperty, value);
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        /// <value>The selected connection.</value>
        public OracleConnectionString SelectedConnection
        {
            get => this.GetValue<OracleConnectionString>(SelectedConnectionProperty);
            // value must not be null, because its members are read directly. The authentication is
            // applied before the credentials so the Username and Password setters see the right
            // mode.
            set
            {
                this.SetValue(SelectedConnectionProperty, value);
                this.ConnectionName = value.ConnectionName;
                this.SelectedConnectionType = value.ConnectionType;
                this.Hostname = value.Hostname;
                this.Port = value.Port;
                this.ServiceName = value.ServiceName;
                this.InstanceName = value.InstanceName;
                this.OracleSid = value.OracleSID;
                this.DataSource = value.DataSource;
                this.CustomConnectString = value.CustomConnectionString;
                this.SelectedAuthentication = value.Authentication;
                this.WalletLocation = value.WalletLocation;
                this.TnsAdminLocation = value.TnsAdminLocation;
                // For a Windows connection the stored credentials go only to the caches and the
                // form keeps the Windows account name; switching to Password later brings them
                // back.
                if (Authentication.Windows.Equals(value.Authentication))
                {
                    this._cachedUsername = value.Username;
                    this._cachedPassword = value.Password;
                }
                else
                {
                    this.Username = value.Username;
                    this.Password = value.Password;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether validation is enabled.
        /// </summary>
        /// <value><c>true</c> if [enable validation]; otherwise, <c>false</c>.</value>
        public bool EnableValidation
        {
            // Inverse view of HideValidationResults, which ValidateFields checks first.
            get => !this.HideValidationResults;
            set => this.HideValidationResults = !value;
        }

        /// <summary>
        /// Gets the authentication list.
        /// </summary>
        /// <value>The authentication list.</value>
        public List<Authentication> AuthenticationList { get => this._authenticationList; }

        public List<OracleConnectionType> ConnectionTypeList { get => this._connectionTypeList; }

        public string ApplicatioName { get => this._applicatioName; }

        /// <summary>
        /// Builds the application name as the entry assembly title, a space, and its version.
        /// CreateDatabaseSession passes this name on.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            Assembly assembly = AssemblyHelper.GetEntryAssembly();
            if (assembly != null)
            {
                this._applicatioName = $"{assembly.Title()} {VersionHelper.GetCurrentVersion(assembly)}";
            }
        }

        

        /// <summary>
        /// Each connection type checks only its own fields. Username and Password are required in
        /// Password mode only, Custom included, even though a custom string gets them through its
        /// placeholders.
        /// </summary>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            if (this.HideValidationResults)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(this.ConnectionName))
            {
                validationResults.Add(FieldValidationResult.CreateError(ConnectionNameProperty, "Connection Name is required"));
            }

            if (OracleConnectionType.Basic.Equals(this.SelectedConnectionType))
            {
                if (string.IsNullOrWhiteSpace(this.Hostname))
                {
                    validationResults.Add(FieldValidationResult.CreateError(HostnameProperty, "Hostname is required"));
                }

                if (string.IsNullOrWhiteSpace(this.Port))
                {
                    validationResults.Add(FieldValidationResult.CreateError(PortProperty, "Port is required"));
                }
            }

            if (OracleConnectionType.DataSource.Equals(this.SelectedConnectionType))
            {
                if (string.IsNullOrWhiteSpace(this.DataSource))
                {
                    validationResults.Add(FieldValidationResult.CreateError(DataSourceProperty, "Data Source is required"));
                }
            }

            if (OracleConnectionType.Custom.Equals(this.SelectedConnectionType))
            {
                if (string.IsNullOrWhiteSpace(this.CustomConnectString))
                {
                    validationResults.Add(FieldValidationResult.CreateError(CustomConnectStringProperty, "Custom String is required"));
                }
            }

            if (Authentication.Password.Equals(this.SelectedAuthentication))
            {
                if (string.IsNullOrWhiteSpace(this.Username))
                {
                    validationResults.Add(FieldValidationResult.CreateError(UsernameProperty, "Username is required"));
                }

                if (string.IsNullOrWhiteSpace(this.Password))
                {
                    validationResults.Add(FieldValidationResult.CreateError(PasswordProperty, "Password is required"));
                }
            }
        }

        /// <summary>
        /// In Password mode the cached credentials are copied back into the properties first, so
        /// the connection string uses the last values typed in password mode.
        /// </summary>
        public IDatabaseSession CreateDatabaseSession()
        {
            if (Authentication.Password.Equals(this.SelectedAuthentication))
            {
                this.Username = this._cachedUsername;
                this.Password = this._cachedPassword;
            }
            var cstr = CreateConnectionString();

            // The string is parsed by the Oracle managed provider's builder, so wallet and TNS
            // admin folders can be set as typed properties rather than spliced into the text.
            var builder = new global::Oracle.ManagedDataAccess.Client.OracleConnectionStringBuilder(cstr);
            
            if(!string.IsNullOrEmpty(WalletLocation)){
                builder.WalletLocation = WalletLocation;
                // setting wallet also sets tnsAdm so only if wallet is set we must also set tnsadmin to the wallet location if it was not specified
                if(string.IsNullOrEmpty(TnsAdminLocation) && Directory.GetFiles(WalletLocation,"*.ora").Length > 0){
                    builder.TnsAdmin = WalletLocation;
                }
            }
            
            // Runs after the wallet step, so an explicit TnsAdminLocation always wins over the
            // wallet folder.
            if(!string.IsNullOrEmpty(TnsAdminLocation)){
                builder.TnsAdmin = TnsAdminLocation;
            }
            
            return new OracleDatabaseSession(builder,ConnectionName,ApplicatioName);
        }

        /// <summary>
        /// The result is the ConnectionString property of OracleConnectionString built from the
        /// current fields. The constructor assigns that same property from stored values before
        /// reading the fields back. The password is included whatever the authentication mode.
        /// </summary>
        public string GetEncryptedConnectionString()
        {
            var oraCon = new OracleConnectionString();
            oraCon.ConnectionName = ConnectionName;
            oraCon.Authentication = SelectedAuthentication;
            oraCon.ConnectionType = SelectedConnectionType;
            oraCon.TnsAdminLocation = TnsAdminLocation;
            oraCon.WalletLocation = WalletLocation;
            oraCon.DataSource = DataSource;
            oraCon.Hostname = Hostname;
            oraCon.InstanceName = InstanceName;
            oraCon.OracleSID = OracleSid;
            oraCon.Password = Password;
            oraCon.Port = Port;
            oraCon.ServiceName = ServiceName;
            oraCon.Username = Username;
            oraCon.CustomConnectionString = CustomConnectString;
            return oraCon.ConnectionString;
        }

        /// <summary>
        /// The credentials part is built first and shared by the Basic and DataSource forms. When
        /// the authentication is neither Password nor Windows it stays empty. Custom does not use
        /// it.
        /// </summary>
        private string CreateConnectionString()
        {
            string credentialsString = string.Empty;
            if (Authentication.Password.Equals(this.SelectedAuthentication))
            {
                credentialsString = string.Format(PasswordCredentialsString, EscapeValue(Username), EscapeValue(Password));
            }
            else if (Authentication.Windows.Equals(this.SelectedAuthentication))
            {
                credentialsString = WindowsCredentialsString;
            }

            if (OracleConnectionType.Basic.Equals(this.SelectedConnectionType))
            {
                // Example: host "dbhost", port "1521", service "orcl", other clauses blank, user
                // "u", password "p" gives Data
                // Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=dbhost)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=orcl)));User
                // Id=u;Password=p;
                var cstr = string.Format(
                    BasicConnectionString,
                    this.Hostname,
                    this.Port,
                    string.IsNullOrWhiteSpace(this.ServiceName) ? string.Empty : string.Format("(SERVICE_NAME={0})", this.ServiceName),
                    string.IsNullOrWhiteSpace(this.InstanceName) ? string.Empty :string.Format("(INSTANCE_NAME={0})", this.InstanceName),
                    string.IsNullOrWhiteSpace(this.OracleSid) ? string.Empty : string.Format("(SID={0})", this.OracleSid),
                    credentialsString
                    );
               
                return  cstr;
            }

            if (OracleConnectionType.DataSource.Equals(this.SelectedConnectionType))
            {
                return string.Format(DataSourceConnectionString, this.DataSource, credentialsString);
            }

            if (OracleConnectionType.Custom.Equals(this.SelectedConnectionType))
            {
                // The custom text itself is the format string: {0} receives Username and {1}
                // Password, both unescaped. Literal braces must be doubled, and any index above 1
                // makes string.Format throw FormatException.
                return string.Format(this.CustomConnectString, this.Username, this.Password);
            }

            // Reached for Cloud and for any other value not handled above.
            throw new DatabaseConnectionException("Unknown connection type");
        }

        /// <summary>
        /// DbConnectionStringBuilder serialises the single pair as "v=" followed by the value,
        /// quoted when needed, and Substring(2) removes the "v=" prefix. For example, a;b becomes
        /// "a;b" with the quotes kept, so the provider reads the semicolon as part of the value.
        /// </summary>
        private static string EscapeValue(string value)
        {
            var builder = new DbConnectionStringBuilder();
            builder["v"] = value ?? string.Empty;
            return builder.ConnectionString.Substring(2);
        }
    }
}
