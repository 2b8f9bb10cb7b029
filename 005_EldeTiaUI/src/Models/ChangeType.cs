/*
 * Kinds of change: an edit, an insert, a delete, or a reordering.
 */
namespace EldeTia.UI.Models
{

    public enum ChangeType
    {
        Edit,
        Insert,
        Delete,
        MoveUp,
        MoveDown,
        MoveTo
    }
}
