/*
 * Stash window, built as a custom-mode data window with no default button and inline info bar
 * messages. On closing, focus returns to the owner window when there is one.
 */
namespace EldeTia.UI.Views
{
    using System.ComponentModel;

    using Catel.Windows;

    public partial class VersionControlGitStashView
    {
        public VersionControlGitStashView(ViewModels.VersionControlGitStashViewModel viewModel)
            : base(viewModel, DataWindowMode.Custom, null, DataWindowDefaultButton.None, true, InfoBarMessageControlGenerationMode.Inline, true)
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
