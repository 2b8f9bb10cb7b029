/*
 * Read-only record of one change: its kind, the property name and the item; covariant in T.
 */
using EldeTia.Client.Contracts.Models;

namespace EldeTia.Client.Contracts.Interfaces;

public interface IChange<out T>
{
    ChangeType ChangeType { get; }
    string Property { get; }
    T UndoRedoItem { get; }
}
