/*
 * Binds the package manager view to its view model through the Catel user control base.
 */
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Views
{
    /// <summary>
    /// Interaction logic for PackageManagerView.xaml
    /// </summary>
    public partial class PackageManagerView : Catel.Windows.Controls.UserControl
    {
        public PackageManagerView(PackageManagerViewModel viewModel) : base(viewModel)
        {
            InitializeComponent();
        }
    }
}
