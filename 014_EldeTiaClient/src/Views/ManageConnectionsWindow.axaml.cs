using System;
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views
{
    /// <summary>
    /// Modal window for managing saved database connections. Backed by <see cref="ManageConnectionsViewModel"/>;
    /// the window closes when the view model's close command fires.
    /// </summary>
    public partial class ManageConnectionsWindow : ReactiveWindow<ManageConnectionsViewModel>
    {
        public ManageConnectionsWindow()
        {
            InitializeComponent();
            this.WhenActivated(disposables =>
            {
                var viewModel = ViewModel;
                // The parameterless constructor leaves ViewModel unset, so there is no close
                // command to subscribe to.
                if (viewModel is null)
                    return;
                // Disposed on deactivation, so the subscription ends with the window.
                viewModel.CloseCommand.Subscribe(_ => Close()).DisposeWith(disposables);
            });
        }

        public ManageConnectionsWindow(ManageConnectionsViewModel viewModel)
            : this()
        {
            // Assigned after this(); the activation block reads ViewModel only when the window
            // activates.
            ViewModel = viewModel;
        }
    }
}
