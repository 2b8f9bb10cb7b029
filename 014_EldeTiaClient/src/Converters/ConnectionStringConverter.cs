/*
 * Displays a connection by its ConnectionName when the bound value is a BaseConnectionString. Any
 * other value, or null, yields null through the as-cast and null-conditional access; the converter
 * is one-way only.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using EldeTia.Foundation.Base;

namespace EldeTia.Client.Converters;

public class ConnectionStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var connectionString = value as BaseConnectionString;
        return connectionString?.ConnectionName;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
