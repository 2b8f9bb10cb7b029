/*
 * One recorded change: what kind, which property, and the changed item.
 */
using EldeTia.UI.Models;

namespace EldeTia.UI.Interfaces
{
    public interface IChange<T>
    {
        ChangeType ChangeType { get; }

        string Property { get; }

        T UndoRedoItem { get; }
    }
}
