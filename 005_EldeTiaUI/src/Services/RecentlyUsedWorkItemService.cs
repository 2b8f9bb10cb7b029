/*
 * Recently used items service for work items whose stored values are marked as not being file
 * paths.
 */
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Services;

namespace EldeTia.UI.Services
{
    public class RecentlyUsedWorkItemService : RecentlyUsedItemsService, IRecentlyUsedWorkItemService
    {
        public RecentlyUsedWorkItemService() : base("RecentlyUsedWorkItems")
        {
        }

        protected override bool ValueIsFilePath => false;
    }
}
