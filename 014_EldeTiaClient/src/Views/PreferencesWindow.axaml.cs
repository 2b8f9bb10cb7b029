/*
 * Closes this preferences window when the view model raises its close interaction, notifies the
 * view model once the window has closed, then drops the view model and disposes the activation
 * subscription.
 */
using System;
using Avalonia.Controls;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System.Reactive.Disposables;
using EldeTia.Client.ViewModels;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;

namespace EldeTia.Client.Views;

public partial class PreferencesWindow : ReactiveWindow<PreferencesViewModel>, IDisposable
{
	private readonly CompositeDisposable _disposables = new();

	public PreferencesWindow()
	{
		InitializeComponent();
		this.WhenActivated(disposables =>
		{
			// The handler lives only while the window is active, and ViewModel must already be set
			// at activation.
			ViewModel!.CloseInteraction.RegisterHandler(CloseWindow).DisposeWith(disposables);
		}).DisposeWith(_disposables);
	}

	protected override void OnClosed(EventArgs e)
	{
		// This runs before Dispose clears ViewModel.
		ViewModel?.Close();
		base.OnClosed(e);
		Dispose();
	}

	/// <summary>
	/// The interaction input is ignored; the request is answered with true and always closes the
	/// window.
	/// </summary>
	private void CloseWindow(IInteractionContext<ViewModelBase, bool> obj)
	{
		obj.SetOutput(true);
		Close();
	}

	#region IDisposable implementation

	public void Dispose()
	{
		ViewModel = null;
		_disposables?.Dispose();
	}

	#endregion IDisposable implementation
}
