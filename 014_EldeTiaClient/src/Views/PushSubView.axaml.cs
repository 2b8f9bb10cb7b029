/*
 * Avalonia user control whose visual content is defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace EldeTia.Client.Views;

public partial class PushSubView : UserControl
{
	public PushSubView()
	{
		// Builds the child controls from the XAML markup.
		InitializeComponent();
	}
}
