/*
 * Shows the about dialog: while active, the view model's close interaction is answered with true
 * and closes the window, and closing the window calls the view model's Close and then disposes the
 * activation subscription.
 */
using Avalonia.Controls;
using EldeTia.Client.ViewModels;
using Avalonia.ReactiveUI;
using ReactiveUI;
using System;
using System.Reactive.Disposables;

namespace EldeTia.Client.Views;

public partial class AboutWindow : ReactiveWindow<AboutViewModel>, IDisposable
{
    private readonly CompositeDisposable _disposables = [];

    public AboutWindow()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            ViewModel!
                .CloseInteraction
                .RegisterHandler(CloseWindow)
                .DisposeWith(disposables);
        }).DisposeWith(_disposables);
    }

    protected override void OnClosed(EventArgs e)
    {
        ViewModel?.Close(true);
        base.OnClosed(e);
        Dispose();
    }

    private void CloseWindow(ReactiveUI.IInteractionContext<ViewModelBase, bool> obj)
    {
        // Output is set before Close so the interaction's caller receives true.
        obj.SetOutput(true);
        Close();
    }

    public void Dispose()
    {
        ViewModel = null;
        _disposables?.Dispose();
    }
}
