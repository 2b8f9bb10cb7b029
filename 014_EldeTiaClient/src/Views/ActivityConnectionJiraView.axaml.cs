using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class ActivityConnectionJiraView : ReactiveUserControl<ActivityConnectionJiraViewModel>
{
    /// <summary>
    /// View for the Jira connection settings; all fields bind to
    /// ActivityConnectionJiraViewModel.
    /// </summary>
    public ActivityConnectionJiraView()
    {
        // Loads the compiled XAML; bindings fail to resolve before this runs.
        this.InitializeComponent();
    }
}
