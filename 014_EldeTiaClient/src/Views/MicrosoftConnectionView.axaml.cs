/*
 * While the view is active, it answers every close request raised through its view model's
 * interaction with true.
 */
using System.Reactive.Disposables;
using Avalonia.Reactive;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class MicrosoftConnectionView : ReactiveUserControl<MicrosoftConnectionViewModel>
{
    public MicrosoftConnectionView()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // The handler lives only while the view is activated and is removed on deactivation;
            // ViewModel must already be set by then.
            ViewModel!.CloseInteraction.RegisterHandler(Close)
                .DisposeWith(disposables);
        });
    }

    private static void Close(IInteractionContext<ViewModelBase, bool> interaction)
    {
        interaction.SetOutput(true);
    }
}
