/*
 * Per-item state: inserted, modified, deleted or unchanged.
 */
namespace EldeTia.Client.Contracts.Models;

public enum ItemStatus
{
    Inserted,
    Modified,
    Deleted,
    Unchanged
}
