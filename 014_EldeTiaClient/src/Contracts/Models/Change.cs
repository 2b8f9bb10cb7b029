/*
 * Records one undoable change to an item of type T. It is either a property edit carrying the new
 * value, or a change of another ChangeType carrying a list index and an optional batch id.
 */
using EldeTia.Client.Contracts.Interfaces;

namespace EldeTia.Client.Contracts.Models;

public class Change<T> : IChange<T>
{
    public T UndoRedoItem { get; private set; }

    public string Property { get; private set; } = string.Empty;

    public object Value { get; private set; }

    public ChangeType ChangeType { get; private set; }

    public int Index { get; private set; }

    public string? BatchId { get; private set; }

    /// <summary>
    /// Edit changes leave Index at 0 and BatchId null.
    /// </summary>
    public Change(T item, string property, object value)
    {
        UndoRedoItem = item;
        Property = property;
        Value = value;
        ChangeType = ChangeType.Edit;
    }

    /// <summary>
    /// When no index is given, Index is set to -1.
    /// </summary>
    public Change(T item, ChangeType changeType, string? batchId = null) : this(item, changeType, -1, batchId) { }

    public Change(T item, ChangeType changeType, int index, string? batchId = null)
    {
        UndoRedoItem = item;
        ChangeType = changeType;
        Index = index;
        BatchId = batchId;
    }
}
