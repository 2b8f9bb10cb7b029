using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Foundation.Deployment.Model;

namespace EldeTia.Client.Views;

public partial class DeploymentView : BaseUserControl<DeploymentViewModel>
{
	/// <summary>
	/// -1 means no valid drop target; OnDrop ignores the drop while it holds this value.
	/// </summary>
	private int _dropTargetIndex = -1;

	public DeploymentView()
	{
		InitializeComponent();

		// Manual drop handling (like CheckBoxListView/ComponentView)
		TreeDataGrid.AddHandler(DragDrop.DragOverEvent, OnDragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
		TreeDataGrid.AddHandler(DragDrop.DropEvent, OnDrop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
		TreeDataGrid.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
	}

	private void OnDragOver(object? sender, DragEventArgs e)
	{
		if (e.DataTransfer.Contains(DeploymentDragFormats.SingleItem) ||
			e.DataTransfer.Contains(DeploymentDragFormats.MultipleItems))
		{
			e.DragEffects = DragDropEffects.Move;

			// Get position relative to TreeDataGrid
			var dropPoint = e.GetPosition(TreeDataGrid);
			UpdateDropIndicator(dropPoint, true);
		}
		else
		{
			e.DragEffects = DragDropEffects.None;
			// Any other payload clears a stale indicator, so a later drop cannot reuse an old
			// target index.
			ClearHighlight();
		}
	}

	private void OnDragLeave(object? sender, DragEventArgs e)
	{
		ClearHighlight();
	}

	private void ClearHighlight()
	{
		DropIndicator.IsVisible = false;
		_dropTargetIndex = -1;
	}

	private void UpdateDropIndicator(Point position, bool isVisible)
	{
		if (!isVisible)
		{
			ClearHighlight();
			return;
		}

		// Find the TreeDataGridRowsPresenter inside TreeDataGrid
		var presenter = TreeDataGrid.GetVisualDescendants()
			.OfType<Avalonia.Controls.Primitives.TreeDataGridRowsPresenter>()
			.FirstOrDefault();

		if (presenter == null)
		{
			ClearHighlight();
			return;
		}

		// Get ALL row visuals from the presenter and sort by Y position
		var allRows = presenter.GetVisualChildren()
			.OfType<Control>()
			.OrderBy(r => r.Bounds.Top)
			.ToList();

		if (allRows.Count == 0)
		{
			ClearHighlight();
			return;
		}

		// Convert mouse position to presenter coordinate space
		var presenterPos = TreeDataGrid.TranslatePoint(position, presenter);

		if (presenterPos == null)
		{
			ClearHighlight();
			return;
		}

		var dropY = presenterPos.Value.Y;

		// Find which row contains or is closest to the drop Y position
		Control? targetRow = null;
		bool dropBefore = true;
		var targetRowIndex = -1;

		// allRows is sorted by Bounds.Top, so i follows screen order. A pointer in the bottom half
		// of row 2 gives index 3, and in the top half gives index 2.
		for (var i = 0; i < allRows.Count; i++)
		{
			var row = allRows[i];
			var rowTop = row.Bounds.Top;
			var rowBottom = row.Bounds.Bottom;
			var rowMid = (rowTop + rowBottom) / 2;

			// Check if drop is within this row
			if (dropY >= rowTop && dropY < rowBottom)
			{
				targetRow = row;
				targetRowIndex = i;
				dropBefore = dropY >= rowMid; // Bottom half = after the row, top half = before it
				break;
			}
		}

		// If not found, check if drop is in the gap between rows or beyond bounds
		if (targetRow == null && allRows.Count > 0)
		{
			// A pointer below the last row targets the end of the list: index Count, with the line
			// drawn at that row's bottom.
			var lastRow = allRows.Last();
			if (dropY >= lastRow.Bounds.Bottom)
			{
				// Below all rows
				targetRow = lastRow;
				targetRowIndex = allRows.Count - 1;
				dropBefore = true;
			}
		}

		if (targetRow == null && allRows.Count > 0)
		{
			// A pointer above the first row targets index 0, with the line at that row's top.
			var firstRow = allRows.First();
			if (dropY < firstRow.Bounds.Top)
			{
				// Above all rows
				targetRow = firstRow;
				targetRowIndex = 0;
				dropBefore = false;
			}
		}

		// A pointer in a gap between rows matches no branch, so the highlight is cleared and a
		// drop there does nothing.
		if (targetRow == null)
		{
			ClearHighlight();
			return;
		}

		// Store the drop index for use in OnDrop (insert before targetIndex)
		_dropTargetIndex = dropBefore ? targetRowIndex + 1 : targetRowIndex;

		var rowBounds = targetRow.Bounds;
		var indicatorY = dropBefore ? rowBounds.Bottom : rowBounds.Top;

		// Translate from presenter coordinates to TreeDataGrid coordinates
		var indicatorInTreeDataGrid = presenter.TranslatePoint(new Point(0, indicatorY), TreeDataGrid);

		if (indicatorInTreeDataGrid.HasValue)
		{
			var y = indicatorInTreeDataGrid.Value.Y;
			// The 1.5 offset moves the line up so that it straddles the row edge instead of
			// hanging below it.
			DropIndicator.Margin = new Thickness(0, y - 1.5, 0, 0);
			DropIndicator.IsVisible = true;
		}
	}

	private void OnDrop(object? sender, DragEventArgs e)
	{
		// Capture the drop index BEFORE clearing (ClearHighlight resets _dropTargetIndex)
		var dropTargetIndex = _dropTargetIndex;
		ClearHighlight();

		if (ViewModel == null || dropTargetIndex < 0)
			return;

		List<DynamicProxy<DeploymentItem>>? itemsToMove = null;

		if (e.DataTransfer.Contains(DeploymentDragFormats.SingleItem))
		{
			// Single item drag - check if it's part of a multi-selection
			var draggedItem = DeploymentDragFormats.GetDraggedItem();
			if (draggedItem != null)
			{
				var selectedItems = ViewModel.DeploymentSource?.RowSelection?.SelectedItems
					.OfType<DynamicProxy<DeploymentItem>>()
					.ToList();

				// Selection order is kept, so every selected item moves, not only the one under
				// the pointer.
				if (selectedItems != null && selectedItems.Contains(draggedItem))
				{
					// Dragged item is selected - move all selected items
					itemsToMove = selectedItems;
				}
				else
				{
					// Dragged item not selected - just move it alone
					itemsToMove = [draggedItem];
				}
			}
		}
		else if (e.DataTransfer.Contains(DeploymentDragFormats.MultipleItems))
		{
			itemsToMove = DeploymentDragFormats.GetDraggedItems();
		}

		if (itemsToMove == null || itemsToMove.Count == 0)
			return;

		// Clamp index to valid range
		dropTargetIndex = Math.Clamp(dropTargetIndex, 0, ViewModel.OrderedItems.Count);

		ViewModel.MoveItemsToIndex(itemsToMove, dropTargetIndex);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);

		if (e.Key == Key.Enter && ViewModel != null)
		{
			// Enter is marked handled after the base runs, so it does not bubble to parent
			// controls while a view model is attached.
			e.Handled = true;
		}
	}

	private void OnMoveToClick(object? sender, RoutedEventArgs e)
	{
		if (ViewModel == null)
			return;

		// Positions are 1-based. Zero, negative or non-numeric input is ignored without feedback.
		if (int.TryParse(MoveToPosition.Text, out var position) && position > 0)
		{
			ViewModel.MoveToCommand.Execute(position).Subscribe();
		}
	}
}
