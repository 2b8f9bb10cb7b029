/*
 * Code-behind for a reactive user control typed to VersionControlGitOutgoingViewModel; this part
 * only loads its XAML.
 */
using Avalonia.Markup.Xaml;
using EldeTia.Client.ViewModels;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class VersionControlGitOutgoingView : ReactiveUserControl<VersionControlGitOutgoingViewModel>
{
    public VersionControlGitOutgoingView()
    {
        // Builds the control's content from its XAML; without this call the view would show
        // nothing.
        AvaloniaXamlLoader.Load(this);
    }
}
