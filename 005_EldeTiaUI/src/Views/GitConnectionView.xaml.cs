/*
 * Code-behind for a view built on a GitConnectionViewModel, where a Windows Forms folder browser
 * lets the user pick a local directory whose path is written into LocalDirectoryTextBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for GitConnectionView.xaml
    /// </summary>
    public partial class GitConnectionView
    {
        public GitConnectionView(GitConnectionViewModel viewModel)
            : base(viewModel)
        {
            InitializeComponent();
        }

        private void Button_Click_SelectLocalDirectory(object sender, RoutedEventArgs e)
        {
            using(var folderBrowserDialog = new FolderBrowserDialog())
            {
                DialogResult result = folderBrowserDialog.ShowDialog();

                // A cancelled dialog leaves the text box unchanged, and the using block disposes
                // the dialog either way.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    LocalDirectoryTextBox.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }
    }
}
