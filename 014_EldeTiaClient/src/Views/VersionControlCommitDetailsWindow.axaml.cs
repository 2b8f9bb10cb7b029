/*
 * Window code-behind that loads its markup when constructed and closes itself from a click
 * handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace EldeTia.Client.Views;

public partial class VersionControlCommitDetailsWindow : Window
{
    public VersionControlCommitDetailsWindow()
    {
        // Loads the markup so its controls exist before anything uses them.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
