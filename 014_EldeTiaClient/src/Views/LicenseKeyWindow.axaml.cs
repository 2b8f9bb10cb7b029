/*
 * Window code-behind typed to LicenseKeyViewModel through BaseWindow's generic argument.
 */
using Avalonia.Markup.Xaml;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class LicenseKeyWindow : BaseWindow<LicenseKeyViewModel>
{
    public LicenseKeyWindow()
    {
        // Loads the paired XAML markup, so named controls exist only afterwards.
        InitializeComponent();
    }
}
