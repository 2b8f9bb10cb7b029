using System.Collections.Generic;

namespace EldeTia.Database.Services;

/// <summary>Asks each source in turn and answers with the first definition found.</summary>
public sealed class FirstDefinitionSource(params IDefinitionSource[] sources) : IDefinitionSource
{
    public DefinitionText Find(string category, string definitionId, ICollection<string> searched)
    {
        foreach (IDefinitionSource source in sources)
        {
            if (source?.Find(category, definitionId, searched) is { } found)
                return found;
        }

        return null;
    }
}
