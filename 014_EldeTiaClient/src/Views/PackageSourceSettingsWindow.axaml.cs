/*
 * Avalonia window bound to its view model only while active: it answers the model's close request
 * with true and then closes, and returns itself when the model asks for a parent window. Closing
 * it detaches the view model and ends the activation subscription.
 */
using System;
using System.Reactive.Disposables;
using Avalonia.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class PackageSourceSettingsWindow : ReactiveWindow<PackageSourceSettingsViewModel>, IDisposable
{
    private readonly CompositeDisposable _disposables = new CompositeDisposable();

    public PackageSourceSettingsWindow()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            ViewModel.CloseInteraction.RegisterHandler(CloseWindow).DisposeWith(disposables);
            ViewModel.ParentWindowInteraction.RegisterHandler(interaction =>
            {
                interaction.SetOutput(this);
            }).DisposeWith(disposables);
        }).DisposeWith(_disposables);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Dispose();
    }

    private void CloseWindow(IInteractionContext<ViewModelBase, bool> obj)
    {
        // Output is set before Close so the awaiting view model gets true.
        obj.SetOutput(true);
        Close();
    }

    public void Dispose()
    {
        ViewModel = null;
        _disposables?.Dispose();
    }
}
