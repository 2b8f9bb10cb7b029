/*
 * Code-behind for the incoming-changes view: it gives the view model the incoming grid's selected
 * items and answers the Find command by opening the search panel of a grid.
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
  /// Interaction logic for VersionControlGitIncomingView.xaml
  /// </summary>
  public partial class VersionControlGitIncomingView : UserControl
  {
    public VersionControlGitIncomingView(VersionControlGitIncomingViewModel viewModel) : base(viewModel)
    {
      InitializeComponent();
      viewModel.SelectedIncomingEntries = IncomingDataGrid.SelectedItems;
    }

    private void FindCommandHandler(object sender, ExecutedRoutedEventArgs e)
    {
      if (e.OriginalSource is DependencyObject dep)
      {
        RadGridView gridControl = dep.FindParent<RadGridView>();

        // No grid found leaves the event unhandled, so Find keeps routing to other handlers.
        if (gridControl != null)
        {
          gridControl.ShowSearchPanel = true;
          e.Handled = true;
        }
      }
    }
  }
}
