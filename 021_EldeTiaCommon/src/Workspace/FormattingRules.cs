using System.Collections.Generic;

namespace EldeTia.Common.Workspace;

/// <summary>
/// How a workspace turns component names into file names: case, single spacing and replacements, in that order.
/// </summary>
public class FormattingRules
{
    public CaseFormatting CaseFormatting { get; set; }
    public bool EnforceSingleSpace { get; set; }
    public List<SearchReplaceItem> SearchReplaceItems { get; set; } = new();
}
