/*
 * Paints diff coloring behind the text of an AvaloniaEdit view. It draws a full-width background
 * for each changed line, character-level highlights inside modified lines, and a translucent
 * overlay with a left accent bar over the active diff range. Callers load per-line change data
 * keyed by document line number through SetDiffData and set the active range separately; the text
 * view calls Draw on each pass over its visible lines. Brushes come from the dark or light
 * DiffColorScheme, plus a tiled checkered brush for imaginary lines, and UpdateTheme swaps all of
 * them together. New data, ranges and themes appear the next time the view draws.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.Controls;

/// <summary>
/// Pre-computed diff line data for rendering.
/// </summary>
public class DiffLineData
{
    /// <summary>
    /// Selects the full-line background brush; Modified also enables the inline highlights.
    /// </summary>
    public ChangeType ChangeType { get; set; }
    /// <summary>
    /// Pieces of the line, in order. Their texts are expected to join up into the line text,
    /// because inline offsets are found by summing their lengths.
    /// </summary>
    public List<DiffPiece>? SubPieces { get; set; }
}

/// <summary>
/// Renders diff backgrounds with support for non-continuous diff sections,
/// proper layering, active diff highlighting, and dark/light theme support.
/// </summary>
public class DiffBackgroundRenderer : IBackgroundRenderer
{
    /// <summary>
    /// Keyed by 1-based document line number, matching FirstDocumentLine.LineNumber; a line with no
    /// entry gets no diff background.
    /// </summary>
    private readonly Dictionary<int, DiffLineData> _lineChanges = new();
    private DiffColorScheme _scheme;
    /// <summary>
    /// Tiled checkered brush for Imaginary lines, rebuilt whenever the theme changes.
    /// </summary>
    private IBrush _imaginaryBrush;

    // Active diff range (1-based, inclusive)
    private IBrush _activeAccentBrush;
    private IBrush _activeOverlayBrush;
    /// <summary>
    /// A start of 0 means no active range, which lets Draw take its early exit.
    /// </summary>
    private int _activeStartLine;
    private int _activeEndLine;

    /// <summary>
    /// Width in pixels of the accent bar drawn at the left edge of each active line.
    /// </summary>
    private const double ActiveAccentWidth = 4;

    /// <summary>
    /// When true, Draw skips the character-level highlights and paints only line backgrounds and
    /// the active overlay.
    /// </summary>
    public bool FastScrollMode { get; set; }

    public DiffBackgroundRenderer(bool isDarkTheme = true)
    {
        _scheme = isDarkTheme ? DiffColorScheme.Dark : DiffColorScheme.Light;
        _imaginaryBrush = CreateHatchedBrush(isDarkTheme);
        (_activeAccentBrush, _activeOverlayBrush) = CreateActiveBrushes(isDarkTheme);
    }

    /// <summary>
    /// Update the renderer for dark or light theme.
    /// </summary>
    public void UpdateTheme(bool isDarkTheme)
    {
        // Mirrors the constructor, so a theme switch rebuilds the scheme, hatch and active brushes
        // together.
        _scheme = isDarkTheme ? DiffColorScheme.Dark : DiffColorScheme.Light;
        _imaginaryBrush = CreateHatchedBrush(isDarkTheme);
        (_activeAccentBrush, _activeOverlayBrush) = CreateActiveBrushes(isDarkTheme);
    }

    // Required by IBackgroundRenderer - Render before selection
    public KnownLayer Layer => KnownLayer.Background;

    /// <summary>
    /// Set the active diff range (1-based line numbers, inclusive).
    /// Pass 0,0 to clear.
    /// </summary>
    public void SetActiveRange(int startLine, int endLine)
    {
        // Draw treats the range as active only if start is positive and end is not below start, so
        // (5, 3) paints nothing.
        _activeStartLine = startLine;
        _activeEndLine = endLine;
    }

    private static (IBrush accent, IBrush overlay) CreateActiveBrushes(bool isDark)
    {
        // The accent is opaque; the overlay uses the same hue at low alpha so the diff colors
        // beneath it stay visible.
        var accent = isDark
            ? (IBrush)new SolidColorBrush(Color.FromArgb(255, 0, 122, 204), 1)
            : new SolidColorBrush(Color.FromArgb(255, 0, 102, 184), 1);
        var overlay = isDark
            ? (IBrush)new SolidColorBrush(Color.FromArgb(40, 0, 122, 204), 1)
            : new SolidColorBrush(Color.FromArgb(34, 0, 102, 184), 1);
        return (accent, overlay);
    }

    /// <summary>
    /// Create a hatched brush for imaginary lines indicator.
    /// </summary>
    private static IBrush CreateHatchedBrush(bool isDark)
    {
        var stripeColor = isDark
            ? Color.FromArgb(100, 60, 60, 60)
            : Color.FromArgb(120, 220, 220, 220);
        var bgColor = isDark
            ? Color.FromArgb(100, 40, 40, 40)
            : Color.FromArgb(120, 200, 200, 200);

        // Create an 8x8 checkered pattern
        var geometryGroup = new GeometryGroup();
        // Two 4x4 squares in opposite corners of the 8x8 tile, drawn over the background square,
        // form the checker.
        geometryGroup.Children.Add(new RectangleGeometry(new Rect(0, 0, 4, 4)));
        geometryGroup.Children.Add(new RectangleGeometry(new Rect(4, 4, 4, 4)));

        var drawingGroup = new DrawingGroup();
        drawingGroup.Children.Add(new GeometryDrawing
        {
            Geometry = new RectangleGeometry(new Rect(0, 0, 8, 8)),
            Brush = new SolidColorBrush(bgColor, 1)
        });
        drawingGroup.Children.Add(new GeometryDrawing
        {
            Geometry = geometryGroup,
            Brush = new SolidColorBrush(stripeColor, 1)
        });

        // An absolute 8x8 destination rectangle tiles the pattern at a fixed pixel size, whatever
        // the size of the rectangle being filled.
        var brush = new DrawingBrush
        {
            Drawing = drawingGroup,
            TileMode = TileMode.Tile,
            DestinationRect = new RelativeRect(0, 0, 8, 8, RelativeUnit.Absolute)
        };

        return brush;
    }

    /// <summary>
    /// Set the pre-computed diff data.
    /// </summary>
    public void SetDiffData(IEnumerable<(int lineNumber, ChangeType changeType, List<DiffPiece>? subPieces)> diffData)
    {
        // Replaces all earlier data; if a line number appears twice, its last entry is kept.
        _lineChanges.Clear();
        foreach (var (lineNumber, changeType, subPieces) in diffData)
        {
            _lineChanges[lineNumber] = new DiffLineData
            {
                ChangeType = changeType,
                SubPieces = subPieces
            };
        }
    }

    /// <summary>
    /// Clear all diff data.
    /// </summary>
    public void ClearDiffData()
    {
        _lineChanges.Clear();
    }

    /// <summary>
    /// Draw diff backgrounds for visible lines.
    /// </summary>
    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // With no diff data and no active start there is nothing to paint.
        if (_lineChanges.Count == 0 && _activeStartLine == 0)
            return;

        var visualLines = textView.VisualLines;
        if (visualLines.Count == 0)
            return;

        var hasActiveRange = _activeStartLine > 0 && _activeEndLine >= _activeStartLine;

        foreach (var visualLine in visualLines)
        {
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            var top = visualLine.VisualTop - textView.ScrollOffset.Y;
            // Uses the full text view width so the color spans the whole line, not just its text.
            var bounds = new Rect(0, top, textView.Bounds.Width, visualLine.Height);

            // Line-level diff background
            if (_lineChanges.TryGetValue(lineNumber, out var lineData))
            {
                var lineBrush = GetBrushForChangeType(lineData.ChangeType);
                if (lineBrush != null)
                {
                    drawingContext.FillRectangle(lineBrush, bounds);
                }

                var pieces = lineData.SubPieces;
                // Inline highlights need the document text and the geometry of each piece, so
                // FastScrollMode skips them; only Modified lines that have pieces get them.
                if (!FastScrollMode
                    && lineData.ChangeType == ChangeType.Modified
                    && pieces is { Count: > 0 })
                {
                    DrawInlineHighlights(textView, drawingContext,
                        visualLine, lineData.SubPieces!);
                }
            }

            // Active diff overlay
            if (hasActiveRange && lineNumber >= _activeStartLine && lineNumber <= _activeEndLine)
            {
                // Drawn after the diff backgrounds, so the active overlay and accent bar sit on
                // top of them.
                drawingContext.FillRectangle(_activeOverlayBrush, bounds);
                var accentRect = new Rect(0, top, ActiveAccentWidth, visualLine.Height);
                drawingContext.FillRectangle(_activeAccentBrush, accentRect);
            }
        }
    }

    /// <summary>
    /// Draw character-level diff highlights for modified lines.
    /// </summary>
    private void DrawInlineHighlights(
        TextView textView,
        DrawingContext drawingContext,
        VisualLine visualLine,
        List<DiffPiece> subPieces)
    {
        var document = textView.Document;
        if (document == null)
            return;

        // Get line text
        var docLine = visualLine.FirstDocumentLine;
        var lineStartOffset = docLine.Offset;
        var lineText = document.GetText(docLine.Offset, docLine.Length);

        // Iterate through sub-pieces and draw highlights for changed portions
        var charOffset = 0;
        // charOffset grows by every piece's length, unchanged pieces included, so each changed
        // piece maps to its place in the line. For pieces "foo" (unchanged) and "bar" (modified)
        // on the line "foobar", the segment starts at the line offset plus 3, with length 3.
        foreach (var piece in subPieces)
        {
            var pieceText = piece.Text ?? "";
            if (piece.Type == ChangeType.Unchanged || string.IsNullOrEmpty(pieceText))
            {
                charOffset += pieceText.Length;
                continue;
            }

            // Types with no inline brush, such as Imaginary, still advance the offset.
            var inlineBrush = GetInlineBrushForChangeType(piece.Type);
            if (inlineBrush == null)
            {
                charOffset += pieceText.Length;
                continue;
            }

            var startIndex = charOffset;
            // Clamped to the line length, so a piece that runs past the end is trimmed; a piece
            // starting at or past the end is skipped.
            var endIndex = Math.Min(charOffset + pieceText.Length, lineText.Length);

            if (startIndex < lineText.Length)
            {
                // A failure while computing rectangles skips only this piece; the remaining pieces
                // are still drawn.
                try
                {
                    var segment = new TextSegment
                    {
                        StartOffset = lineStartOffset + startIndex,
                        Length = endIndex - startIndex
                    };

                    var rects = BackgroundGeometryBuilder.GetRectsForSegment(textView, segment);
                    foreach (var rect in rects)
                    {
                        drawingContext.FillRectangle(inlineBrush, rect);
                    }
                }
                catch
                {
                    // Skip if we can't compute rects for this segment
                }
            }

            charOffset += pieceText.Length;
        }
    }

    private IBrush? GetBrushForChangeType(ChangeType changeType)
    {
        // Unchanged and any other type map to null, and Draw then leaves the line unfilled.
        return changeType switch
        {
            ChangeType.Inserted => _scheme.AddedBackground,
            ChangeType.Deleted => _scheme.DeletedBackground,
            ChangeType.Modified => _scheme.ModifiedBackground,
            ChangeType.Imaginary => _imaginaryBrush,
            _ => null
        };
    }

    private IBrush? GetInlineBrushForChangeType(ChangeType changeType)
    {
        // Uses the strong variants of the inline brushes.
        return changeType switch
        {
            ChangeType.Inserted => _scheme.InlineAddedStrong,
            ChangeType.Deleted => _scheme.InlineDeletedStrong,
            ChangeType.Modified => _scheme.InlineModifiedStrong,
            _ => null
        };
    }
}
