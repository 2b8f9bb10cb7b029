namespace EldeTia.Common.Workspace;

/// <summary>
/// A template folder of the workspace, relative to the project directory unless rooted.
/// </summary>
public class TemplateElement
{
    public string Path { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}
