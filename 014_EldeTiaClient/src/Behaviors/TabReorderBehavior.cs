using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using EldeTia.Client.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Cursor = Avalonia.Input.Cursor;
using Point = Avalonia.Point;

namespace EldeTia.Client.Behaviors
{
  /// <summary>
  /// Provides drag-to-reorder functionality for TabControl items.
  /// Tracks the dragged tab and moves it in the ItemsSource collection
  /// in real-time as the user drags over other tabs.
  /// Shows a visual insertion indicator on the target tab during drag.
  /// </summary>
  public class TabReorderBehavior
  {
    #region Attached Property - IsEnabled

    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<TabReorderBehavior, TabControl, bool>("IsEnabled", false);

    public static bool GetIsEnabled(TabControl element) =>
        element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(TabControl element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    static TabReorderBehavior()
    {
      IsEnabledProperty.Changed.AddClassHandler<TabControl>(OnIsEnabledChanged);
    }

    #endregion

    #region Drag State

    /// <summary>
    /// Drag state is static, so all enabled tab controls share one drag at a time.
    /// </summary>
    private static Point _dragStartPoint;
    private static bool _isDragging;
    private static TabItem? _draggedTab;
    private static TabItem? _lastHighlightedTab;
    private static bool _lastHighlightIsAfter;

    private const double DRAG_THRESHOLD = 8;
    private const double DRAGGED_TAB_OPACITY = 0.5;

    // A vivid blue insertion bar - thick and bright so it's clearly
    // visible regardless of theme or monitor contrast settings
    private static readonly IBrush _insertionBarBrush = new SolidColorBrush(
        Color.FromArgb(200, 0, 120, 212));  // blue with alpha

    #endregion

    #region Event Handlers

    private static void OnIsEnabledChanged(TabControl tabControl, AvaloniaPropertyChangedEventArgs e)
    {
      // Handlers are added on enable and removed on disable, so toggling off stops all drag
      // handling.
      if (e.NewValue is true)
      {
        tabControl.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        tabControl.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble);
        tabControl.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble);
        tabControl.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Bubble);
      }
      else
      {
        tabControl.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        tabControl.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        tabControl.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        tabControl.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
      }
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
      if (sender is not TabControl tabControl)
        return;

      var point = e.GetCurrentPoint(tabControl);
      if (!point.Properties.IsLeftButtonPressed)
        return;

      var tabItem = FindTabItem(e.Source as Visual);
      if (tabItem is null)
        return;

