/*
 * Kinds a recorded change can be: a value edit, an insertion, a deletion or a move.
 */
namespace EldeTia.Client.Contracts.Models;

public enum ChangeType
{
    Edit,
    Insert,
    Delete,
    MoveUp,
    MoveDown,
    MoveTo
}
