/*
 * Configures the shared recently-used-items base with a fixed name; it adds no members of its own.
 */
using EldeTia.Client.Services.Interfaces;

namespace EldeTia.Client.Services
{
    public class RecentlyUsedTasksService : RecentlyUsedItemsService,IRecentlyUsedTasksService
    {
        /// <summary>
        /// The name passed is "RecentWorkItems", with valueIsFilePath false.
        /// </summary>
        public RecentlyUsedTasksService() : base("RecentWorkItems", valueIsFilePath: false)
        {
        }
    }
}
