/*
 * Shows SQL text in an AvaloniaEdit editor with SQL syntax highlighting, and lets Shift plus the
 * mouse wheel scroll it sideways. While the view is active, it answers the view model's copy and
 * find interactions. It registers these handlers on activation and disposes them with the
 * activation scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using AvaloniaEdit;
using EldeTia.Client.Controls;
using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace EldeTia.Client.Views;

public partial class ReadOnlySqlViewerView : BaseUserControl<ReadOnlySqlViewerViewModel>
{
	public ReadOnlySqlViewerView()
	{
		InitializeComponent();

		SqlTextEditor.SyntaxHighlighting = SyntaxHighlightingProvider.GetSqlDefinition();

		this.WhenActivated(disposables =>
		{
			if (ViewModel is null) return;

			// Pass horizontal wheel/gesture scrolling in the SQL preview directly
			// to AvalonEdit's internal ScrollViewer regardless of file length.
			SqlTextEditor.AddHandler(
				InputElement.PointerWheelChangedEvent,
				OnEditorWheelHorizontalPan,
				RoutingStrategies.Bubble,
				handledEventsToo: false);

			ViewModel.CopyInteraction.RegisterHandler(async context =>
			{
				// Copy acts only on a non-empty selection, but the output is set either way so the
				// interaction always completes.
				if (SqlTextEditor?.TextArea.Selection.IsEmpty == false)
				{
					var text = SqlTextEditor.TextArea.Selection.GetText();
					// With no top level or clipboard, a completed task is awaited and nothing is
					// copied.
					await (TopLevel.GetTopLevel(SqlTextEditor)?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask);
				}
				context.SetOutput(System.Reactive.Unit.Default);
			}).DisposeWith(disposables);

			ViewModel.FindInteraction.RegisterHandler(context =>
			{
				if (SqlTextEditor is not null)
				{
					SqlTextEditor.TextArea.Focus();
					SqlTextEditor.SearchPanel.Open();
					// Reactivate is posted to the dispatcher rather than called directly, so it
					// runs after Open has returned.
					Avalonia.Threading.Dispatcher.UIThread.Post(
						SqlTextEditor.SearchPanel.Reactivate,
						Avalonia.Threading.DispatcherPriority.Input);
				}
				context.SetOutput(System.Reactive.Unit.Default);
			}).DisposeWith(disposables);
		});
	}

	private void OnEditorWheelHorizontalPan(object? sender, PointerWheelEventArgs e)
	{
		if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift))
			return;

		var scrollViewer = SqlTextEditor?.FindDescendantOfType<ScrollViewer>();
		// There is no horizontal range when the content fits the viewport.
		if (scrollViewer is null || scrollViewer.Extent.Width <= scrollViewer.Viewport.Width)
			return;

		var maxX = Math.Max(0, scrollViewer.Extent.Width - scrollViewer.Viewport.Width);
		// Each wheel unit moves 80 pixels; with Delta.Y = 1 and offset 50, the result 50 - 80 is
		// clamped to 0.
		var newX = Math.Clamp(scrollViewer.Offset.X - e.Delta.Y * 80, 0, maxX);
		scrollViewer.Offset = new Vector(newX, scrollViewer.Offset.Y);
		e.Handled = true;
	}
}
