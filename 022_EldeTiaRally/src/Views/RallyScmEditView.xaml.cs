/*
 * Code-behind for a Catel data window built with the parameterless base constructor; it
 * reactivates its owner when closing.
 */
using System.Windows;
using Catel.Windows;
using EldeTia.Rally.ViewModels;
using System.ComponentModel;

namespace EldeTia.Rally.Views
{
	/// <summary>
	/// Interaction logic for RallyScmEditView.xaml
	/// </summary>
	public partial class RallyScmEditView
    {
        public RallyScmEditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Skipped when no owner is set.
        /// </summary>
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
