using EldeTia.Common.Utils;

namespace EldeTia.Common.Workspace;

/// <summary>
/// An open workspace: the project folder, its .ds folder and the workspace.json kept there.
/// </summary>
public class Workspace : IWorkspace
{
    public WorkspaceConfiguration WorkspaceConfiguration { get; }

    public WorkspaceJsonModel JsonModel { get; }

    public DirectoryInfo ProjectDirectory { get; }

    /// <summary>
    /// The .ds folder.
    /// </summary>
    public string ConfigDirectory { get; }

    /// <summary>
    /// The workspace.json this workspace saves to.
    /// </summary>
    public string FileName => WorkspaceJsonService.GetJsonPath(ConfigDirectory);

    public string Name => string.IsNullOrWhiteSpace(WorkspaceConfiguration.Name) ? ProjectDirectory.Name : WorkspaceConfiguration.Name;

    /// <summary>
    /// This workspace's folder under the user's application data (caches, drafts), one per project folder; it may not exist yet.
    /// </summary>
    public string ApplicationDataDirectory =>
        Path.Combine(PathUtils.GetApplicationDataDirectory() ?? Path.GetTempPath(), "Workspaces", SecurityUtils.CalculateMD5Hash(ProjectDirectory.FullName.ToLowerInvariant()));

    private Workspace(string configDirectory, WorkspaceJsonModel jsonModel)
    {
        ConfigDirectory = Path.GetFullPath(configDirectory);
        ProjectDirectory = Directory.GetParent(ConfigDirectory.TrimEnd(Path.DirectorySeparatorChar))!;
        JsonModel = jsonModel;
        WorkspaceConfiguration = WorkspaceJsonService.ToWorkspaceConfiguration(jsonModel);
        JsonModel.Workspace = WorkspaceConfiguration;
        JsonModel.Settings ??= new WorkspaceSettingsJson();
        JsonModel.Workflow ??= new WorkflowSettingsJson();
        // File names are formatted by the rules of the workspace opened last.
        FileNameFormatter.Instance.WorkspaceConfiguration = WorkspaceConfiguration;
    }

    public static Workspace LoadFromJson(string jsonPath)
    {
        return new Workspace(Path.GetDirectoryName(Path.GetFullPath(jsonPath))!, WorkspaceJsonService.LoadFromFile(jsonPath));
    }

    /// <summary>
    /// Reads the legacy workspace.xml and writes its settings to workspace.json beside it; the XML file is kept.
    /// </summary>
    public static Workspace LoadFromLegacyXml(string xmlPath)
    {
        var configuration = XmlUtils.DeserializeFromXml<WorkspaceConfiguration>(xmlPath);
        var workspace = new Workspace(Path.GetDirectoryName(Path.GetFullPath(xmlPath))!, new WorkspaceJsonModel { Workspace = configuration! });
        workspace.SaveJson();
        return workspace;
    }

    /// <summary>
    /// Makes the .ds folder of a new workspace with the default layout: components, templates and weighted packages.
    /// </summary>
    public static Workspace Create(DirectoryInfo directory, string name)
    {
        var configuration = new WorkspaceConfiguration
        {
            Name = name,
            ComponentPath = "components",
            FormattingRules = new FormattingRules
            {
                CaseFormatting = CaseFormatting.Uppercase,
                EnforceSingleSpace = true,
                SearchReplaceItems =
                [
                    new SearchReplaceItem { SearchText = " ", ReplaceText = "_", IsEnabled = true },
                    new SearchReplaceItem { SearchText = ":", ReplaceText = "", IsEnabled = true }
                ]
            },
            TemplateElements = [new TemplateElement { Path = "templates", IsEnabled = true }],
            PathElements =
            [
                new PathElement { Path = "packages", IsCloaked = false, Weight = 10000 },
                new PathElement { Path = "packages/archive", IsCloaked = true }
            ]
        };

        var workspace = new Workspace(Path.Combine(directory.FullName, ".ds"), new WorkspaceJsonModel { Workspace = configuration });
        workspace.SaveJson();
        return workspace;
    }

    public void Save()
    {
        JsonModel.Workspace = WorkspaceConfiguration;
        SaveJson();
    }

    public void SaveJson()
    {
        WorkspaceJsonService.SaveToFile(JsonModel, FileName);
    }

    public IEnumerable<DirectoryInfo> GetTemplateDirectories() => GetTemplateDirectories(ProjectDirectory);

    /// <summary>
    /// The enabled template folders; relative ones resolve under rootOverride.
    /// </summary>
    public IEnumerable<DirectoryInfo> GetTemplateDirectories(DirectoryInfo rootOverride)
    {
        return WorkspaceConfiguration.TemplateElements
            .Where(t => t.IsEnabled && !string.IsNullOrWhiteSpace(t.Path))
            .Select(t => new DirectoryInfo(Path.IsPathRooted(t.Path) ? t.Path : Path.Combine(rootOverride.FullName, t.Path)));
    }
}
