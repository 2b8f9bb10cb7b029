/*
 * Code-behind for a user control whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using EldeTia.Client.ViewModels;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class DeploymentFileSubView : UserControl
{
    public DeploymentFileSubView()
    {
        InitializeComponent();
    }
}
