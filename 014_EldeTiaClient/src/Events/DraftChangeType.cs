/*
 * Kinds of draft change: created, applied, discarded, content updated, component extracted or
 * component deleted.
 */
namespace EldeTia.Client.Events;

public enum DraftChangeType
{
    DraftCreated,
    DraftApplied,
    DraftDiscarded,
    ContentUpdated,
    ComponentExtracted,
    ComponentDeleted
}
