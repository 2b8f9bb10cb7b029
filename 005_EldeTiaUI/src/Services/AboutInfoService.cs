/*
 * Supplies fixed About information: logo image URIs in pack and component-path form, a vendor
 * website link, a splash image URI and a flag that turns on the log button.
 */
using EldeTia.Wpf.Core.Models;
using EldeTia.Wpf.Core.Services;
using System;

namespace EldeTia.UI.Services
{
    public class AboutInfoService : IAboutInfoService
    {
        AboutInfo IAboutInfoService.GetAboutInfo()
        {
            return new AboutInfo(new Uri("pack://application:,,,/Resources/Images/CompanyLogo.png", UriKind.RelativeOrAbsolute),
                         "/EldeTia.UI;component/Resources/Images/CompanyLogo.png",
                          new UriInfo("http://www.vendor-site.example", "Vendor Website"),
                         null,
                         new Uri("pack://application:,,,/Resources/Images/SplashPage.png", UriKind.RelativeOrAbsolute))
            {
                ShowLogButton = true
            };
        }
    }
}
