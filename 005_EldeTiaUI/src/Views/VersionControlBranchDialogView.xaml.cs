/*
 * Code-behind for the version control branch dialog. It is a custom-mode data window with no given
 * buttons and inline info bar messages, and it activates its owner window again while closing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EldeTia.SqlServer;
using EldeTia.UI.ViewModels;
using Telerik.Windows.Controls;
using Catel.Windows;

namespace EldeTia.UI.Views
{
    public partial class VersionControlBranchDialogView
    {
        public VersionControlBranchDialogView(VersionControlBranchDialogViewModel viewModel) : base(viewModel, DataWindowMode.Custom, null, DataWindowDefaultButton.None, true, InfoBarMessageControlGenerationMode.Inline, true)
        {
            InitializeComponent();
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
