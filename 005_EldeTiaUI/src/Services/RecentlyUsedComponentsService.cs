/*
 * Recently-used components list whose only own code passes "RecentComponents" to the base
 * constructor.
 */
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Services;

namespace EldeTia.UI.Services
{
    public class RecentlyUsedComponentsService: RecentlyUsedItemsService, IRecentlyUsedComponentsService
    {
        public RecentlyUsedComponentsService(): base("RecentComponents")
        {
        }
    }
}
