using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views {

	/// <summary>
	/// Dialog for cloning a Git repository or an Azure DevOps / Team Foundation Server project
	/// into a local directory. The version control ComboBox decides which panel of fields
	/// under it is visible.
	/// </summary>
	public partial class VersionControlCloneWindow : BaseWindow<VersionControlCloneViewModel> {

		public VersionControlCloneWindow() {
			// Loads the paired XAML, whose compiled bindings expect a VersionControlCloneViewModel
			// as DataContext; the Git and TFS panels show according to its IsGit and IsTfs.
			InitializeComponent();
		}
	}
}
