/*
 * Draws a narrow clickable column beside an AvaloniaEdit text view, with one optional symbol per
 * visible line and hover feedback. Subclasses supply the width, choose the symbol for each line
 * and hover state, and handle clicks. This base class handles layout, redrawing and hit testing.
 * Render and GetLineFromPoint both walk the text view's visual lines and subtract the vertical
 * scroll offset, so drawn symbols and clicked lines stay aligned. The hovered line is the only
 * state kept here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;

namespace EldeTia.Client.Controls;

/// <summary>
/// A custom margin that displays clickable copy icons for each line.
/// </summary>
public abstract class CopyMarginBase : AbstractMargin
{
    /// <summary>
    /// Document line number under the pointer, or -1 when there is none; Render compares against it
    /// to pass the hover flag to the subclass.
    /// </summary>
    private int _hoveredLine = -1;

    protected CopyMarginBase()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    protected abstract double MarginWidth { get; }
    /// <summary>
    /// Returning null leaves the line blank; when both are set, the symbol's chevron direction wins
    /// over its text.
    /// </summary>
    protected abstract MarginSymbol? GetSymbolForLine(int lineNumber, bool isHovered);
    /// <summary>
    /// Returning true marks the pointer press as handled.
    /// </summary>
    protected abstract bool OnLineClicked(int lineNumber);

    protected override Size MeasureOverride(Size availableSize)
    {
        // A height of 0 leaves the vertical extent to the surrounding layout; only the width comes
        // from the subclass.
        return new Size(MarginWidth, 0);
    }

    protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
    {
        // Moving the handler from the old view to the new one keeps the margin redrawing on scroll
        // and relayout, without staying subscribed to a view it no longer belongs to.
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
        // Visual lines can't be read while the text view is invalid, so nothing is drawn until
        // they are valid again.
        if (TextView == null || !TextView.VisualLinesValid)
            return;

        // Fill background to match gutter
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(15, 128, 128, 128)), new Rect(0, 0, Bounds.Width, Bounds.Height));


        foreach (var visualLine in TextView.VisualLines)
        {
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            var isHovered = lineNumber == _hoveredLine;
            var symbol = GetSymbolForLine(lineNumber, isHovered);

            if (symbol == null)
                continue;

            var s = symbol.Value;
            // VisualTop is in document coordinates; subtracting the scroll offset gives the
            // position inside this margin.
            var y = visualLine.VisualTop - TextView.ScrollOffset.Y;
            var lineHeight = visualLine.Height;
            var w = Bounds.Width;

            // Draw background if hovered
            if (s.Background != null)
            {
                context.FillRectangle(s.Background,
                    new Rect(2, y + 2, w - 4, lineHeight - 4));
            }

            // Draw symbol
            if (s.ChevronDirection.HasValue)
                RenderChevron(context, s.ChevronDirection.Value, s.Brush, w, y, lineHeight);
            else if (s.Text != null)
                RenderText(context, s.Text, s.Brush, w, y, lineHeight);
        }
    }

    private static void RenderChevron(
        DrawingContext context,
        bool pointsRight,
        IBrush brush,
        double w,
        double lineTop,
        double lineHeight)
    {
        var cx = w / 2;
        var cy = lineTop + lineHeight / 2;
        // The size is capped at 10 and shrinks on short lines: a 14-pixel line gives 8. With width
        // 20, top 0 and height 20, the right-pointing shape runs from (6.67, 5) to the tip (15,
        // 10) and on to (6.67, 15), then closes and fills.
        var s = Math.Min(10.0, lineHeight - 6);

        // CHEVRON style
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            if (pointsRight)
            {
                gc.BeginFigure(new Point(cx - s / 3, cy - s / 2), true);
                gc.LineTo(new Point(cx + s / 2, cy));
                gc.LineTo(new Point(cx - s / 3, cy + s / 2));
            }
            else
            {
                gc.BeginFigure(new Point(cx + s / 3, cy - s / 2), true);
                gc.LineTo(new Point(cx - s / 2, cy));
                gc.LineTo(new Point(cx + s / 3, cy + s / 2));
            }
            gc.EndFigure(true);
        }
        context.DrawGeometry(brush, null, geo);
    }

    private static void RenderText(
        DrawingContext context,
        string text,
        IBrush brush,
        double w,
        double lineTop,
        double lineHeight)
    {
        var ft = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
            13,
            brush);
        // Centers the text horizontally in the margin width and vertically within the line's
        // height.
        var x = (w - ft.Width) / 2;
        var y = lineTop + (lineHeight - ft.Height) / 2;
        context.DrawText(ft, new Point(x, y));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        UpdateHover(e.GetPosition(this));
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hoveredLine != -1)
        {
            _hoveredLine = -1;
            InvalidateVisual();
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var lineNumber = GetLineFromPoint(e.GetPosition(this));
        // The positive check filters out the -1 returned when the press misses every visual line.
        if (lineNumber > 0 && OnLineClicked(lineNumber))
        {
            e.Handled = true;
        }
    }

    private void UpdateHover(Point pos)
    {
        var lineNumber = GetLineFromPoint(pos);
        // Redraws only when the hovered line changes, not on every pointer move.
        if (lineNumber != _hoveredLine)
        {
            _hoveredLine = lineNumber;
            InvalidateVisual();
        }
    }

    protected int GetLineFromPoint(Point point)
    {
        if (TextView == null || !TextView.VisualLinesValid)
            return -1;

        // Linear scan over the visible lines with a half-open range, so a point exactly on a
        // boundary belongs to the lower line; a wrapped line reports its first document line.
        foreach (var visualLine in TextView.VisualLines)
        {
            var top = visualLine.VisualTop - TextView.ScrollOffset.Y;
            if (point.Y >= top && point.Y < top + visualLine.Height)
            {
                return visualLine.FirstDocumentLine.LineNumber;
            }
        }
        return -1;
    }
}
