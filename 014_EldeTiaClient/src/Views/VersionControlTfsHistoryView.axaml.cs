/*
 * Ties the changeset history view to its view model: each activation starts the view model's
 * asynchronous initialization and wires double-taps on the changesets grid to the show-files
 * command, and both are undone on deactivation.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class VersionControlTfsHistoryView : ReactiveUserControl<VersionControlTfsHistoryViewModel>
{
    public VersionControlTfsHistoryView()
    {
        InitializeComponent();
        
        // This block runs again on every activation, and the disposables are released on
        // deactivation.
        this.WhenActivated(disposables =>
        {
            if (ViewModel is not null)
            {
                Observable.FromAsync(() => ViewModel.Initialize())
                    .Subscribe(_ => { }, ex => { })
                    .DisposeWith(disposables);

                var changesetsGrid = this.FindControl<DataGrid>("ChangesetsDataGrid");
                if (changesetsGrid is not null)
                {
                    changesetsGrid.DoubleTapped += OnChangesetDoubleTapped;
                    // Paired removal keeps repeated activations from stacking handlers.
                    disposables.Add(Disposable.Create(() => changesetsGrid.DoubleTapped -= OnChangesetDoubleTapped));
                }
            }
        });
    }

    private void OnChangesetDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double-tap with no selected changeset does nothing.
        if (ViewModel?.SelectedChangeset is not null)
        {
            ViewModel.ShowFilesCommand.Execute().Subscribe(_ => { }, ex => { });
        }
    }
}
