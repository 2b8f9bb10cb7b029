/*
 * Opens or creates the workspace held in Current and passes each one it loads or creates to the
 * template service. Opening looks in the directory's .ds subfolder, or in the directory itself
 * when its path already ends in .ds. It prefers workspace.json and falls back to a legacy
 * workspace.xml. Opening failures come back as failed Results with a message rather than as
 * exceptions, except for a null directory. Both methods run synchronously and return completed
 * tasks.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Workspace;
using EldeTia.Templates.Services;
using FluentResults;

namespace EldeTia.Client.Services;

internal sealed class WorkspaceService : IWorkspaceService
{
    private readonly ITemplateService _templateService;
    public Workspace? Current { get; private set; }
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();


    public WorkspaceService(ITemplateService templateService)
    {
        _templateService = templateService;
    }

    public Task<Result> OpenWorkspace(DirectoryInfo directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        _logger.LogInformation("Opening project workspace at {Directory}", directory.FullName);

        if (!directory.Exists)
        {
            return Task.FromResult(Result.Fail($"Folder does not exist: {directory.FullName}"));
        }

        string profileFolder = directory.FullName;
        // The check is on text only: a path already ending in ".ds" is used as is, and otherwise
        // ".ds" is appended as a subfolder.
        if (!profileFolder.EndsWith(".ds"))
        {
            profileFolder = Path.Combine(profileFolder, ".ds");
        }

        if (!Directory.Exists(profileFolder))
        {
            _logger.LogWarning("No .ds folder found at {Path}", profileFolder);
            return Task.FromResult(Result.Fail("This folder is not a EldeTia workspace (no .ds subfolder)."));
        }

        // Try to load JSON first, then fall back to legacy XML for migration
        if (WorkspaceJsonService.Exists(profileFolder))
        {
            string jsonPath = WorkspaceJsonService.GetJsonPath(profileFolder);
            try
            {
                // Current is set before Initialize runs, so if Initialize throws, Current holds
                // the new workspace while a failed Result is returned.
                Current = Workspace.LoadFromJson(jsonPath);
                _logger.LogInformation("Loaded workspace from {Path}", jsonPath);
                _templateService.Initialize(Current);
                return Task.FromResult(Result.Ok());
            }
            catch (JsonException ex)
            {
                // JsonException is caught first so that malformed JSON gets its own message; other
                // errors go to the general handler.
                _logger.LogError(ex, "Invalid workspace.json at {Path}", jsonPath);
                return Task.FromResult(Result.Fail($"workspace.json is not valid JSON: {ex.Message}"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load workspace.json from {Path}", jsonPath);
                return Task.FromResult(Result.Fail($"Failed to load workspace.json: {ex.Message}"));
            }
        }

        // Fallback: try legacy XML
        string? xmlPath = WorkspaceJsonService.FindLegacyXmlPath(profileFolder);
        // Reached only when no workspace.json exists; a JSON file that is present but broken never
        // falls back to XML.
        if (xmlPath == null)
        {
            _logger.LogWarning("No workspace.json or legacy workspace.xml found in {Path}", profileFolder);
            return Task.FromResult(Result.Fail("No workspace.json or workspace.xml found in the .ds folder."));
        }

        try
        {
            _logger.LogInformation("Found legacy workspace.xml at {Path}, migrating to JSON", xmlPath);
            Current = Workspace.LoadFromLegacyXml(xmlPath);
            _templateService.Initialize(Current);
            // Returns the same Ok as the JSON path, so callers cannot tell which format was
            // loaded.
            return Task.FromResult(Result.Ok());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to migrate legacy workspace.xml at {Path}", xmlPath);
            return Task.FromResult(Result.Fail($"Failed to migrate legacy workspace.xml: {ex.Message}"));
        }
    }

    public Task<bool> CreateWorkspace(DirectoryInfo directory, string workspaceName)
    {
        _logger.LogInformation("Creating new workspace at {Directory} with name '{Name}'", directory.FullName, workspaceName);
        ArgumentNullException.ThrowIfNull(directory);

        try
        {
            // Create() appends ".ds" internally, so strip it if the caller passed the .ds folder path
            if (directory.Name.Equals(".ds", StringComparison.OrdinalIgnoreCase))
            {
                // A .ds folder with no parent is passed on unchanged.
                directory = directory.Parent ?? directory;
            }

            Current = Workspace.Create(directory, workspaceName);
            _templateService.Initialize(Current);
            _logger.LogInformation("Created workspace '{Name}' at {Path}", workspaceName, directory.FullName);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create workspace at {Path}", directory.FullName);
            // The exception is left only in the log, and if Create threw, Current keeps its
            // previous value.
            return Task.FromResult(false);
        }
    }
}
