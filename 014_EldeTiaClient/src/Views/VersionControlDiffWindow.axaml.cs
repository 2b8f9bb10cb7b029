using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace EldeTia.Client.Views;

/// <summary>
/// Window displaying a diff between two text contents with AvaloniaEdit highlighting.
/// </summary>
public partial class VersionControlDiffWindow : Window
{
    public VersionControlDiffWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Wired by name from the Close button's Click attribute; renaming breaks the XAML load.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
