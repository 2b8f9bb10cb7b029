/*
 * Window showing a template summary. It passes its data grid's selection to the view model and
 * brings its owner back to the front when it closes.
 */
namespace EldeTia.UI.Views
{
    using System.Windows;
    using EldeTia.UI.ViewModels;
    using Catel.Windows;

    /// <summary>
    /// Interaction logic for TemplateSummaryView.xaml
    /// </summary>
    public partial class TemplateSummaryView : DataWindow
    {
        public TemplateSummaryView(TemplateSummaryViewModel viewModel) : base(viewModel)
        {
            InitializeComponent();
            // Gives the view model the grid's live selection collection, so it can read what the
            // user has selected.
            viewModel.SelectedItems = DataGrid.SelectedItems;
        }

        private void DataWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
