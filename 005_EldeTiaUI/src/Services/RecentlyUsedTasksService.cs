using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Services;

namespace EldeTia.UI.Services
{
    public class RecentlyUsedTasksService : RecentlyUsedItemsService,IRecentlyUsedTasksService
    {
        public RecentlyUsedTasksService() : base("RecentWorkItems")
        {
        }

        /// <summary>
        /// Task entries are not file paths, so the base class does not treat them as files.
        /// </summary>
        protected override bool ValueIsFilePath => false;
    }
}
