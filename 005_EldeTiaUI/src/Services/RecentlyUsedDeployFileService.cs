using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Services;

namespace EldeTia.UI.Services
{
    public class RecentlyUsedDeployFileService: RecentlyUsedItemsService, IRecentlyUsedDeployFileService
    {
        public RecentlyUsedDeployFileService(): base("RecentDeployFiles")
        {
        }

        /// <summary>
        /// Entries are not file paths, so the base class does not treat them as files.
        /// </summary>
        protected override bool ValueIsFilePath => false;
    }
}
