/*
 * Stash details window: the constructor passes its view model to the base window, and closing
 * reactivates the owner window when one is set.
 */
namespace EldeTia.UI.Views
{
    using System.ComponentModel;

    public partial class VersionControlGitStashDetailsView
    {
        public VersionControlGitStashDetailsView(ViewModels.VersionControlGitStashDetailsViewModel viewModel)
            : base(viewModel)
        {
            InitializeComponent();
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            // Return focus to our parent view's window
            Owner?.Activate();
        }
    }
}
