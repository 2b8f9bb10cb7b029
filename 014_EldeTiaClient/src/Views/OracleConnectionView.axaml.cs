/*
 * Avalonia view that, while active, answers its view model's close interaction with true, and
 * drops that handler when the view deactivates.
 */
namespace EldeTia.Client.Views
{
    using EldeTia.Client.ViewModels;
    using ReactiveUI;
    using Avalonia.ReactiveUI;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;

    public partial class OracleConnectionView : ReactiveUserControl<OracleConnectionViewModel>
    {
        public OracleConnectionView()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                // DisposeWith ties the registration to this activation, so repeated activations do
                // not stack up handlers.
                ViewModel.CloseInteraction.RegisterHandler(Close)
               .DisposeWith(disposables);
            });
        }

        private static void Close(IInteractionContext<ViewModelBase, bool> interaction)
        {
            interaction.SetOutput(true);
        }
    }
}
