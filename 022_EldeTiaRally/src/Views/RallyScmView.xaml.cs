/*
 * Code-behind for a Catel data window bound to the given SCM view model in Catel's Custom mode.
 */
using System.Windows;
using Catel.Windows;
using EldeTia.Rally.ViewModels;

namespace EldeTia.Rally.Views
{
	/// <summary>
	/// Interaction logic for RallyScmView.xaml
	/// </summary>
	public partial class RallyScmView
	{
        public RallyScmView(RallyScmViewModel viewModel) : base(viewModel, DataWindowMode.Custom)
        {
            InitializeComponent();
        }
    }
}