      _dragStartPoint = e.GetPosition(tabControl);
      _draggedTab = tabItem;
      // A press only arms a drag; it stays false until the threshold is crossed in OnPointerMoved.
      _isDragging = false;
    }

    private static void OnPointerMoved(object? sender, PointerEventArgs e)
    {
      if (sender is not TabControl tabControl || _draggedTab is null)
        return;

      var currentPoint = e.GetPosition(tabControl);
      var diff = currentPoint - _dragStartPoint;

      // Only horizontal travel past 8 units starts a drag, so clicks and vertical jitter still
      // just select the tab.
      if (!_isDragging && System.Math.Abs(diff.X) > DRAG_THRESHOLD)
      {
        _isDragging = true;
        _draggedTab.Opacity = DRAGGED_TAB_OPACITY;
        _draggedTab.Cursor = new Cursor(StandardCursorType.DragMove);
      }

      if (!_isDragging)
        return;

      // Find the tab item under the pointer position
      var targetTab = FindTabItemAtPoint(tabControl, e);

      // Determine if we're hovering over the left or right half of the target tab
      var insertAfter = false;
      if (targetTab is not null && targetTab != _draggedTab)
      {
        var posInTarget = e.GetPosition(targetTab);
        // Past half the target's width counts as inserting after it, e.g. with a 120-wide tab, X
        // above 60 draws the bar on the right edge.
        insertAfter = posInTarget.X > targetTab.Bounds.Width / 2;
      }

      // Update visual insertion indicator on every pointer move
      UpdateInsertionIndicator(targetTab, insertAfter);

      // Moving the item only when over a different tab stops a tab from swapping with itself while
      // the pointer is still on it.
      if (targetTab is null || targetTab == _draggedTab)
        return;

      // Get the ItemsSource as an ObservableCollection
      if (tabControl.ItemsSource is not ObservableCollection<ViewModelBase> collection)
        return;

      if (_draggedTab.DataContext is not ViewModelBase draggedVm)
        return;
      if (targetTab.DataContext is not ViewModelBase targetVm)
        return;

      var draggedIndex = collection.IndexOf(draggedVm);
      var targetIndex = collection.IndexOf(targetVm);

      // IndexOf gives -1 when the view model is not in this collection; equal indices mean the
      // move already happened on an earlier event.
      if (draggedIndex < 0 || targetIndex < 0 || draggedIndex == targetIndex)
        return;

      // Move the item in the collection as the drag progresses
      collection.Move(draggedIndex, targetIndex);
    }

    private static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
      // Release and capture loss both end the drag so opacity, cursor and the bar are reset
      // however the gesture ends.
      CleanupDragState();
    }

    private static void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
      CleanupDragState();
    }

    private static void CleanupDragState()
    {
      if (_draggedTab is not null)
      {
        _draggedTab.Opacity = 1.0;
        _draggedTab.Cursor = Cursor.Default;
      }

      ClearInsertionIndicator();
      // Clearing the dragged tab makes further pointer moves no-ops until the next press.
      _draggedTab = null;
      _isDragging = false;
    }

    /// <summary>
    /// Applies the thick blue insertion bar to the target tab and
    /// tracks the currently highlighted tab for cleanup.
    /// </summary>
    private static void UpdateInsertionIndicator(TabItem? targetTab, bool insertAfter)
    {
      // If the target changed, clear the old tab first (applies to null too)
      if (_lastHighlightedTab is not null && _lastHighlightedTab != targetTab)
      {
        ClearInsertionIndicator();
      }

      // No valid target yet (e.g. leftmost tab area too far left)
      if (targetTab is null || targetTab == _draggedTab)
      {
        ClearInsertionIndicator();
        return;
      }

      // Apply highlight if this is a new target or the side changed
      if (_lastHighlightedTab != targetTab || _lastHighlightIsAfter != insertAfter)
      {
        ClearInsertionIndicator();

        targetTab.BorderBrush = _insertionBarBrush;
        // The bar is drawn as a 3-unit border on one side only, replacing any existing border on
        // that tab.
        targetTab.BorderThickness = insertAfter
          ? new Thickness(0, 0, 3, 0)   // right side bar
          : new Thickness(3, 0, 0, 0);  // left side bar

        _lastHighlightedTab = targetTab;
        _lastHighlightIsAfter = insertAfter;
      }
    }

    /// <summary>
    /// Removes the insertion indicator from the currently highlighted tab.
    /// </summary>
    private static void ClearInsertionIndicator()
    {
      if (_lastHighlightedTab is not null)
      {
        // Reset to no brush and zero thickness, which discards whatever border the tab had before
        // highlighting.
        _lastHighlightedTab.BorderBrush = null;
        _lastHighlightedTab.BorderThickness = new Thickness(0);
        _lastHighlightedTab = null;
      }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Walks up the visual tree from the source to find a TabItem.
    /// </summary>
    private static TabItem? FindTabItem(Visual? visual)
    {
      var current = visual;
      while (current is not null)
      {
        if (current is TabItem tabItem)
          return tabItem;
        // Walks upward because the event source is usually a child element inside the TabItem
        // header.
        current = current.GetVisualParent();
      }
      return null;
    }

    /// <summary>
    /// Finds the TabItem that the pointer is currently over in the TabControl.
    /// </summary>
    private static TabItem? FindTabItemAtPoint(TabControl tabControl, PointerEventArgs e)
    {
      // Returns the first TabItem whose bounds contain the pointer, in visual tree order; the
      // edges count as inside.
      foreach (var child in tabControl.GetVisualDescendants())
      {
        if (child is TabItem tabItem)
        {
          var pos = e.GetPosition(tabItem);
          if (pos.X >= 0 && pos.X <= tabItem.Bounds.Width &&
              pos.Y >= 0 && pos.Y <= tabItem.Bounds.Height)
          {
            return tabItem;
          }
        }
      }
      return null;
    }

    #endregion
  }
}
