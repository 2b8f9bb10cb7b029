/*
 * Keeps the two diff editors scrolled together and sizes a horizontal scroll bar shared by both
 * sides. Each vertical scroll handler copies its editor's offset to the other, and a shared flag
 * stops the echoed event from bouncing back. The idle handler turns fast-scroll mode off on both
 * renderers and repaints both views.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Rendering;
using EldeTia.Client.Controls;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.Views;

public partial class SideBySideDiffWindow : Window
{
    private void OnLeftScrollChanged(object? s, EventArgs e)
    {
        // The other editor's ScrollToVerticalOffset re-raises its scroll event; the flag makes
        // that call return here, and finally clears it even if scrolling throws.
        if (_isSyncing) return;
        _isSyncing = true;
        try
        {
            _rightEditor.ScrollToVerticalOffset(_leftEditor.VerticalOffset);
        }
        finally
        {
            _isSyncing = false;
        }
    }

    private void OnRightScrollChanged(object? s, EventArgs e)
    {
        if (_isSyncing) return;
        _isSyncing = true;
        try
        {
            _leftEditor.ScrollToVerticalOffset(_rightEditor.VerticalOffset);
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// Called when scroll has been idle for the debounce interval.
    /// Re-enables diff rect rendering and refreshes all text views.
    /// </summary>
    private void OnScrollIdle(object? sender, EventArgs e)
    {
        _scrollIdleTimer.Stop();

        if (_leftDiffRenderer != null)
            _leftDiffRenderer.FastScrollMode = false;
        if (_rightDiffRenderer != null)
            _rightDiffRenderer.FastScrollMode = false;

        _leftEditor?.TextArea.TextView.InvalidateVisual();
        _rightEditor?.TextArea.TextView.InvalidateVisual();
    }

    private void UpdateSharedScrollBar()
    {
        var leftMaxH = Math.Max(0, _leftScrollViewer.Extent.Width - _leftScrollViewer.Viewport.Width);
        var rightMaxH = Math.Max(0, _rightScrollViewer.Extent.Width - _rightScrollViewer.Viewport.Width);
        // Example: left extent 1200 and viewport 800 give 400, right 900 and 800 give 100, so the
        // maximum is 400; the bar hides only when both are 0.
        var maxH = Math.Max(leftMaxH, rightMaxH);
        var viewportW = Math.Max(_leftScrollViewer.Viewport.Width, _rightScrollViewer.Viewport.Width);

        _sharedHorizontalScrollBar.Maximum = maxH;
        _sharedHorizontalScrollBar.ViewportSize = viewportW;
        // A page step is 90% of the viewport, floored at 100, so width 80 gives 100.
        _sharedHorizontalScrollBar.LargeChange = Math.Max(viewportW * 0.9, 100);
        _sharedHorizontalScrollBar.SmallChange = 80;
        _sharedHorizontalScrollBar.IsVisible = maxH > 0;
    }
}
