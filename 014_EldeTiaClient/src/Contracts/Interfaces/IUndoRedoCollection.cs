/*
 * Contract for a change history over items of T: ApplyChange records a property value, Undo and
 * Redo return the changes they reverse or reapply, and two events report when either list changes.
 */
namespace EldeTia.Client.Contracts.Interfaces;

public interface IUndoRedoCollection<T>
{
    public void ApplyChange(T item, string property, object value);
    public T[] GetAggregatedChanges();
    public bool CanUndo { get; }
    public bool CanRedo { get; }
    public IChange<T>[] Undo();
    public void UndoAll();
    public IChange<T>[] Redo();
    public void UndoRedoReset();
    public void UndoRedoReset(T undoRedoItem);
    public event EventHandler UndoListChanged;
    public event EventHandler RedoListChanged;
}
