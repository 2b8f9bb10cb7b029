/*
 * Message holding a read-only list of cloned SqlComponent items, stored by reference exactly as
 * passed in.
 */
using EldeTia.Repository.Model;
using System.Collections.Generic;

namespace EldeTia.Client.Events;

public class ComponentsClonedEvent
{
    public IReadOnlyList<SqlComponent> ClonedComponents { get; }
    public ComponentsClonedEvent(IReadOnlyList<SqlComponent> clonedComponents) =>
        ClonedComponents = clonedComponents;
}
