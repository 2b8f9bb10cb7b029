/*
 * Connection dialog code-behind that supplies Connect, Test and Cancel buttons, each bound by name
 * to a command on its view model, and reactivates the owner window when closing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Catel.Windows;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
  /// <summary>
  /// Interaction logic for TaskTrackingConnectionView.xaml
  /// </summary>
  public partial class TaskTrackingConnectionView : DataWindow
  {
    public TaskTrackingConnectionView(TaskTrackingConnectionViewModel viewModel)
     : base(viewModel, DataWindowMode.Custom, CustomButtons, DataWindowDefaultButton.None)
    {
      InitializeComponent();
    }

    /// <summary>
    /// Static initialization runs before any instance constructor, so the list is filled when
    /// passed to base; nameof keeps the command names in step with the view model.
    /// </summary>
    private static readonly System.Collections.Generic.List<DataWindowButton> CustomButtons =
      new System.Collections.Generic.List<DataWindowButton>
      {
        new DataWindowButton("Connect", nameof(TaskTrackingConnectionViewModel.ConnectCommand)) { IsDefault = true },
        new DataWindowButton("Test", nameof(TaskTrackingConnectionViewModel.TestCommand)) { IsDefault = false },
        new DataWindowButton("Cancel", nameof(TaskTrackingConnectionViewModel.CancelCommand)) { IsCancel = true }
      };

    private void DataWindow_Closing(object sender, CancelEventArgs e)
    {
      this.Owner?.Activate();
    }
  }
}
