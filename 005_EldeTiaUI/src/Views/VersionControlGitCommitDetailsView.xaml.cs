/*
 * Code-behind for the Git commit details window, built from its view model alone. When the window
 * closes, its owner, if any, is activated again.
 */
using System.ComponentModel;
using EldeTia.UI.ViewModels;
using Catel.Windows;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for VersionControlGitCommitDetailsView.xaml
    /// </summary>
    public partial class VersionControlGitCommitDetailsView
    {
        public VersionControlGitCommitDetailsView(VersionControlGitCommitDetailsViewModel viewModel)
            : base(viewModel)
        {
            InitializeComponent();
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
