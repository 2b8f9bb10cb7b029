/*
 * State of an item: inserted, modified, deleted or unchanged.
 */
namespace EldeTia.UI.Models
{
    public enum ItemStatus
    {
        Inserted,
        Modified,
        Deleted,
        Unchanged
    }
}
