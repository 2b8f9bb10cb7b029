/*
 * Edits a SQL Server connection for the dialog: server, database, connection name, certificate
 * trust and either password or Windows authentication. The constructor fills PreviousConnections
 * from the saved Microsoft connections, preselects one, builds the delete command and registers
 * the validation rules. Choosing a saved entry copies its fields into the editable properties. The
 * authentication setter swaps between typed credentials and the current Windows identity, while a
 * private cache keeps the typed pair. CreateDatabaseSession and GetEncryptedConnectionString turn
 * the current fields into a session or a stored string, and deletion removes an entry from the
 * list and from saved settings.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using EldeTia.Client;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Common;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.SqlServer;

namespace EldeTia.Client.ViewModels;

public class MicrosoftConnectionViewModel : ViewModelBase, IDatabaseConnectionModel, IConnection
{
    private readonly IDatabaseService _databaseService;
    private readonly IWorkspaceUserSettingsService? _workspaceUserSettingsService;
    /// <summary>
    /// Stays empty unless the process runs on Windows, where the constructor fills it with the
    /// current account name shown as Username under Windows authentication.
    /// </summary>
    private readonly string _identityName = string.Empty;

    private string _connectionName;
    private bool _trustServerCertificate;
    private string _username;
    private string _password;
    private Authentication _selectedAuthentication;
    private string _dataSource;
    private bool _isPasswordAuthentication;
    private string _databaseName;
    private bool _isDatabaseNameEnabled;
    private bool _isEnabled;

    private ObservableCollection<MicrosoftConnectionString> _previousConnections;
    private MicrosoftConnectionString? _selectedConnection;

    /// <summary>
    /// Name the user gave this connection.
    /// </summary>
    public string ConnectionName
    {
        get => _connectionName;
        set => this.RaiseAndSetIfChanged(ref _connectionName, value);
    }

    public bool TrustServerCertificate
    {
        get => _trustServerCertificate;
        set => this.RaiseAndSetIfChanged(ref _trustServerCertificate, value);
    }

    public string Username
    {
        get => _username;
        set
        {
            this.RaiseAndSetIfChanged(ref _username, value);

            // Only password-mode values reach the cache, so the identity name and empty password
            // written under Windows authentication never overwrite the typed credentials.
            if (IsPasswordAuthentication)
                _cachedUsername = Username;
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            this.RaiseAndSetIfChanged(ref _password, value);

            if (IsPasswordAuthentication)
                _cachedPassword = Password;
        }
    }

    public Authentication SelectedAuthentication
    {
        get => _selectedAuthentication;
        set
        {
            // Reassigning the current method does nothing, so the cache and the visible fields are
            // left alone.
            if (!SelectedAuthentication.Equals(value))
            {
                // Leaving password mode saves the typed pair first, because the Windows branch
                // below overwrites Username and Password.
                if (Authentication.Password.Equals(SelectedAuthentication))
                {
                    _cachedUsername = Username;
                    _cachedPassword = Password;
                }

                this.RaiseAndSetIfChanged(ref _selectedAuthentication, value);

                // IsPasswordAuthentication is changed before Username and Password so their
                // setters see the new mode: false here keeps the cache untouched, and true in the
                // other branch re-caches the restored values.
                if (Authentication.Windows.Equals(value))
                {
                    IsPasswordAuthentication = false;
                    Username = _identityName;
                    Password = string.Empty;
                }
                else
                {
                    IsPasswordAuthentication = true;
                    Username = _cachedUsername;
                    Password = _cachedPassword;
                }
            }
        }
    }

    public string DataSource
    {
        get => _dataSource;
        set => this.RaiseAndSetIfChanged(ref _dataSource, value);
    }

    public bool IsPasswordAuthentication
    {
        get => _isPasswordAuthentication;
        set => this.RaiseAndSetIfChanged(ref _isPasswordAuthentication, value);
    }

    public string DatabaseName
    {
        get => _databaseName;
        set => this.RaiseAndSetIfChanged(ref _databaseName, value);
    }

    public bool IsDatabaseNameEnabled
    {
        get => _isDatabaseNameEnabled;
        set => this.RaiseAndSetIfChanged(ref _isDatabaseNameEnabled, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
    }

    /// <summary>
    /// Drives the saved-connections ComboBox in the dialog.
    /// </summary>
    public ObservableCollection<MicrosoftConnectionString> PreviousConnections
    {
        get => _previousConnections;
        set => this.RaiseAndSetIfChanged(ref _previousConnections, value);
    }

    public MicrosoftConnectionString? SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedConnection, value);

            if (value != null)
            {
                // Authentication is applied before the credentials because switching to Windows
                // replaces Username and Password. For example, picking a saved Windows entry while
                // in password mode first caches the typed pair, and then the branch below replaces
                // that cache with the entry's own stored username and password.
                DataSource = value.DataSourceName;
                DatabaseName = value.DatabaseName;
                SelectedAuthentication = value.Authentication;
                ConnectionName = value.ConnectionName;
                TrustServerCertificate = value.TrustServerCertificate;

                // Account for authentication change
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
    }

    /// <summary>
    /// Passed to every session as its application name, combining the product name with the running
    /// version.
    /// </summary>
    public static string ApplicationName => $"EldeTia {Globals.Version}";

    public List<Authentication> AuthenticationList { get; } = [];

    // Cache username and password between authentication types
    private string _cachedUsername = string.Empty;
    /// <summary>
    /// Keeps the last password-mode username and password while Windows authentication is shown, so
    /// switching back restores them and CreateDatabaseSession can still read them.
    /// </summary>
    private string _cachedPassword = string.Empty;

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DeleteConnectionCommand { get; }

    /// <summary>
    /// Creates the model without a workspace settings service.
    /// </summary>
    public MicrosoftConnectionViewModel(IDatabaseService databaseService)
        : this(databaseService, null)
    {
    }

    public MicrosoftConnectionViewModel(
        IDatabaseService databaseService,
        IWorkspaceUserSettingsService? workspaceUserSettingsService)
    {
        _databaseService = databaseService;
        _workspaceUserSettingsService = workspaceUserSettingsService;

        // WindowsIdentity is only queried on Windows, so on other systems the identity name stays
        // empty.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            _identityName = WindowsIdentity.GetCurrent().Name;

        AuthenticationList.Add(Authentication.Password);
        AuthenticationList.Add(Authentication.Windows);
        // The setter's switching logic runs only if Password differs from the field's default
        // value.
        SelectedAuthentication = AuthenticationList[0];

        PreviousConnections = [];

        var settings = databaseService.DatabaseSettings;
        // Only the first settings entry for the Microsoft vendor is read. If none exists, or
        // LastDatabaseConnections is null, the list stays empty and nothing is preselected.
        var vendorSettings = settings.DatabaseVendorSettings.FirstOrDefault(x => DatabaseVendor.Microsoft.Equals(x.DatabaseVendor));
        if (settings.LastDatabaseConnections != null)
        {
            var lastConnection = settings.LastDatabaseConnections.FirstOrDefault();
            if (vendorSettings != null)
            {
                MicrosoftConnectionString? lastSelectedConnection = null;
                // Ordered newest LastUsed first, so the combo box lists the most recently used
                // connection at the top.
                foreach (var connection in vendorSettings.DatabaseConnections.OrderByDescending(o => o.LastUsed))
                {
                    var connectionString = new MicrosoftConnectionString
                    {
                        ConnectionString = connection.Value
                    };

                    PreviousConnections.Add(connectionString);

                    // Matches by key against the first entry of LastDatabaseConnections, and the
                    // null check keeps only the first match.
                    if (lastSelectedConnection == null && lastConnection != null && lastConnection.Key.Equals(connection.Key))
                        lastSelectedConnection = connectionString;
                }

                // Falls back to the most recently used entry, or null when the list is empty.
                // Assigning it runs the setter that fills the editable fields.
                SelectedConnection = lastSelectedConnection ?? PreviousConnections.FirstOrDefault();
            }
        }

        // Re-evaluated only when SelectedConnection changes, and the list count is read at that
        // moment.
        var hasRows = this.WhenAnyValue(x => x.SelectedConnection)
            .Select(sc => sc != null && PreviousConnections.Count > 0);

        DeleteConnectionCommand = ReactiveCommand.Create(DeleteSelectedConnection, hasRows);

        this.ValidationRule(
            vm => vm.ConnectionName,
            connectionName => !string.IsNullOrWhiteSpace(connectionName),
            "Connection Name is required.");

        this.ValidationRule(
            vm => vm.DataSource,
            connectionName => !string.IsNullOrWhiteSpace(connectionName),
            "Server is required.");

        this.ValidationRule(
            vm => vm.DatabaseName,
            connectionName => !string.IsNullOrWhiteSpace(connectionName),
            "Database is required.");

        // Username and password are required only in password mode. Both rules also observe
        // IsPasswordAuthentication, so switching to Windows clears these errors without editing
        // the fields.
        this.ValidationRule(
            vm => vm.Username,
            this.WhenAnyValue(
                x => x.IsPasswordAuthentication,
                x => x.Username,
                (isPasswordAuthentication, username) => !isPasswordAuthentication || !string.IsNullOrWhiteSpace(username)
            ),
            "Username is required.");

        this.ValidationRule(
            vm => vm.Password,
            this.WhenAnyValue(
                x => x.IsPasswordAuthentication,
                x => x.Password,
                (isPasswordAuthentication, password) => !isPasswordAuthentication || !string.IsNullOrWhiteSpace(password)
            ),
            "Password is required.");
    }

    /// <summary>
    /// Starts from the cached pair and replaces it with the visible fields only in password mode.
    /// For example, typing user1 and secret and then switching to Windows shows the identity name
    /// but still passes user1 and secret along with Windows authentication.
    /// </summary>
    public IDatabaseSession CreateDatabaseSession()
    {
        var username = _cachedUsername;
        var password = _cachedPassword;

        if (Authentication.Password.Equals(SelectedAuthentication))
        {
            username = Username;
            password = Password;
        }

        return new MicrosoftDatabaseSession(ConnectionName, DataSource, DatabaseName, SelectedAuthentication, TrustServerCertificate, username, password, ApplicationName);
    }

    /// <summary>
    /// Built from the visible fields, so under Windows authentication it stores the identity name
    /// and an empty password rather than the cached pair. The result is whatever the
    /// ConnectionString getter produces from these values.
    /// </summary>
    public string GetEncryptedConnectionString()
    {
        var connectionString = new MicrosoftConnectionString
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

    private void DeleteSelectedConnection()
    {
        // Read before the helper call because the helper gets a callback that may assign a
        // different SelectedConnection.
        var connectionName = SelectedConnection?.ConnectionName;

        ConnectionViewModelHelper.DeleteSelectedConnection(
            PreviousConnections,
            SelectedConnection,
            c => SelectedConnection = c);

        // With no selection or an unnamed entry, only the in-memory list is touched and saved
        // settings are not changed.
        if (string.IsNullOrEmpty(connectionName))
            return;

        ConnectionViewModelHelper.DeleteSavedConnection(
            _databaseService,
            _workspaceUserSettingsService,
            DatabaseVendor.Microsoft,
            connectionName);
    }
}
