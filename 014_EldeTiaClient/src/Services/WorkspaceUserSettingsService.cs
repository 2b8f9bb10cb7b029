/*
 * Keeps one WorkspaceUserSettings object for the open workspace and reads and writes it as
 * indented JSON in user-settings.json inside that workspace's ApplicationDataDirectory. Load
 * replaces Settings as a whole. With no current workspace it yields defaults, so it needs an open
 * workspace to pick up saved values. Save and the auto-connect updates write the whole object
 * back. Read and write failures are logged instead of thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Stores the per-user settings of the open workspace in its application data folder, so they are
/// never shared through the workspace itself.
/// </summary>
internal sealed class WorkspaceUserSettingsService : IWorkspaceUserSettingsService
{
    private const string FileName = "user-settings.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly IWorkspaceService _workspaceService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public WorkspaceUserSettings Settings { get; private set; } = new();

    public WorkspaceUserSettingsService(IWorkspaceService workspaceService)
    {
        _workspaceService = workspaceService;
    }

    /// <summary>
    /// The path is recomputed on every use, so it follows whichever workspace is current, and it is
    /// null when none is open.
    /// </summary>
    private string? FilePath =>
        _workspaceService.Current is { } ws ? Path.Combine(ws.ApplicationDataDirectory, FileName) : null;

    public void Load()
    {
        var path = FilePath;
        try
        {
            // No workspace, a missing file, or a file holding the JSON literal null all give fresh
            // defaults, and property names match regardless of case.
            Settings = path != null && File.Exists(path)
                ? JsonSerializer.Deserialize<WorkspaceUserSettings>(File.ReadAllText(path), JsonOptions) ?? new WorkspaceUserSettings()
                : new WorkspaceUserSettings();
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable file is logged and replaced in memory by defaults; the file
            // stays as it is until the next Save overwrites it.
            _logger.LogError(ex, "Failed to read file {file}", path);
            Settings = new WorkspaceUserSettings();
        }
    }

    public void Save()
    {
        var path = FilePath;
        if (path == null)
        {
            _logger.LogWarning("Cannot save workspace user settings — no workspace loaded");
            return;
        }

        try
        {
            // WriteAllText does not create folders, so the application data directory is created
            // first when it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(Settings, JsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save file {file}", path);
        }
    }

    /// <summary>
    /// The change is persisted at once, and a failed write is only logged.
    /// </summary>
    public void UpdateAutoConnect(AutoConnectSettings settings)
    {
        Settings.AutoConnect = settings;
        Save();
    }

    public void ClearAutoConnect()
    {
        Settings.AutoConnect = new AutoConnectSettings();
        Save();
    }
}
