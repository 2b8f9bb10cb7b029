/*
 * Code-behind for the outgoing view with separate unstaged and staged grids; both grids' selected
 * items go to the view model, and the Find command opens the search panel of the grid found for
 * its source.
 */
using System.Windows;
using System.Windows.Input;
using Catel.Windows.Controls;
using EldeTia.UI.Extensions;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
  /// <summary>
  /// Interaction logic for VersionControlTfsOutgoingView.xaml
  /// </summary>
  public partial class VersionControlTfsOutgoingView : UserControl
  {
    public VersionControlTfsOutgoingView(VersionControlTfsOutgoingViewModel viewModel) : base(viewModel)
    {
      InitializeComponent();
      // Both assignments need the grids that InitializeComponent creates.
      viewModel.SelectedUnstagedEntries = UnstagedDataGrid.SelectedItems;
      viewModel.SelectedStagedEntries = StagedDataGrid.SelectedItems;
    }

    private void FindCommandHandler(object sender, ExecutedRoutedEventArgs e)
    {
      if (e.OriginalSource is DependencyObject dep)
      {
        RadGridView gridControl = dep.FindParent<RadGridView>();

        if (gridControl != null)
        {
          gridControl.ShowSearchPanel = true;
          e.Handled = true;
        }
      }
    }
  }
}
