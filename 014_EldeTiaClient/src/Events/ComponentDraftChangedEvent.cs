/*
 * Init-only message pairing a DraftChangeType with component ids, whose list defaults to empty.
 */
using System.Collections.Generic;

namespace EldeTia.Client.Events;

public class ComponentDraftChangedEvent
{
    public DraftChangeType ChangeType { get; init; }
    public IReadOnlyList<string> ComponentIds { get; init; } = [];
}
