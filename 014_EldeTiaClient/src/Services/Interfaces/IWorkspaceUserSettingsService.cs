/*
 * Loads and saves WorkspaceUserSettings and updates or clears its auto-connect settings.
 */
using EldeTia.Client.Contracts.Models;

namespace EldeTia.Client.Services.Interfaces;

public interface IWorkspaceUserSettingsService
{
    WorkspaceUserSettings Settings { get; }

    void Load();

    void Save();

    void UpdateAutoConnect(AutoConnectSettings settings);

    void ClearAutoConnect();
}
