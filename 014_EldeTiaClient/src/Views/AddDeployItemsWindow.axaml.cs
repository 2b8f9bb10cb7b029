/*
 * Avalonia window bound to an AddDeployItemsViewModel, which can close it by invoking its
 * CloseAction.
 */
using Avalonia.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class AddDeployItemsWindow : Window
{
    public AddDeployItemsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls are loaded before DataContext is
    /// set.
    /// </summary>
    public AddDeployItemsWindow(AddDeployItemsViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.CloseAction = Close;
    }
}
