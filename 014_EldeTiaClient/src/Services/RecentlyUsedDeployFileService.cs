/*
 * Configures the shared recently-used-items base with a fixed name; it adds no members of its own.
 */
using EldeTia.Client.Services.Interfaces;

namespace EldeTia.Client.Services
{
    public class RecentlyUsedDeployFileService: RecentlyUsedItemsService, IRecentlyUsedDeployFileService
    {
        /// <summary>
        /// Passes valueIsFilePath as false and the name "RecentDeployFiles".
        /// </summary>
        public RecentlyUsedDeployFileService(): base("RecentDeployFiles", valueIsFilePath: false)
        {
        }
    }
}
