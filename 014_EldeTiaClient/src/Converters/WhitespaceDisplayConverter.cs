/*
 * Makes empty or whitespace-only strings visible. It returns a descriptive label by default, or a
 * dim brush when the parameter is "color".
 */
using System.Globalization;

using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace EldeTia.Client.Converters;

public class WhitespaceDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var asColor = parameter is string p && p == "color";
        // Non-string values are treated as empty and show "(empty)".
        var text = value as string ?? string.Empty;
        var isMissing = text.Length == 0 || string.IsNullOrWhiteSpace(text);

        if (asColor)
            return isMissing ? PlaceholderBrush : AvaloniaProperty.UnsetValue;

        if (text.Length == 0)
            return "(empty)";
        if (string.IsNullOrWhiteSpace(text))
            return text.Length == 1 ? "(space)" : $"(spaces ×{text.Length})";
        return text;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Semi-transparent grey (alpha 160) used for the placeholder text.
    /// </summary>
    private static readonly IBrush PlaceholderBrush = new SolidColorBrush(Color.FromArgb(160, 140, 140, 140));
}
