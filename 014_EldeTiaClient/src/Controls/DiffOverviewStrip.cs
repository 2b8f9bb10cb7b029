/*
 * Draws a proportional map of a diff beside the editor. Each changed line becomes a coloured bar
 * at its share of the strip height, and the visible range is outlined. SetData and UpdateViewport
 * store the state and repaint, and Render reads it. A pointer press turns the click height into a
 * 0..1 fraction for listeners.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.Controls;

/// <summary>
/// Narrow strip beside a diff editor marking where the changes are in the whole document, with the
/// visible part outlined; a click asks to scroll to that proportion of the document.
/// </summary>
public class DiffOverviewStrip : Control
{
    private readonly DiffColorScheme _scheme = DiffColorScheme.Current;
    private List<(int LineNumber, ChangeType ChangeType)> _changes = new();
    private int _lineCount;
    private double _viewportStart;
    private double _viewportEnd;

    /// <summary>Raised with the clicked position as a proportion (0..1) of the strip height.</summary>
    public event Action<double>? ScrollRequested;

    public void SetData(int lineCount, List<(int LineNumber, ChangeType ChangeType)> changes)
    {
        _lineCount = lineCount;
        _changes = changes;
        InvalidateVisual();
    }

    public void UpdateViewport(double start, double end)
    {
        _viewportStart = start;
        _viewportEnd = end;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var height = Bounds.Height;
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(15, 128, 128, 128)), new Rect(Bounds.Size));
        // With no lines there is nothing to divide by, so no marks are drawn.
        if (_lineCount > 0)
        {
            // Marks are at least 2 pixels tall so lone lines stay visible. For example, height 400
            // with 1000 lines gives 0.4, which is raised to 2.
            var markHeight = Math.Max(2, height / _lineCount);
            foreach (var (lineNumber, changeType) in _changes)
            {
                IBrush? brush = changeType switch
                {
                    ChangeType.Inserted => _scheme.GutterAdded,
                    ChangeType.Deleted => _scheme.GutterDeleted,
                    ChangeType.Modified => _scheme.GutterModified,
                    _ => null
                };
                if (brush != null)
                    context.FillRectangle(brush, new Rect(0, (lineNumber - 1) * height / _lineCount, Bounds.Width, markHeight));
            }
        }
        // Start and end are fractions of the document, scaled by the height. An empty or inverted
        // range draws no outline.
        if (_viewportEnd > _viewportStart)
            context.DrawRectangle(new Pen(Brushes.Gray), new Rect(0.5, _viewportStart * height, Bounds.Width - 1, (_viewportEnd - _viewportStart) * height));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A zero-height strip would divide by zero.
        if (Bounds.Height <= 0)
            return;
        ScrollRequested?.Invoke(Math.Clamp(e.GetPosition(this).Y / Bounds.Height, 0, 1));
        e.Handled = true;
    }
}
