/*
 * Gives a whole diff row its background from its DiffPlex ChangeType, reading brushes from
 * DiffColorScheme.Current on every conversion so the scheme active at that moment is used.
 * Inserted, Deleted, Modified and Imaginary rows each get their scheme brush. Unchanged rows,
 * other values and non-ChangeType input are transparent.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using EldeTia.Client.Controls;
using DiffPlex.DiffBuilder.Model;

namespace EldeTia.Client.Converters;

/// <summary>
/// Converts a DiffPlex ChangeType into the appropriate diff row background brush.
/// </summary>
public class DiffLineBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for markup; the converter holds no state between calls.
    /// </summary>
    public static DiffLineBackgroundConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ChangeType changeType)
            return Avalonia.Media.Brushes.Transparent;

        var colors = DiffColorScheme.Current;

        return changeType switch
        {
            ChangeType.Inserted => colors.RowAdded,
            ChangeType.Deleted => colors.RowDeleted,
            ChangeType.Modified => colors.RowModified,
            ChangeType.Imaginary => colors.RowImaginary,
            _ => Avalonia.Media.Brushes.Transparent
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
