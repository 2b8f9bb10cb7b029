/*
 * Avalonia user control whose layout comes from its paired markup file.
 */
namespace EldeTia.Client.Views;

using Avalonia.Controls;

public partial class VersionControlGitStashDetailsView : UserControl
{
    public VersionControlGitStashDetailsView()
    {
        // Loads that markup; child controls exist only after this call.
        InitializeComponent();
    }
}
