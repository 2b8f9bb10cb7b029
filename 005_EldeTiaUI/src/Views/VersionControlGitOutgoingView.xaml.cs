/*
 * Connects the git outgoing view's unstaged and staged grids to its view model, and opens a grid's
 * search panel on the find command.
 */
using System.Windows;
using System.Windows.Input;
using EldeTia.UI.Extensions;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace EldeTia.UI.Views
{
    using Catel.Windows.Controls;

    using EldeTia.UI.ViewModels;

    /// <summary>
    /// Interaction logic for VersionControlGitOutgoingView
    /// </summary>
    public partial class VersionControlGitOutgoingView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VersionControlGitOutgoingView" /> class.
        /// </summary>
        public VersionControlGitOutgoingView(VersionControlGitOutgoingViewModel viewModel)
            : base(viewModel)
        {
            this.InitializeComponent();

            // Hands the view model the grids' SelectedItems collections right after
            // InitializeComponent has created the grids.
            viewModel.SelectedUnstagedEntries = this.UnstagedDataGrid.SelectedItems;
            viewModel.SelectedStagedEntries = this.StagedDataGrid.SelectedItems;
        }

        /// <summary>
        /// Walks up from the element that raised the find command to its enclosing RadGridView and
        /// shows that grid's search panel. If the command came from outside a grid, Handled stays
        /// false and the command keeps routing.
        /// </summary>
        private void FindCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            var originalSource = e.OriginalSource as DependencyObject;
            if (originalSource != null)
            {
                var radGridView = originalSource.FindParent<RadGridView>();
                if (radGridView != null)
                {
                    radGridView.ShowSearchPanel = true;
                    e.Handled = true;
                }
            }
        }

        private void RadButton_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
