/*
 * User control for a Git connection, tied to its view model type through the generic base control.
 */
using Avalonia.Markup.Xaml;

namespace EldeTia.Client.Views;

using Client.Controls;
using Client.ViewModels;
public partial class VersionControlConnectionGitView : BaseUserControl<VersionControlConnectionGitViewModel>
{
    public VersionControlConnectionGitView()
    {
        InitializeComponent();
    }
}
