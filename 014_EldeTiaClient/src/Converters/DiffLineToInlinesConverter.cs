/*
 * Builds the text runs for one diff line so a RichTextBlock can highlight the changed words. Lines
 * that are not Modified, or that have no sub-pieces, become a single plain run of the line text.
 * Modified lines become one run per non-empty sub-piece, with inserted, deleted and modified
 * pieces shaded from DiffColorScheme.Current and made demi-bold.
 */
using System.Globalization;
using Avalonia.Collections;
using Avalonia.Controls.Documents;
using Avalonia.Data.Converters;
using Avalonia.Media;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.Converters;

/// <summary>
/// Converts a DiffLine's SubPieces into an inline collection for RichTextBlock highlighting.
/// </summary>
public class DiffLineToInlinesConverter : IValueConverter
{
    public static DiffLineToInlinesConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DiffLine diffLine)
            return null;

        var inlines = new InlineCollection();

        // If no sub-pieces or not a modified line, just return the plain text
        if (diffLine.SubPieces == null || diffLine.SubPieces.Count == 0 || diffLine.ChangeType != ChangeType.Modified)
        {
            inlines.Add(new Run(diffLine.Text));
            return inlines;
        }

        // The scheme is looked up once per line, not once per piece.
        var colors = DiffColorScheme.Current;

        // Build inline runs from sub-pieces
        foreach (var piece in diffLine.SubPieces)
        {
            // Null piece text is treated as empty, and empty pieces are skipped so that no
            // zero-length runs are added; for example, pieces "a", "" and "b" produce two runs.
            var text = piece.Text ?? string.Empty;
            if (string.IsNullOrEmpty(text))
                continue;

            var run = new Run(text);

            // Unchanged pieces, and any other type, keep the default background and weight, so
            // only the changed words stand out within the row.
            switch (piece.Type)
            {
                case ChangeType.Inserted:
                    run.Background = colors.InlineAdded;
                    run.FontWeight = FontWeight.DemiBold;
                    break;
                case ChangeType.Deleted:
                    run.Background = colors.InlineDeleted;
                    run.FontWeight = FontWeight.DemiBold;
                    break;
                case ChangeType.Modified:
                    run.Background = colors.InlineModified;
                    run.FontWeight = FontWeight.DemiBold;
                    break;
                // ChangeType.Unchanged - no special formatting
            }

            inlines.Add(run);
        }

        return inlines;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
