/*
 * Records one undoable change to an item of type T. An Edit change keeps the property name and
 * value. A creation, deletion or duplication keeps a change type, a position and an optional batch
 * identifier.
 */
using EldeTia.UI.Interfaces;
using EldeTia.UI.Models;
using System;

namespace EldeTia.UI.Models
{
    public class Change<T> : IChange<T>
    {
        public T UndoRedoItem { get; private set; }
        public string Property { get; private set; }
        public object Value { get; private set; }
        public ChangeType ChangeType { get; private set; }
        public int Index { get; private set; }
        public string BatchId { get; private set; }
        /// <summary>
        /// for changing a property
        /// </summary>
        public Change(T item, string property, object value)
        {
            this.UndoRedoItem = item;
            this.Property = property;
            this.Value = value;
            ChangeType = ChangeType.Edit;
        }

        /// <summary>
        /// For creation, deletion or duplication
        /// </summary>
        public Change(T item, ChangeType changeType, string batchId = null) 
            : this(item, changeType, -1, batchId)
        {
        }

        /// <summary>
        /// Index -1 is what the shorter constructor passes when no position is supplied.
        /// </summary>
        public Change(T item, ChangeType changeType, int index, string batchId = null)
        {
            this.UndoRedoItem = item;
            this.ChangeType = changeType;
            this.Index = index;
            this.BatchId = batchId;
        }
    }
}
