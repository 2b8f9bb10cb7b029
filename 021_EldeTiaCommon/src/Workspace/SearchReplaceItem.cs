namespace EldeTia.Common.Workspace;

/// <summary>
/// One text replacement applied to component names when their file names are made.
/// </summary>
public class SearchReplaceItem
{
    public string SearchText { get; set; } = string.Empty;
    public string ReplaceText { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}
