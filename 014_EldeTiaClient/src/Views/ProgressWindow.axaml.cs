/*
 * Shows a ProgressViewModel's progress, closes the window two seconds after the view model's
 * ShouldAutoClose becomes true, and disposes that view model when the window closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using System.Reactive.Linq;
namespace EldeTia.Client.Views;

public partial class ProgressWindow : Window
{
    public ProgressWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        // WhenAnyValue also emits the current value, so a view model already flagged true closes
        // the window right away, after the delay.
        if (DataContext is ProgressViewModel viewModel)
        {
            // Watch for AutoClose flag changes
            viewModel
                .WhenAnyValue(x => x.ShouldAutoClose)
                .Where(shouldAutoClose => shouldAutoClose)
                .Subscribe(async _ =>
                {
                    await Task.Delay(2000); // Wait 2 seconds to show final status
                    Close();
                });
        }
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Only a ProgressViewModel context is disposed; any other DataContext is left untouched.
        if (DataContext is ProgressViewModel viewModel)
        {
            // Dispose the view model to perform any necessary cleanup
            viewModel.Dispose();
        }
    }
}
