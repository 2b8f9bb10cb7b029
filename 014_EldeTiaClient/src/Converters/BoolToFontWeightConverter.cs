/*
 * Turns a boolean into a font weight for bindings: true gives Bold, while false, null or any
 * non-bool value gives Normal. The shared Instance lets markup reuse one converter, and converting
 * back is not supported.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace EldeTia.Client.Converters;

public class BoolToFontWeightConverter : IValueConverter
{
    public static BoolToFontWeightConverter Instance { get; } = new BoolToFontWeightConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is bool && (bool)value! ? FontWeight.Bold : FontWeight.Normal;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
