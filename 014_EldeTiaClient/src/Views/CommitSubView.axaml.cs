/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace EldeTia.Client.Views;

public partial class CommitSubView : UserControl
{
	public CommitSubView()
	{
		InitializeComponent();
	}
}
