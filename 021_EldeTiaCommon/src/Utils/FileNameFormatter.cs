using System.Globalization;
using System.Text.RegularExpressions;
using EldeTia.Common.Workspace;

namespace EldeTia.Common.Utils;

/// <summary>
/// Makes file names from component names by the formatting rules of the open workspace.
/// </summary>
public sealed class FileNameFormatter
{
    public static FileNameFormatter Instance { get; } = new();

    public WorkspaceConfiguration? WorkspaceConfiguration { get; set; }

    private FileNameFormatter()
    {
    }

    /// <summary>
    /// Case first, then single spacing, then the enabled replacements in order. Without rules the name is kept.
    /// </summary>
    public string Format(string name)
    {
        var rules = WorkspaceConfiguration?.FormattingRules;
        if (rules == null) return name;

        name = rules.CaseFormatting switch
        {
            CaseFormatting.Uppercase => name.ToUpperInvariant(),
            CaseFormatting.Lowercase => name.ToLowerInvariant(),
            CaseFormatting.Camelcase => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant()),
            _ => name
        };

        if (rules.EnforceSingleSpace)
        {
            name = Regex.Replace(name.Trim(), @"\s+", " ");
        }

        foreach (var item in rules.SearchReplaceItems?.Where(i => i != null && i.IsEnabled && !string.IsNullOrEmpty(i.SearchText)) ?? [])
        {
            name = name.Replace(item.SearchText, item.ReplaceText ?? string.Empty);
        }

        return name;
    }
}
