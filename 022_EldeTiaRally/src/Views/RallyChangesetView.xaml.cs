/*
 * Code-behind for a Catel data window that shows a changeset view model and gives focus back to
 * its owner window when it closes.
 */
using Catel.Windows;
using EldeTia.Rally.ViewModels;
using System.ComponentModel;

namespace EldeTia.Rally.Views
{
	/// <summary>
	/// Interaction logic for RallyChangesetView.xaml
	/// </summary>
	public partial class RallyChangesetView
    {
        public RallyChangesetView(RallyChangesetViewModel viewModel) : base(viewModel, DataWindowMode.Custom) 
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null-conditional, so a window with no owner just closes.
        /// </summary>
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
