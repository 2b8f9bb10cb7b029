/*
 * Window typed to TemplatesManagerViewModel through BaseWindow; it loads its markup and closes
 * itself from a routed-event handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class TemplatesManagerWindow : BaseWindow<TemplatesManagerViewModel> {
    public TemplatesManagerWindow() : base() {
        // Loads the markup before anything uses its controls.
        InitializeComponent();
    }


    private void OnCloseClicked(object? sender, RoutedEventArgs e) {
        Close();
    }
}
