using System.Text.Json;

namespace EldeTia.Common.Workspace;

/// <summary>
/// Reads and writes workspace.json in a workspace's .ds folder, and finds the legacy workspace.xml beside it.
/// </summary>
public static class WorkspaceJsonService
{
    public const string JsonFileName = "workspace.json";
    public const string LegacyXmlFileName = "workspace.xml";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string GetJsonPath(string dsFolder) => Path.Combine(dsFolder, JsonFileName);

    public static bool Exists(string dsFolder) => File.Exists(GetJsonPath(dsFolder));

    /// <summary>
    /// The legacy file in any letter case, or null when there is none.
    /// </summary>
    public static string? FindLegacyXmlPath(string dsFolder)
    {
        if (!Directory.Exists(dsFolder)) return null;
        return Directory.EnumerateFiles(dsFolder, "*.xml")
            .FirstOrDefault(f => LegacyXmlFileName.Equals(Path.GetFileName(f), StringComparison.OrdinalIgnoreCase));
    }

    public static bool LegacyXmlExists(string dsFolder) => FindLegacyXmlPath(dsFolder) != null;

    /// <summary>
    /// Throws JsonException for a file that is not valid JSON.
    /// </summary>
    public static WorkspaceJsonModel LoadFromFile(string jsonPath)
    {
        return JsonSerializer.Deserialize<WorkspaceJsonModel>(File.ReadAllText(jsonPath), Options) ?? new WorkspaceJsonModel();
    }

    public static void SaveToFile(WorkspaceJsonModel model, string jsonPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(model, Options));
    }

    /// <summary>
    /// Sections written as null in the file read as empty, so callers can walk them without checks.
    /// </summary>
    public static WorkspaceConfiguration ToWorkspaceConfiguration(WorkspaceJsonModel model)
    {
        var configuration = model.Workspace ?? new WorkspaceConfiguration();
        configuration.FormattingRules ??= new FormattingRules();
        configuration.FormattingRules.SearchReplaceItems ??= [];
        configuration.TemplateElements ??= [];
        configuration.PathElements ??= [];
        return configuration;
    }
}
