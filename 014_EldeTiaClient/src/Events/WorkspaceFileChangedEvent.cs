/*
 * Carries the set of changed workspace paths; the parameterless constructor supplies an empty set.
 */
namespace EldeTia.Client.Events;

public class WorkspaceFileChangedEvent(IReadOnlySet<string> changedPaths)
{
    public WorkspaceFileChangedEvent() : this(new HashSet<string>())
    {
    }

    public IReadOnlySet<string> ChangedPaths { get; } = changedPaths;
}
