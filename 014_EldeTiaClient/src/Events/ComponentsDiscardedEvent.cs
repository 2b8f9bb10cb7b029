/*
 * Message holding a read-only list of discarded SqlComponent items, kept by reference exactly as
 * the constructor receives it.
 */
using EldeTia.Repository.Model;
using System.Collections.Generic;

namespace EldeTia.Client.Events;

public class ComponentsDiscardedEvent
{
    public IReadOnlyList<SqlComponent> DiscardedComponents { get; }
    public ComponentsDiscardedEvent(IReadOnlyList<SqlComponent> discardedComponents) =>
        DiscardedComponents = discardedComponents;
}
