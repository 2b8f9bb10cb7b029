/*
 * Code-behind for the merge conflicts view, which answers the Find command by opening the search
 * panel of the RadGridView that FindParent returns for the element raising the command.
 */
using System.Windows;
using System.Windows.Input;
using Catel.Windows.Controls;
using Telerik.Windows.Controls;
using EldeTia.UI.Extensions;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
  /// <summary>
  /// Interaction logic for VersionControlGitMergeConflictsView.xaml
  /// </summary>
  public partial class VersionControlGitMergeConflictsView : UserControl
  {
    public VersionControlGitMergeConflictsView(VersionControlGitMergeConflictsViewModel viewModel) : base(viewModel)
    {
      InitializeComponent();
    }

    private void FindCommandHandler(object sender, ExecutedRoutedEventArgs e)
    {
      if (e.OriginalSource is DependencyObject dep)
      {
        RadGridView gridControl = dep.FindParent<RadGridView>();

        if (gridControl != null)
        {
          gridControl.ShowSearchPanel = true;
          // Marking it handled stops the command routing further once a grid shows its panel.
          e.Handled = true;
        }
      }
    }
  }
}
