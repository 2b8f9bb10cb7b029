/*
 * Binds a view model as data context, closes when it raises its close event, and runs its diff
 * command on a double-tap with a file selected.
 */
namespace EldeTia.Client.Views;

using System;
using Avalonia.Controls;
using Avalonia.Input;
using EldeTia.Client.ViewModels;

public partial class VersionControlGitStashFilesWindow : Window
{
	public VersionControlGitStashFilesWindow()
	{
		this.InitializeComponent();
	}

	public VersionControlGitStashFilesWindow(VersionControlGitStashFilesViewModel viewModel) : this()
	{
		this.DataContext = viewModel;
		viewModel.CloseRequested += (sender, args) => this.Close();
	}

	private void ListBox_DoubleTapped(object? sender, TappedEventArgs e)
	{
		if (this.DataContext is VersionControlGitStashFilesViewModel viewModel && viewModel.SelectedFile != null)
		{
			// Execute returns a cold observable, so subscribing is what runs the command.
			viewModel.ViewDiffCommand.Execute().Subscribe(_ => { });
		}
	}
}
