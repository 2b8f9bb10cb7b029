/*
 * Creates a new splash window on each call; the Views prefix picks this application's SplashScreen
 * over System.Windows.SplashScreen.
 */
using System.Windows;
using EldeTia.UI.Views;
using EldeTia.Wpf.Core.Services;

namespace EldeTia.UI.Services
{
    public class SplashScreenService : ISplashScreenService
    {
        public Window CreateSplashScreen()
        {
            return new Views.SplashScreen();
        }
    }
}
