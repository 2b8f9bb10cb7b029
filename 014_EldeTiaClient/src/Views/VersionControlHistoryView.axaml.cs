/*
 * An Avalonia window whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace EldeTia.Client.Views;

public partial class VersionControlHistoryView : Window
{
    public VersionControlHistoryView()
    {
        // Builds the controls declared in the matching markup.
        InitializeComponent();
    }
}
