/*
 * Code-behind for the branch dialog window: it hands the given view model to Catel's DataWindow in
 * OK/Cancel mode, then loads the XAML layout.
 */
using Catel.Windows;

namespace EldeTia.UI.ViewModels
{
    /// <summary>
    /// Interaction logic for VersionControlBranchDialog.xaml
    /// </summary>
    public partial class VersionControlBranchDialog : DataWindow
    {
        public VersionControlBranchDialog(VersionControlBranchDialogViewModel viewModel)
            : base(viewModel, DataWindowMode.OkCancel, true)
        {
            InitializeComponent();
        }
    }
}
