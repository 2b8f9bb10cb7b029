/*
 * Binds the outgoing-changes view to its view model while active: the change count fills the
 * title, the command dispatcher feeds the file list and the search command drives the button,
 * while selection changes are watched so errors can be reported.
 */
namespace EldeTia.Client.Views;

using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Avalonia.ReactiveUI;
using Splat;
using ViewModels;

public partial class VersionControlGitOutgoingView : ReactiveUserControl<VersionControlGitOutgoingViewModel>
{
    public VersionControlGitOutgoingView()
    {
        // Everything set up here is disposed on deactivation and rebuilt on the next activation.
        this.WhenActivated(disposables =>
        {
            this.OneWayBind(ViewModel, viewModel => viewModel.OutgoingChangesCount, view => view.Title.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, viewModel => viewModel.CommandDispatcher, view => view.WorkingMemoryFileList.CommandHandler)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, viewModel => viewModel.SearchCommand, view => view.SearchButton.Command)
                .DisposeWith(disposables);

            // The success handler is empty; an error from the selection stream is shown through
            // ErrorViewModel, or dropped if none is registered.
            this
                .WhenAnyValue(view => view.ViewModel!.SelectedFile)
                .Select(_ => Unit.Default)
                .Subscribe(
                    _ =>
                    {
                    },
                    ex =>
                        _ = Locator
                            .Current.GetService<ErrorViewModel>()
                            ?.ShowErrorAsync("Workspace: Selected File Status", ex.Message, "problem"))
                .DisposeWith(disposables);
        });

        InitializeComponent();
    }
}
