using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Backs the Manage Connections dialog. Lists every saved connection across all
/// vendor settings, surfaces user-facing columns (name, vendor, summary,
/// last-used), and lets the user add or delete saved connections.
/// </summary>
public sealed class ManageConnectionsViewModel : ViewModelBase
{
    /// <summary>
    /// LoadConnections runs in the constructor and reads _databaseService there, so the services
    /// must be assigned before it.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly IDatabaseService _databaseService;
    private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;
    private readonly IVisualizerService _visualizerService;

    private ObservableCollection<SavedConnectionRow> _connections = [];
    private SavedConnectionRow? _selectedConnection;

    public ObservableCollection<SavedConnectionRow> Connections
    {
        get => _connections;
        private set => this.RaiseAndSetIfChanged(ref _connections, value);
    }

    public SavedConnectionRow? SelectedConnection
    {
        get => _selectedConnection;
        set => this.RaiseAndSetIfChanged(ref _selectedConnection, value);
    }

    public IObservable<bool> HasSelection { get; }

    public bool HasNoConnections => Connections.Count == 0;

    public ReactiveCommand<Unit, Unit> AddCommand { get; }
    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public ManageConnectionsViewModel(
        IDatabaseService databaseService,
        IWorkspaceUserSettingsService workspaceUserSettingsService,
        IVisualizerService visualizerService)
    {
        _databaseService = databaseService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
        _visualizerService = visualizerService;

        // RemoveCommand is enabled only while a row is selected; RemoveAsync still re-checks the
        // selection because it can change before the command runs.
        HasSelection = this.WhenAnyValue(vm => vm.SelectedConnection).Select(s => s != null);

        AddCommand = ReactiveCommand.CreateFromTask(AddAsync);
        RemoveCommand = ReactiveCommand.CreateFromTask(RemoveAsync, HasSelection);
        // Refresh rebuilds the whole list from settings, so rows and selection made before a
        // refresh are not kept.
        RefreshCommand = ReactiveCommand.Create(LoadConnections);
        // Close does no work itself; the view only needs a command it can observe to close the
        // dialog.
        CloseCommand = ReactiveCommand.Create(() => { });

        LoadConnections();
    }

    private void LoadConnections()
    {
        // Flatten every vendor's saved-connection list into one inventory list,
        // most recently used first.
        var rows = new ObservableCollection<SavedConnectionRow>();

        foreach (var vendorSettings in _databaseService.DatabaseSettings.DatabaseVendorSettings)
        {
            foreach (var connection in vendorSettings.DatabaseConnections)
            {
                rows.Add(new SavedConnectionRow
                {
                    Name = connection.Key,
                    Vendor = vendorSettings.DatabaseVendor,
                    Summary = SummariseConnection(vendorSettings.DatabaseVendor, connection.Value) ?? string.Empty,
                    LastUsed = connection.LastUsed == default ? null : connection.LastUsed
                });
            }
        }

        // Rows with no recorded use sort as DateTime.MinValue, so they always fall after every
        // dated row.
        var sorted = rows.OrderByDescending(r => r.LastUsed ?? DateTime.MinValue).ToList();
        // Connections is swapped for a new collection rather than cleared, so the grid is notified
        // once through the property setter.
        Connections = new ObservableCollection<SavedConnectionRow>(sorted);
        // HasNoConnections is computed from Connections, so it needs its own change notification
        // after the swap.
        this.RaisePropertyChanged(nameof(HasNoConnections));
    }

    private async Task AddAsync()
    {
        try
        {
            var dialog = new DatabaseConnectionViewModel(_databaseService, _workspaceUserSettingsService)
            {
                ShowDisconnect = false
            };

            await _visualizerService.ShowDialog(dialog);

            // Re-read the inventory to pick up any newly saved entry.
            LoadConnections();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error launching add-connection dialog");
        }
    }

    private async Task RemoveAsync()
    {
        // The selection is copied first so a later change to SelectedConnection cannot alter which
        // row the dialog names or deletes.
        var selected = SelectedConnection;
        if (selected is null)
            return;

        try
        {
            var mainWindow = WindowHelper.Instance.MainWindow;
            // Without a main window there is no owner for the modal confirmation, so nothing is
            // deleted.
            if (mainWindow is null)
            {
                _logger.LogWarning("Cannot show delete-connection dialog: main window is not available");
                return;
            }

            var confirmed = await Views.ConfirmationDialog.Create(
                "Delete Connection",
                $"Delete the saved connection '{selected.Name}'?",
                "Delete",
                "This action cannot be undone. Anything pointing at this name (workspace AutoConnect, MCP tool calls) will need to be updated.",
                Views.ConfirmationType.Delete).ShowDialog<bool?>(mainWindow);

            // A closed dialog returns null, which counts as a refusal just like false.
            if (confirmed != true)
                return;

            // Deletion goes through the shared helper with the workspace settings service, so
            // saved workspace references are handled in the same place as the connection dialog's
            // delete.
            ConnectionViewModelHelper.DeleteSavedConnection(
                _databaseService,
                _workspaceUserSettingsService,
                selected.Vendor,
                selected.Name);

            _logger.LogInformation("Deleted saved connection '{Name}' ({Vendor})", selected.Name, selected.Vendor);
            LoadConnections();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing connection '{Name}'", selected.Name);
        }
    }

    /// <summary>
    /// Best-effort one-line summary of a connection string for display in the grid.
    /// Returns null if the summary cannot be computed (decryption failure, unknown
    /// vendor, etc.) so the dialog still renders.
    /// </summary>
    private static string? SummariseConnection(DatabaseVendor vendor, string encryptedValue)
    {
        // Any exception while parsing or decrypting is swallowed here so one unreadable entry
        // cannot stop the whole list from loading.
        try
        {
            switch (vendor)
            {
                case DatabaseVendor.Microsoft:
                {
                    var connectionString = new SqlServer.MicrosoftConnectionString
                    {
                        ConnectionString = encryptedValue
                    };
                    // The summary reads as "server/database", for example "sql01/Sales".
                    return $"{connectionString.DataSourceName}/{connectionString.DatabaseName}";
                }
                case DatabaseVendor.Oracle:
                {
                    var connectionString = new Oracle.OracleConnectionString
                    {
                        ConnectionString = encryptedValue
                    };
                    return connectionString.ConnectionName;
                }
            }
        }
        catch
        {
            // Connections that cannot be read are shown without a summary;
            // the name still uniquely identifies the row.
        }

        // Vendors without a case above, and failed reads, both end here with no summary.
        return null;
    }
}

/// <summary>
/// Flat row model for the Manage Connections grid. Reflects one saved connection
/// (across any vendor) plus a human-readable summary the grid can render without
/// needing to decrypt anything in the data-binding path.
/// </summary>
public sealed record SavedConnectionRow
{
    public required string Name { get; init; }
    public required DatabaseVendor Vendor { get; init; }
    public required string Summary { get; init; }
    /// <summary>
    /// Null means the connection has never recorded a use; the loader maps a default DateTime to
    /// null.
    /// </summary>
    public DateTime? LastUsed { get; init; }
}
