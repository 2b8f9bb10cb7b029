/*
 * Puts variables that share a non-blank original value, compared ordinally, into one link group
 * each and points every member at its group. A value that appears only once gets no group.
 */
using System.Collections.Generic;
using System.Linq;

namespace EldeTia.Client.ViewModels;

public class VariableLinkGroup
{
    public List<EditableVariable> Members { get; } = [];

    public static void BuildLinkGroups(IEnumerable<EditableVariable> variables)
    {
        var groups = variables
            .Where(v => !string.IsNullOrWhiteSpace(v.OriginalValue))
            .GroupBy(v => v.OriginalValue, System.StringComparer.Ordinal)
            .Where(g => g.Count() > 1);

        foreach (var group in groups)
        {
            var linkGroup = new VariableLinkGroup();
            // Members keep the input order, so the first variable listed becomes the group's
            // visible row.
            linkGroup.Members.AddRange(group);
            foreach (var member in group)
                member.LinkGroup = linkGroup;
        }
    }
}
