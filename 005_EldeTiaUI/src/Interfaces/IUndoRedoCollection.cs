/*
 * Records property changes on items of type T for undo and redo, and raises events when either
 * list changes. Reset has two forms: one for every item and one for a single item.
 */
using System;

namespace EldeTia.UI.Interfaces
{
    public interface IUndoRedoCollection<T>
    {
        void ApplyChange(T item, string property, object value);

        T[] GetAggregatedChanges();

        bool CanUndo { get; }

        bool CanRedo { get; }

        /// <summary>
        /// Undo and Redo return arrays, so one step can hand back several changes.
        /// </summary>
        IChange<T>[] Undo();

        void UndoAll();

        IChange<T>[] Redo();

        void UndoRedoReset();

        void UndoRedoReset(T undoRedoItem);

        event EventHandler UndoListChanged;

        event EventHandler RedoListChanged;
    }
}
