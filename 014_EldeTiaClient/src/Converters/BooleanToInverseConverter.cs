/*
 * Negates a boolean in both directions, so a two-way binding stays consistent. Any value that is
 * not a bool, including null, comes back as null rather than throwing.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace EldeTia.Client.Converters;

public class BooleanToInverseConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var val = value as bool?;
        return (val == null) ? null : !val.Value;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var val = value as bool?;
        return (val == null) ? null : !val.Value;
    }
} // BooleanToInverseConverter
