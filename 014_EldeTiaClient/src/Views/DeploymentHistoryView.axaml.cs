/*
 * Keeps an AvaloniaEdit editor in sync with the view model's log text while the view is active,
 * attaching the colorizer only once.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive;

namespace EldeTia.Client.Views;

public partial class DeploymentHistoryView : BaseUserControl<DeploymentHistoryViewModel>
{
	/// <summary>
	/// One instance is kept so the Contains check can find it again when the view is activated
	/// again.
	/// </summary>
	private readonly LogColorizer _logColorizer = new LogColorizer();

	public DeploymentHistoryView()
	{
		InitializeComponent();

		this.WhenActivated(disposables =>
		{
			// With no view model, activation sets up nothing.
			if (ViewModel is null) return;

			// Add color highlighter
			if (!LogOutputEditor.TextArea.TextView.LineTransformers.Contains(_logColorizer))
				LogOutputEditor.TextArea.TextView.LineTransformers.Add(_logColorizer);

			ViewModel
				.WhenAnyValue(vm => vm.LogOutput)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(text =>
				{
					// A null log clears the editor, and each change replaces the whole text.
					LogOutputEditor.Document.Text = text ?? string.Empty;
				})
				.DisposeWith(disposables);
		});
	}
}
