/*
 * Shows stash details from the view model it is given, closes when that view model raises
 * CloseRequested, and runs its view-stash command on a double tap while a stash is selected.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using EldeTia.Client.ViewModels;
using EldeTia.VersionControl;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class VersionControlGitStashWindow : Window
{
	public VersionControlGitStashWindow()
	{
		InitializeComponent();
	}

	public VersionControlGitStashWindow(VersionControlGitStashDetailsViewModel viewModel) : this()
	{
		DataContext = viewModel;
		viewModel.CloseRequested += (_, _) => Close();
	}

	private void DataGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
	{
		if (DataContext is VersionControlGitStashDetailsViewModel vm && vm.SelectedStash != null)
		{
			// Execute only returns an observable, and the command runs when that observable is
			// subscribed, so the empty Subscribe is what runs it.
			vm.ViewStashCommand.Execute().Subscribe(_ => { });
		}
	}
}
