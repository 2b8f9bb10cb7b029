/*
 * Marks the recently-used-items service used for tasks; it adds no members.
 */
namespace EldeTia.Client.Services.Interfaces;

public interface IRecentlyUsedTasksService : IRecentlyUsedItemsService
{
}
