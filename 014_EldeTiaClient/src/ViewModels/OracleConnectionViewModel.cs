/*
 * Backs a form for entering or picking an Oracle connection and turns it into a database session.
 * The constructor fills the type and authentication choices and loads the saved Oracle
 * connections, newest first. It selects the one used last, whose setter copies its fields into the
 * form. The connection type and authentication setters keep the visibility flags and the cached
 * password credentials in step, and validation rules only check the fields of the active type.
 * CreateDatabaseSession builds a connection string from the form, adds wallet and TNS admin
 * folders through OracleConnectionStringBuilder, and returns an OracleDatabaseSession.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Foundation.Base;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Oracle;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Oracle Connection View Model
/// </summary>
public class OracleConnectionViewModel : ViewModelBase, IDatabaseConnectionModel, IConnection
{
	#region Fields

	private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
	private readonly IDatabaseService _databaseService;
	private readonly IWorkspaceUserSettingsService? _workspaceUserSettingsService;
	/// <summary>
	/// Template for the basic type: {0} host, {1} port, {2} to {4} optional SERVICE_NAME,
	/// INSTANCE_NAME and SID clauses (empty when blank), and {5} the credentials segment from one
	/// of the two strings below.
	/// </summary>
	private static readonly string BasicConnectionString = "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA={2}{3}{4}));{5}";
	private static readonly string DataSourceConnectionString = "Data Source={0};{1}";
	private static readonly string PasswordCredentialsString = "User Id={0};Password={1};";
	/// <summary>
	/// Used as the whole credentials segment when Windows authentication is selected; no password
	/// is added.
	/// </summary>
	private static readonly string WindowsCredentialsString = "User Id=/;";
	private bool _isBasicConnectionType;
	private bool _isDataSourceConnectionType;
	private bool _isCloudConnectionType;
	private bool _isCustomConnectionType;
	private string? _walletLocation;
	private string? _tnsAdminLocation;
	private OracleConnectionType _selectedConnectionType;
	private string? _url;
	private string? _oracleSid;
	private string? _instanceName;
	private string? _customConnectString;
	private string? _connectionName;
	private string? _hostname;
	private string? _port;
	private bool _isPortEnabled;
	private string? _serviceName;
	private bool _isServiceNameEnabled;
	private string? _dataSource;
	private string? _username;
	private string? _password;
	private Authentication _selectedAuthentication;
	private bool _isPasswordAuthentication;
	private string? _databaseName;
	private bool _isDatabaseNameEnabled;
	private bool _isEnabled;
	private ObservableCollection<OracleConnectionString>? _previousConnections;
	private OracleConnectionString? _selectedConnection;
	/// <summary>
	/// Stays empty except on Windows, where the constructor sets it; it is shown as the username
	/// while Windows authentication is active.
	/// </summary>
	private string _identityName = string.Empty;
	/// <summary>
	/// These two hold the password-authentication username and password while Windows
	/// authentication shows the identity name, so switching back restores what was typed or loaded.
	/// </summary>
	private string? _cachedUsername = string.Empty;
	private string? _cachedPassword = string.Empty;

	#endregion Fields

	#region Constructors

	/// <summary>
	/// Initializes a new instance of the <see cref="OracleConnectionViewModel"/> class.
	/// </summary>
	/// <param name="databaseService">The database service.</param>
	public OracleConnectionViewModel(IDatabaseService databaseService)
		: this(databaseService, null) { }

	/// <summary>
	/// Initializes a new instance of the <see cref="OracleConnectionViewModel"/> class.
	/// </summary>
	/// <param name="databaseService">The database service.</param>
	/// <param name="workspaceUserSettingsService">The workspace user settings service.</param>
	public OracleConnectionViewModel(IDatabaseService databaseService,
	                                 IWorkspaceUserSettingsService? workspaceUserSettingsService)
	{
		_databaseService = databaseService;
		_workspaceUserSettingsService = workspaceUserSettingsService;
		// WindowsIdentity is only available on Windows, so other platforms keep an empty identity
		// name.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			_identityName = WindowsIdentity.GetCurrent().Name;
		}
		ConnectionTypeList.Add(OracleConnectionType.BasicConnectionString);
		ConnectionTypeList.Add(OracleConnectionType.DataSourceConnectionString);
		ConnectionTypeList.Add(OracleConnectionType.CustomConnectString);
		// Goes through the setter so the matching Is...ConnectionType flag is raised from the
		// start.
		SelectedConnectionType = ConnectionTypeList[0];
		PreviousConnections = [];
		// Default port; a saved connection selected below overwrites it.
		Port = "1521";
		AuthenticationList.Add(Authentication.Password);
		AuthenticationList.Add(Authentication.Windows);
		SelectedAuthentication = AuthenticationList[0];
		var instanceDbSettings = databaseService.DatabaseSettings;
		var vendorSettings =
			instanceDbSettings.DatabaseVendorSettings.FirstOrDefault(x => DatabaseVendor.Oracle.Equals(x.DatabaseVendor));
		// Saved connections are listed newest first by LastUsed. The selection is the entry whose
		// key matches the first last-connection entry, otherwise the newest. For example, saved A
		// (older) and B (newer) with last key A give the list [B, A] with A selected.
		if (instanceDbSettings.LastDatabaseConnections != null)
		{
			var lastConnections = instanceDbSettings.LastDatabaseConnections.FirstOrDefault();
			if (vendorSettings != null)
			{
				OracleConnectionString? lastUsedConnection = null;
				foreach (var pc in vendorSettings.DatabaseConnections.OrderByDescending(o => o.LastUsed))
				{
					var oracleConnectionString = new OracleConnectionString
					{
						ConnectionString = pc.Value
					};
					PreviousConnections.Add(oracleConnectionString);
					// The null check keeps the first match if several saved entries share the key.
					if (lastUsedConnection == null && lastConnections != null && lastConnections.Key.Equals(pc.Key))
					{
						lastUsedConnection = oracleConnectionString;
					}
				}
				// Assigning here runs the SelectedConnection setter, which fills every form field
				// from the chosen entry.
				SelectedConnection = lastUsedConnection ?? PreviousConnections.FirstOrDefault();
			}
		}
		SelectWalletLocationCommand = ReactiveCommand.CreateFromTask(SelectWalletLocationCommandExecute);
		SelectTnsAdminCommand = ReactiveCommand.CreateFromTask(SelectTnsAdminLocationCommandExecute);
		// Only SelectedConnection changes are observed, so the delete command's enabled state is
		// re-evaluated when the selection changes, not when the list changes on its own.
		var isOracleConnectionStringSelected = this.WhenAnyValue(x => x.SelectedConnection, (OracleConnectionString? sc) => sc != null
			&& PreviousConnections.Count > 0);
		DeleteConnectionCommand = ReactiveCommand.Create(DeleteSelectedConnection, isOracleConnectionStringSelected);
		// Each type- or authentication-specific rule below returns true while its type or mode is
		// inactive, so hidden fields never block validation.
		this.ValidationRule(vm => vm.ConnectionName,
			connectionName => !string.IsNullOrWhiteSpace(connectionName),
			"Connection Name is required.");
		this.ValidationRule(vm => vm.Hostname,
			this.WhenAnyValue(x => x.IsBasicConnectionType, x => x.Hostname,
						(isBasicConnectionType, hostname) =>
						{
							if (!isBasicConnectionType)
							{
								return true;
							}
							return !string.IsNullOrWhiteSpace(hostname);
						}),
			"Hostname is required.");
		this.ValidationRule(vm => vm.Port,
			this.WhenAnyValue(x => x.IsBasicConnectionType, x => x.Port,
						(isBasicConnectionType, port) =>
						{
							if (!isBasicConnectionType)
							{
								return true;
							}
							return !string.IsNullOrWhiteSpace(port);
						}),
			"Port is required.");
		// Second rule on Port: it must parse as an integer after trimming, so " 1521 " passes and
		// "15a1" fails.
		this.ValidationRule(vm => vm.Port,
			this.WhenAnyValue(x => x.IsBasicConnectionType, x => x.Port,
						(isBasicConnectionType, port) =>
						{
							if (!isBasicConnectionType)
							{
								return true;
							}
							return !string.IsNullOrWhiteSpace(port) && Int32.TryParse(port.Trim(), out _);
						}),
			"Port is not numeric.");
		this.ValidationRule(vm => vm.DataSource,
			this.WhenAnyValue(x => x.IsDataSourceConnectionType, x => x.DataSource,
						(isDataSourceConnectionType, dataSource) =>
						{
							if (!isDataSourceConnectionType)
							{
								return true;
							}
							return !string.IsNullOrWhiteSpace(dataSource);
						}),
			"Data Source is required.");
		this.ValidationRule(vm => vm.CustomConnectString,
			this.WhenAnyValue(x => x.IsCustomConnectionType, x => x.CustomConnectString,
						(isCustomConnectionType, customConnectString) =>
						{
							if (!isCustomConnectionType)
							{
								return true;
							}
							return !string.IsNullOrWhiteSpace(customConnectString);
						}),
			"Custom String is required.");
		// Username and password are only required under password authentication; Windows
		// authentication fills the username itself.
		this.ValidationRule(vm => vm.Username,
			this.WhenAnyValue(x => x.IsPasswordAuthentication, x => x.Username,
						(isPasswordAuthentication, username) =>
						{
							if (!isPasswordAuthentication)
							{
								return true;
							}
							return !string.IsNullOrWhiteSpace(username);
						}),
			"Username is required.");
		this.ValidationRule(vm => vm.Password,
			this.WhenAnyValue(x => x.IsPasswordAuthentication, x => x.Password,
						(isPasswordAuthentication, password) =>
						{
							if (!isPasswordAuthentication)
							{
								return true;
							}
							return !string.IsNullOrWhiteSpace(password);
						}),
			"Password is required.");
	}

	#endregion Constructors

	#region Properties

	/// <summary>
	/// Is basic connection type enabled.
	/// </summary>
	public bool IsBasicConnectionType
	{
		get => _isBasicConnectionType;
		set => this.RaiseAndSetIfChanged(ref _isBasicConnectionType, value);
	}

	/// <summary>
	/// Is data source connection type enabled.
	/// </summary>
	public bool IsDataSourceConnectionType
	{
		get => _isDataSourceConnectionType;
		set => this.RaiseAndSetIfChanged(ref _isDataSourceConnectionType, value);
	}

	public bool IsCloudConnectionType
	{
		get => _isCloudConnectionType;
		set => this.RaiseAndSetIfChanged(ref _isCloudConnectionType, value);
	}

	public bool IsCustomConnectionType
	{
		get => _isCustomConnectionType;
		set => this.RaiseAndSetIfChanged(ref _isCustomConnectionType, value);
	}

	public string? WalletLocation
	{
		get => _walletLocation;
		set => this.RaiseAndSetIfChanged(ref _walletLocation, value);
	}

	public string? TnsAdminLocation
	{
		get => _tnsAdminLocation;
		set => this.RaiseAndSetIfChanged(ref _tnsAdminLocation, value);
	}

	/// <summary>
	/// Gets or sets the selected connection type.
	/// </summary>
	public OracleConnectionType SelectedConnectionType
	{
		get => _selectedConnectionType;
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedConnectionType, value);
			// Each flag tests its own type, so the view shows only the fields of the selected
			// connection type.
			IsCustomConnectionType = OracleConnectionType.CustomConnectString.Equals(value);
			IsBasicConnectionType = OracleConnectionType.BasicConnectionString.Equals(value);
			IsDataSourceConnectionType = OracleConnectionType.DataSourceConnectionString.Equals(value);
			IsCloudConnectionType = OracleConnectionType.CloudShell.Equals(value);
		}
	}

	/// <summary>
	/// Gets or sets the connection URL.
	/// </summary>
	public string? Url
	{
		get => _url;
		set => this.RaiseAndSetIfChanged(ref _url, value);
	}

	public string? OracleSid
	{
		get => _oracleSid;
		set => this.RaiseAndSetIfChanged(ref _oracleSid, value);
	}

	public string? InstanceName
	{
		get => _instanceName;
		set => this.RaiseAndSetIfChanged(ref _instanceName, value);
	}

	public string? CustomConnectString
	{
		get => _customConnectString;
		set => this.RaiseAndSetIfChanged(ref _customConnectString, value);
	}

	/// <summary>
	/// Gets or sets the connection name.
	/// </summary>
	public string? ConnectionName
	{
		get => _connectionName;
		set => this.RaiseAndSetIfChanged(ref _connectionName, value);
	}

	/// <summary>
	/// Gets or sets the hostname.
	/// </summary>
	public string? Hostname
	{
		get => _hostname;
		set => this.RaiseAndSetIfChanged(ref _hostname, value);
	}

	/// <summary>
	/// Gets or sets the port number.
	/// </summary>
	public string? Port
	{
		get => _port;
		set => this.RaiseAndSetIfChanged(ref _port, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the port is enabled.
	/// </summary>
	public bool IsPortEnabled
	{
		get => _isPortEnabled;
		set => this.RaiseAndSetIfChanged(ref _isPortEnabled, value);
	}

	/// <summary>
	/// Gets or sets the service name.
	/// </summary>
	public string? ServiceName
	{
		get => _serviceName;
		set => this.RaiseAndSetIfChanged(ref _serviceName, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the service name is enabled.
	/// </summary>
	public bool IsServiceNameEnabled
	{
		get => _isServiceNameEnabled;
		set => this.RaiseAndSetIfChanged(ref _isServiceNameEnabled, value);
	}

	public string? DataSource
	{
		get => _dataSource;
		set => this.RaiseAndSetIfChanged(ref _dataSource, value);
	}

	/// <summary>
	/// Gets or sets the username.
	/// </summary>
	public string? Username
	{
		get => _username;
		set
		{
			// While password authentication is active, every edit is mirrored into the cache,
			// which CreateDatabaseSession later copies back.
			this.RaiseAndSetIfChanged(ref _username, value);
			if (IsPasswordAuthentication)
			{
				_cachedUsername = Username;
			}
		}
	}

	/// <summary>
	/// Gets or sets the password.
	/// </summary>
	public string? Password
	{
		get => _password;
		set
		{
			this.RaiseAndSetIfChanged(ref _password, value);
			if (IsPasswordAuthentication)
			{
				_cachedPassword = Password;
			}
		}
	}

	/// <summary>
	/// Gets or sets the selected authentication.
	/// </summary>
	public Authentication SelectedAuthentication
	{
		get => _selectedAuthentication;
		set
		{
			// The order matters. Password credentials are cached before the switch.
			// IsPasswordAuthentication is then changed before Username and Password are set.
			// Because of that, the identity name and empty password written in Windows mode do not
			// reach the cache.
			if (!SelectedAuthentication.Equals(value))
			{
				// save the credentials for restore
				if (Authentication.Password.Equals(SelectedAuthentication))
				{
					_cachedUsername = Username;
					_cachedPassword = Password;
				}
				this.RaiseAndSetIfChanged(ref _selectedAuthentication, value);
				if (Authentication.Windows.Equals(value))
				{
					IsPasswordAuthentication = false;
					// Shows the Windows identity (empty off Windows) in place of the cached
					// username.
					Username = _identityName;
					Password = string.Empty;
				}
				else
				{
					IsPasswordAuthentication = true;
					// Restores the credentials saved when leaving password mode; the Username and
					// Password setters write the same values back into the cache.
					Username = _cachedUsername;
					Password = _cachedPassword;
				}
			}
		}
	}

	/// <summary>
	/// Gets or sets a value indicating whether the password authentication is enabled.
	/// </summary>
	public bool IsPasswordAuthentication
	{
		get => _isPasswordAuthentication;
		set => this.RaiseAndSetIfChanged(ref _isPasswordAuthentication, value);
	}

	/// <summary>
	/// Gets or sets the database name.
	/// </summary>
	public string? DatabaseName
	{
		get => _databaseName;
		set => this.RaiseAndSetIfChanged(ref _databaseName, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the database name is enabled.
	/// </summary>
	public bool IsDatabaseNameEnabled
	{
		get => _isDatabaseNameEnabled;
		set => this.RaiseAndSetIfChanged(ref _isDatabaseNameEnabled, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the connection is enabled.
	/// </summary>
	public bool IsEnabled
	{
		get => _isEnabled;
		set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
	}

	/// <summary>
	/// Gets the connection type list.
	/// </summary>
	public List<OracleConnectionType> ConnectionTypeList { get; } = [];

	/// <summary>
	/// Gets or sets the previous connections.
	/// </summary>
	public ObservableCollection<OracleConnectionString>? PreviousConnections
	{
		get => _previousConnections;
		set => this.RaiseAndSetIfChanged(ref _previousConnections, value);
	}

	public OracleConnectionString? SelectedConnection
	{
		get => _selectedConnection;
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedConnection, value);
			// A null selection, such as after a delete, leaves the form fields as they were.
			if (value == null)
			{
				return;
			}
			ConnectionName = value.ConnectionName;
			SelectedConnectionType = value.ConnectionType;
			Hostname = value.Hostname;
			Port = value.Port;
			ServiceName = value.ServiceName;
			InstanceName = value.InstanceName;
			OracleSid = value.OracleSID;
			DataSource = value.DataSource;
			CustomConnectString = value.CustomConnectionString;
			// Authentication is set before the credentials so the cache logic in the
			// SelectedAuthentication and Username/Password setters uses the saved entry's mode.
			SelectedAuthentication = value.Authentication;
			WalletLocation = value.WalletLocation;
			TnsAdminLocation = value.TnsAdminLocation;
			// For Windows entries the stored credentials only go into the cache, so the form keeps
			// showing the identity name; for password entries the setters show and cache them.
			if (Authentication.Windows.Equals(value.Authentication))
			{
				_cachedUsername = value.Username;
				_cachedPassword = value.Password;
			}
			else
			{
				Username = value.Username;
				Password = value.Password;
			}
		}
	}

	/// <summary>
	/// Passed to OracleDatabaseSession as the application name of each session.
	/// </summary>
	public static string ApplicationName => "EldeTia " + Globals.Version;

	/// <summary>
	/// Gets the authentication list.
	/// </summary>
	public List<Authentication> AuthenticationList { get; } = [];

	/// <summary>
	/// Gets the select wallet location command.
	/// </summary>
	public ReactiveCommand<Unit, Unit> SelectWalletLocationCommand { get; }

	/// <summary>
	/// Gets the select tns admin command.
	/// </summary>
	public ReactiveCommand<Unit, Unit> SelectTnsAdminCommand { get; }

	/// <summary>
	/// Gets the delete connection command.
	/// </summary>
	public ReactiveCommand<Unit, Unit> DeleteConnectionCommand { get; }

	#endregion Properties

	#region Methods

	private async Task SelectWalletLocationCommandExecute()
	{
		var result = await OpenFolderDialogExecute("Wallet");
		if (!string.IsNullOrEmpty(result))
		{
			WalletLocation = result;
		}
	}

	private async Task SelectTnsAdminLocationCommandExecute()
	{
		var result = await OpenFolderDialogExecute("TnsAdmin");
		if (!string.IsNullOrEmpty(result))
		{
			TnsAdminLocation = result;
		}
	}

	/// <summary>
	/// Returns an empty string when there is no classic desktop main window, the picker is
	/// cancelled, or the folder has no local path; the two callers then leave their location
	/// unchanged.
	/// </summary>
	private async Task<string> OpenFolderDialogExecute(string targetName)
	{
		if (WindowHelper.Instance.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime mainDesktop ||
			mainDesktop.MainWindow == null)
		{
			_logger.LogError("ApplicationLifetime MainWindow is null, cannot open folder dialog");
			return string.Empty;
		}
		var storageProvider = mainDesktop.MainWindow.StorageProvider;
		var options = new FolderPickerOpenOptions
		{
			Title = "Select " + targetName + " Folder",
			AllowMultiple = false
		};

		var result = await storageProvider.OpenFolderPickerAsync(options);

		if (result.Count > 0)
		{
			var folderPath = result[0].TryGetLocalPath();
			if (folderPath is not null)
			{
				return folderPath;
			}
		}
		return string.Empty;
	}

	public IDatabaseSession CreateDatabaseSession()
	{
		// Copies the cached password credentials back into the fields before they are read by
		// CreateConnectionString.
		if (Authentication.Password.Equals(SelectedAuthentication))
		{
			Username = _cachedUsername;
			Password = _cachedPassword;
		}
		var connectionStringBuilder = new OracleConnectionStringBuilder(CreateConnectionString());
		// If a wallet is set but no TNS admin folder, the wallet folder also becomes TnsAdmin when
		// it holds any *.ora file. Directory.GetFiles throws if the wallet folder does not exist.
		if (!string.IsNullOrEmpty(WalletLocation))
		{
			connectionStringBuilder.WalletLocation = WalletLocation;
			if (string.IsNullOrEmpty(TnsAdminLocation))
			{
				// Check if files exist in wallet folder or use wallet location
				var files = Directory.GetFiles(WalletLocation, "*.ora");
				if (files.Length > 0)
				{
					connectionStringBuilder.TnsAdmin = WalletLocation;
				}
			}
		}
		// An explicit TNS admin folder is applied last, so it replaces any TnsAdmin taken from the
		// wallet folder.
		if (!string.IsNullOrEmpty(TnsAdminLocation))
		{
			connectionStringBuilder.TnsAdmin = TnsAdminLocation;
		}
		// Relies on ConnectionName having been filled, which the first validation rule requires.
		return new OracleDatabaseSession(connectionStringBuilder, ConnectionName!, ApplicationName);
	}

	private string CreateConnectionString()
	{
		// Remains empty if the authentication is neither Password nor Windows.
		string authMethod = string.Empty;
		if (Authentication.Password.Equals(SelectedAuthentication))
		{
			// Username and password pass through EscapeValue before being placed into the
			// template.
			authMethod = string.Format(PasswordCredentialsString, Services.DatabaseSessionFactory.EscapeValue(Username), Services.DatabaseSessionFactory.EscapeValue(Password));
		}
		else if (Authentication.Windows.Equals(SelectedAuthentication))
		{
			authMethod = WindowsCredentialsString;
		}
		if (OracleConnectionType.BasicConnectionString.Equals(SelectedConnectionType))
		{
			// With host db1, port 1521, service ORCL and no instance or SID, the result is "Data
			// Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=ORCL)));"
			// followed by the credentials segment.
			return string.Format(BasicConnectionString,
				Hostname,
				Port,
				string.IsNullOrWhiteSpace(ServiceName) ? string.Empty : "(SERVICE_NAME=" + ServiceName + ")",
				string.IsNullOrWhiteSpace(InstanceName) ? string.Empty : "(INSTANCE_NAME=" + InstanceName + ")",
				string.IsNullOrWhiteSpace(OracleSid) ? string.Empty : "(SID=" + OracleSid + ")",
				authMethod);
		}
		else if (OracleConnectionType.DataSourceConnectionString.Equals(SelectedConnectionType))
		{
			// With DataSource "mydb" and Windows authentication this gives "Data Source=mydb;User
			// Id=/;".
			return string.Format(DataSourceConnectionString,
				DataSource,
				authMethod);
		}
		else if (OracleConnectionType.CustomConnectString.Equals(SelectedConnectionType))
		{
			// The custom string is itself the format, with {0} taking the raw username and {1} the
			// raw password; the credentials segment is not used. Any other braces in it make
			// string.Format throw a FormatException.
			return string.Format(CustomConnectString!,
				Username,
				Password);
		}
		// Reached by any type not handled above, such as CloudShell.
		throw new DatabaseConnectionException("Unknown connection type");
	}

	/// <summary>
	/// Copies the current form values into an OracleConnectionString and returns its
	/// ConnectionString property. Under Windows authentication it stores the displayed identity
	/// name and an empty password, not the cached credentials.
	/// </summary>
	public string GetEncryptedConnectionString()
	{
		var connectionString = new OracleConnectionString
		{
			ConnectionName = ConnectionName,
			Authentication = SelectedAuthentication,
			ConnectionType = SelectedConnectionType,
			TnsAdminLocation = TnsAdminLocation,
			WalletLocation = WalletLocation,
			DataSource = DataSource,
			Hostname = Hostname,
			InstanceName = InstanceName,
			OracleSID = OracleSid,
			Password = Password,
			Port = Port,
			ServiceName = ServiceName,
			Username = Username,
			CustomConnectionString = CustomConnectString,
		};
		return connectionString.ConnectionString;
	}

	private void DeleteSelectedConnection()
	{
		// The name is read before the helper runs, because the helper can replace
		// SelectedConnection through the callback.
		var name = SelectedConnection?.ConnectionName;
		ConnectionViewModelHelper.DeleteSelectedConnection(
			PreviousConnections!,
			SelectedConnection!,
			c => SelectedConnection = c
		);
		// Without a name there is no saved entry to match, so only the in-memory list is changed.
		if (string.IsNullOrEmpty(name))
		{
			return;
		}
		ConnectionViewModelHelper.DeleteSavedConnection(
			_databaseService,
			_workspaceUserSettingsService,
			DatabaseVendor.Oracle,
			name);
	}

	#endregion Methods
}
