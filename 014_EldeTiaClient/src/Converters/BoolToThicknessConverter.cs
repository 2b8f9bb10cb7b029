/*
 * Gives a 3-unit, left-only thickness when the bound value is true, and zero thickness for false,
 * null or non-bool input. The static Instance can be shared from markup, and ConvertBack is not
 * implemented.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace EldeTia.Client.Converters;

/// <summary>
/// Converts boolean to Thickness for left border on selected tab.
/// </summary>
public class BoolToThicknessConverter : IValueConverter
{
    public static BoolToThicknessConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is bool b && b ? new Thickness(3, 0, 0, 0) : new Thickness(0);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
