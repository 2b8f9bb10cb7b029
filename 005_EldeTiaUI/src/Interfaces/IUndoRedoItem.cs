/*
 * An item with property get and set by name, dirty, deleted and persisted flags, and a link to an
 * undo/redo collection.
 */
namespace EldeTia.UI.Interfaces
{
    public interface IUndoRedoItem<T>
    {
        IUndoRedoCollection<T> UndoRedoCollection { get; set; }

        void SetProperty(string propertyName, object value);

        object GetProperty(string propertyName);

        bool IsDirty { get; set; }

        bool IsDeleted { get; set; }

        bool IsPersisted { get; set; }
    }
}
