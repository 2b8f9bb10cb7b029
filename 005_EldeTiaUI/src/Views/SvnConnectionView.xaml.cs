/*
 * Code-behind for a view that takes its view model through the constructor, hands it to the base
 * class, then builds the XAML-defined controls.
 */
using System.Windows.Controls;
using Catel.Windows.Controls;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for SvnConnectionView.xaml
    /// </summary>
    public partial class SvnConnectionView
    {
        public SvnConnectionView(SvnConnectionViewModel viewModel) : base(viewModel)
        {
            // Loads the markup, so the named controls exist only after this call.
            InitializeComponent();
        }
    }
}
