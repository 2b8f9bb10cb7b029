using System.Collections.ObjectModel;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// Deleting a saved connection, shared by the connection dialogs and the connection manager.
/// </summary>
public static class ConnectionViewModelHelper
{
    /// <summary>
    /// Removes the selected entry from the dropdown list and selects the entry that took its place
    /// (or the new last one); an empty list leaves nothing selected.
    /// </summary>
    public static void DeleteSelectedConnection<T>(ObservableCollection<T> connections, T? selected, Action<T?> select)
    {
        if (selected is null) return;
        var index = connections.IndexOf(selected);
        if (index < 0) return;
        connections.RemoveAt(index);
        select(connections.Count == 0 ? default : connections[Math.Min(index, connections.Count - 1)]);
    }

    /// <summary>
    /// Removes the named connection of the vendor from the saved database settings and the recent-connection
    /// list, and switches auto-connect off when it pointed at that connection.
    /// </summary>
    public static void DeleteSavedConnection(IDatabaseService databaseService, IWorkspaceUserSettingsService? workspaceUserSettingsService,
        DatabaseVendor vendor, string connectionName)
    {
        var settings = databaseService.DatabaseSettings;
        foreach (var vendorSettings in settings.DatabaseVendorSettings.Where(v => v.DatabaseVendor == vendor))
            vendorSettings.DatabaseConnections.RemoveAll(c => c.Key == connectionName);
        settings.LastDatabaseConnections.RemoveAll(c => c.Key == connectionName);
        databaseService.Save();

        var autoConnect = workspaceUserSettingsService?.Settings?.AutoConnect;
        if (autoConnect != null && autoConnect.ConnectionName == connectionName && autoConnect.DatabaseVendor == vendor)
            workspaceUserSettingsService!.ClearAutoConnect();
    }
}
