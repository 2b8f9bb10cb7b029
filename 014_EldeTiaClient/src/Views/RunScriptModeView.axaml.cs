/*
 * Avalonia window that closes itself when its view model's close interaction is raised, answering
 * that interaction with true.
 */
using Avalonia.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class RunScriptModeView : Window
{
    public RunScriptModeView()
    {
        InitializeComponent();
        // Registers the close handler only when a RunScriptModeViewModel is already the
        // DataContext once initialization finishes.
        if (DataContext is RunScriptModeViewModel viewModel)
        {
            viewModel.CloseInteraction.RegisterHandler(interaction =>
            {
                Close();
                interaction.SetOutput(true);
            });
        }
    }

    public RunScriptModeView(RunScriptModeViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // Registered here because this() ran before this DataContext was assigned.
        viewModel.CloseInteraction.RegisterHandler(interaction =>
        {
            Close();
            interaction.SetOutput(true);
        });
    }
}
