using Telerik.Windows.Controls;

namespace EldeTia.UI.Views
{
    using Catel.Windows;
    using System.ComponentModel;

    using EldeTia.UI.ViewModels;

    /// <summary>
    /// Interaction logic for DeploymentWeightingsView
    /// </summary>
    public partial class DeploymentWeightingsView : DataWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentWeightingsView" /> class.
        /// </summary>
        public DeploymentWeightingsView(DeploymentWeightingsViewModel viewModel)
            : base(viewModel)
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Activates the owner while this window closes, so focus returns to the owner window.
        /// Nothing happens when there is no owner.
        /// </summary>
        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            this.Owner?.Activate();
        }
    }
}
