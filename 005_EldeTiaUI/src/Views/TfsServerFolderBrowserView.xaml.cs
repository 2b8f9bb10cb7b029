/*
 * Code-behind for the TFS server folder browser, a custom-mode data window with Ok and Cancel
 * buttons bound to view model commands and no info bar. It activates its owner again while
 * closing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using EldeTia.UI.ViewModels;
using Catel.Windows;

namespace EldeTia.UI.Views
{
    public partial class TfsServerFolderBrowserView
    {
        /// <summary>
        /// Static, so every instance of this view shares one list. Ok is the default button and
        /// Cancel is the cancel button.
        /// </summary>
        private static List<DataWindowButton> _customButtons = new List<DataWindowButton>
        {
            new DataWindowButton("Ok", "OkCommand") { IsDefault = true },
            new DataWindowButton("Cancel", "CancelCommand") { IsCancel = true }
        };

        public TfsServerFolderBrowserView(TfsServerFolderBrowserViewModel viewModel)
            : base(viewModel, DataWindowMode.Custom, _customButtons, DataWindowDefaultButton.None, true, InfoBarMessageControlGenerationMode.None, true)
        {
            InitializeComponent();
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
