/*
 * Draws a 4-pixel colored bar beside each visible line marked inserted, deleted or modified, in
 * the gutter colors of the scheme that was current when the margin was created. Callers replace
 * the per-line change map with SetDiffData, which redraws at once; the margin also redraws
 * whenever the attached text view's visual lines change.
 */
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.Controls;

/// <summary>
/// A thin colored bar margin showing diff change indicators for the original editor.
/// </summary>
public class DiffChangeIndicatorMargin : AbstractMargin
{
    private readonly Dictionary<int, ChangeType> _lineChanges = new();
    /// <summary>
    /// Read once from DiffColorScheme.Current, so a later theme change doesn't alter these colors.
    /// </summary>
    private readonly DiffColorScheme _scheme;
    private const double BarWidth = 4;

    public DiffChangeIndicatorMargin()
    {
        _scheme = DiffColorScheme.Current;
    }

    /// <summary>
    /// Set the pre-computed diff data.
    /// </summary>
    public void SetDiffData(IEnumerable<(int lineNumber, ChangeType changeType)> diffData)
    {
        _lineChanges.Clear();
        foreach (var (lineNumber, changeType) in diffData)
        {
            // For a repeated line number, the last entry wins.
            _lineChanges[lineNumber] = changeType;
        }
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        return new Size(BarWidth, 0);
    }

    protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
    {
        if (oldTextView != null)
            oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
        base.OnTextViewChanged(oldTextView, newTextView);
        if (newTextView != null)
            newTextView.VisualLinesChanged += OnVisualLinesChanged;
        InvalidateVisual();
    }

    private void OnVisualLinesChanged(object? sender, EventArgs e)
    {
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        // An empty map skips the walk over the visual lines entirely.
        if (TextView == null || !TextView.VisualLinesValid || _lineChanges.Count == 0)
            return;

        foreach (var visualLine in TextView.VisualLines)
        {
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            if (_lineChanges.TryGetValue(lineNumber, out var changeType))
            {
                var brush = GetBrush(changeType);
                if (brush != null)
                {
                    // Subtracting the scroll offset turns document coordinates into margin
                    // coordinates.
                    var y = visualLine.VisualTop - TextView.ScrollOffset.Y;
                    context.FillRectangle(brush, new Rect(0, y, BarWidth, visualLine.Height));
                }
            }
        }
    }

    private IBrush? GetBrush(ChangeType changeType)
    {
        // Imaginary and Unchanged lines get no bar.
        return changeType switch
        {
            ChangeType.Inserted => _scheme.GutterAdded,
            ChangeType.Deleted => _scheme.GutterDeleted,
            ChangeType.Modified => _scheme.GutterModified,
            _ => null
        };
    }
}
