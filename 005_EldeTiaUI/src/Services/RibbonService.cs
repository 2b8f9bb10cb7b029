/*
 * Supplies the shell's ribbon, main view and status bar; each call builds a new view, and the main
 * view gets its MainViewModel from the default service locator.
 */
using Catel.IoC;
using EldeTia.UI.ViewModels;
using EldeTia.UI.Views;
using EldeTia.Wpf.Core.Services;
using System.Windows;

namespace EldeTia.UI.Services
{
    public class RibbonService : IRibbonService, IShellContentService
    {
        public FrameworkElement GetRibbon()
        {
            return new RibbonView();
        }

        public FrameworkElement GetMainView()
        {
            return new MainView(ServiceLocator.Default.ResolveType<MainViewModel>());
        }

        public FrameworkElement GetStatusBar()
        {
            return new EldeTia.UI.ViewModels.StatusBarView();
        }
    }
}
