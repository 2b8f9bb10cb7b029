/*
 * Code-behind for the checkout dialog, a custom-mode data window with inline info bar messages
 * that activates its owner again while closing.
 */
using System.ComponentModel;
using Catel.Windows;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
    public partial class VersionControlCheckoutDialogView
    {
        public VersionControlCheckoutDialogView(VersionControlCheckoutDialogViewModel viewModel) : base(viewModel, DataWindowMode.Custom, null, DataWindowDefaultButton.None, true, InfoBarMessageControlGenerationMode.Inline, true)
        {
            InitializeComponent();
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
