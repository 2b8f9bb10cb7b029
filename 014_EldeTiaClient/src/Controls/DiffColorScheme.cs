/*
 * Holds the fixed brush sets for diff display in dark and light themes. Each set has full-line
 * backgrounds, character highlights in normal and strong strength, full-row panel backgrounds and
 * gutter bar colors. The constructor is private, so Dark and Light, each built once by a static
 * initializer and shared by every caller, are the only instances. Current picks one by comparing
 * the application's actual theme variant key with "Dark", and falls back to Light when there is no
 * application or theme. The renderers then read their brushes from whichever instance they hold.
 */
using Avalonia;
using Avalonia.Media;

namespace EldeTia.Client.Controls;

/// <summary>
/// Color scheme for diff highlighting with dark and light theme support.
/// </summary>
public sealed class DiffColorScheme
{
    /// <summary>
    /// Dark theme colors.
    /// </summary>
    public static DiffColorScheme Dark { get; } = new(
        addedBackground: new SolidColorBrush(Color.FromArgb(85, 0, 160, 0)),
        deletedBackground: new SolidColorBrush(Color.FromArgb(85, 160, 0, 0)),
        modifiedBackground: new SolidColorBrush(Color.FromArgb(85, 160, 160, 0)),
        inlineAdded: new SolidColorBrush(Color.FromRgb(40, 100, 40)),
        inlineDeleted: new SolidColorBrush(Color.FromRgb(100, 40, 40)),
        inlineModified: new SolidColorBrush(Color.FromRgb(100, 100, 40)),
        inlineAddedStrong: new SolidColorBrush(Color.FromArgb(140, 0, 180, 0)),
        inlineDeletedStrong: new SolidColorBrush(Color.FromArgb(140, 180, 0, 0)),
        inlineModifiedStrong: new SolidColorBrush(Color.FromArgb(140, 180, 180, 0)),
        rowAdded: new SolidColorBrush(Color.FromRgb(24, 48, 24)),
        rowDeleted: new SolidColorBrush(Color.FromRgb(48, 24, 24)),
        rowModified: new SolidColorBrush(Color.FromRgb(40, 40, 24)),
        rowImaginary: new SolidColorBrush(Color.FromRgb(20, 20, 20)),
        gutterAdded: new SolidColorBrush(Color.FromRgb(80, 200, 80)),
        gutterDeleted: new SolidColorBrush(Color.FromRgb(200, 80, 80)),
        gutterModified: new SolidColorBrush(Color.FromRgb(200, 200, 80)));

    /// <summary>
    /// Light theme colors.
    /// </summary>
    public static DiffColorScheme Light { get; } = new(
        addedBackground: new SolidColorBrush(Color.FromArgb(100, 144, 238, 144)),
        deletedBackground: new SolidColorBrush(Color.FromArgb(100, 255, 182, 193)),
        modifiedBackground: new SolidColorBrush(Color.FromArgb(100, 255, 255, 150)),
        inlineAdded: new SolidColorBrush(Color.FromRgb(150, 230, 150)),
        inlineDeleted: new SolidColorBrush(Color.FromRgb(230, 150, 150)),
        inlineModified: new SolidColorBrush(Color.FromRgb(230, 230, 100)),
        inlineAddedStrong: new SolidColorBrush(Color.FromArgb(160, 100, 200, 100)),
        inlineDeletedStrong: new SolidColorBrush(Color.FromArgb(160, 255, 150, 150)),
        inlineModifiedStrong: new SolidColorBrush(Color.FromArgb(160, 255, 255, 100)),
        rowAdded: new SolidColorBrush(Color.FromRgb(220, 255, 220)),
        rowDeleted: new SolidColorBrush(Color.FromRgb(255, 220, 220)),
        rowModified: new SolidColorBrush(Color.FromRgb(255, 255, 210)),
        rowImaginary: new SolidColorBrush(Color.FromRgb(248, 248, 248)),
        gutterAdded: new SolidColorBrush(Color.FromRgb(40, 167, 69)),
        gutterDeleted: new SolidColorBrush(Color.FromRgb(220, 53, 69)),
        gutterModified: new SolidColorBrush(Color.FromRgb(200, 180, 40)));

    /// <summary>
    /// Gets the appropriate color scheme for the current theme.
    /// </summary>
    public static DiffColorScheme Current =>
        Avalonia.Application.Current?.ActualThemeVariant?.Key?.ToString() == "Dark"
            ? Dark
            : Light;

    // Row backgrounds
    public IBrush AddedBackground { get; }
    /// <summary>
    /// Line backgrounds are semi-transparent, so the editor's own background shows through beneath
    /// the text.
    /// </summary>
    public IBrush DeletedBackground { get; }
    public IBrush ModifiedBackground { get; }

    // Inline character highlights
    public IBrush InlineAdded { get; }
    public IBrush InlineDeleted { get; }
    public IBrush InlineModified { get; }
    /// <summary>
    /// The strong variants carry their own alpha and are drawn over the translucent line background
    /// by DiffBackgroundRenderer's character highlights.
    /// </summary>
    public IBrush InlineAddedStrong { get; }
    public IBrush InlineDeletedStrong { get; }
    public IBrush InlineModifiedStrong { get; }

    // Panel row backgrounds (full row in SplitDiffRowControl)
    public IBrush RowAdded { get; }
    public IBrush RowDeleted { get; }
    public IBrush RowModified { get; }
    /// <summary>
    /// Solid fill for rows that stand for imaginary lines.
    /// </summary>
    public IBrush RowImaginary { get; }

    // Gutter bar colors
    public IBrush GutterAdded { get; }
    /// <summary>
    /// Gutter colors are opaque, because the indicator bar is drawn on the margin alone, not over
    /// text.
    /// </summary>
    public IBrush GutterDeleted { get; }
    public IBrush GutterModified { get; }

    /// <summary>
    /// Private, so the only instances are the two static schemes; each argument is stored as it is
    /// in the property with the matching name.
    /// </summary>
    private DiffColorScheme(
        IBrush addedBackground,
        IBrush deletedBackground,
        IBrush modifiedBackground,
        IBrush inlineAdded,
        IBrush inlineDeleted,
        IBrush inlineModified,
        IBrush inlineAddedStrong,
        IBrush inlineDeletedStrong,
        IBrush inlineModifiedStrong,
        IBrush rowAdded,
        IBrush rowDeleted,
        IBrush rowModified,
        IBrush rowImaginary,
        IBrush gutterAdded,
        IBrush gutterDeleted,
        IBrush gutterModified)
    {
        AddedBackground = addedBackground;
        DeletedBackground = deletedBackground;
        ModifiedBackground = modifiedBackground;
        InlineAdded = inlineAdded;
        InlineDeleted = inlineDeleted;
        InlineModified = inlineModified;
        InlineAddedStrong = inlineAddedStrong;
        InlineDeletedStrong = inlineDeletedStrong;
        InlineModifiedStrong = inlineModifiedStrong;
        RowAdded = rowAdded;
        RowDeleted = rowDeleted;
        RowModified = rowModified;
        RowImaginary = rowImaginary;
        GutterAdded = gutterAdded;
        GutterDeleted = gutterDeleted;
        GutterModified = gutterModified;
    }
}
