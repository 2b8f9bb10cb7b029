using EldeTia.Foundation;

namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// Published through the event aggregator after a version-control operation changed the workspace.
/// </summary>
public class VersionControlEvent(VersionControlEventType eventType, string? context = null, IList<string>? paths = null)
{
    public VersionControlEventType EventType { get; } = eventType;
    public string? Context { get; } = context;
    public IList<string> Paths { get; } = paths ?? new List<string>();
}
