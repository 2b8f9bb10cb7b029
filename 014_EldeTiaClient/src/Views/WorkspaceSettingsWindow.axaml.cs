/*
 * Shows the workspace settings view model in a window that closes when the view model raises its
 * close interaction, then tells the view model and drops it.
 */
using System;
using System.Reactive.Disposables;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class WorkspaceSettingsWindow : ReactiveWindow<WorkspaceSettingsViewModel>, IDisposable
{
    private readonly CompositeDisposable _disposables = [];

    public WorkspaceSettingsWindow()
    {
        InitializeComponent();

        // The close handler is registered only while the window is active; the activation
        // subscription is kept in _disposables so Dispose ends it.
        this.WhenActivated(disposables =>
            ViewModel!.CloseInteraction.RegisterHandler(CloseWindow).DisposeWith(disposables)).DisposeWith(_disposables);
    }

    protected override void OnClosed(EventArgs e)
    {
        ViewModel?.Close(true);
        base.OnClosed(e);
        Dispose();
    }

    private void CloseWindow(IInteractionContext<ViewModelBase, bool> obj)
    {
        // Answers the interaction with true before closing the window.
        obj.SetOutput(true);
        Close();
    }

    public void Dispose()
    {
        ViewModel = null;
        _disposables?.Dispose();
    }
}
