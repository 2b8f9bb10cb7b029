/*
 * Closes this splash window when its view model raises the close interaction; the handler is
 * registered only while the window is active.
 */
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class SplashScreen : ReactiveWindow<SplashScreenViewModel>
{
    public SplashScreen()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            ViewModel.CloseInteraction.RegisterHandler(CloseWindow).DisposeWith(disposables);
        });
    }
    
    private void CloseWindow(IInteractionContext<ViewModelBase,bool> obj)
    {
        // Setting the output marks the interaction handled and returns true to whoever raised it.
        obj.SetOutput(true);
        Close();
    }
}
