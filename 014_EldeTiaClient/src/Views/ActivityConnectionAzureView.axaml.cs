/*
 * Avalonia view that loads its markup when constructed and takes a typed
 * ActivityConnectionAzureViewModel through ReactiveUserControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class ActivityConnectionAzureView : ReactiveUserControl<ActivityConnectionAzureViewModel>
{
    public ActivityConnectionAzureView()
    {
        // Loads the paired XAML; its named controls exist only after this call.
        this.InitializeComponent();
    }
}
