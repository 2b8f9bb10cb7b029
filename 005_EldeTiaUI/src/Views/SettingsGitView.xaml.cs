using System.Windows;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for SettingsGitView.xaml
    /// </summary>
    public partial class SettingsGitView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsGitView"/> class.
        /// </summary>
        public SettingsGitView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs on Closing, before the window is gone, so the owner gets focus back instead of
        /// another application window.
        /// </summary>
        private void DataWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Owner may be null when the window was shown without one; then nothing is activated.
            Owner?.Activate();
        }

    }
}
