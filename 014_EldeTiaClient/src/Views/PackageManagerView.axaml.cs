/*
 * Avalonia code-behind whose constructor only loads the controls defined in the view's markup.
 */
using Avalonia.Controls;

using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class PackageManagerView : BaseUserControl<PackageManagerViewModel>
{
	public PackageManagerView()
	{
		InitializeComponent();
	}
}
