/*
 * Recently-used workspaces list whose only own code passes "RecentWorkspaces" to the base
 * constructor.
 */
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Services;

namespace EldeTia.UI.Services
{
    public class RecentlyUsedWorkspacesService : RecentlyUsedItemsService, IRecentlyUsedWorkspacesService
    {
        public RecentlyUsedWorkspacesService(): base("RecentWorkspaces")
        {
        }
    }
}
