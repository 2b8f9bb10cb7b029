/*
 * Avalonia window that closes itself whenever its view model's CloseCommand executes, subscribing
 * on each activation and disposing the subscription on deactivation.
 */
using System;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;

namespace EldeTia.Client.Views;

public partial class ManageBranchesWindow : ReactiveWindow<ManageBranchesViewModel>
{
    public ManageBranchesWindow()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // Without a view model at activation, no close subscription is made, so CloseCommand
            // cannot close this window.
            if (ViewModel is null)
                return;
            ViewModel.CloseCommand
                .Subscribe(_ => Close())
                .DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Sets ViewModel before the window is shown, so activation finds it.
    /// </summary>
    public ManageBranchesWindow(ManageBranchesViewModel viewModel) : this()
    {
        ViewModel = viewModel;
    }
}
