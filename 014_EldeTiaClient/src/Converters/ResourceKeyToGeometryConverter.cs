using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace EldeTia.Client.Converters;

/// <summary>
/// Looks a string up as an application resource key and returns the geometry stored under it.
/// </summary>
public class ResourceKeyToGeometryConverter : IValueConverter
{
    public static ResourceKeyToGeometryConverter Instance { get; } = new ResourceKeyToGeometryConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string key || string.IsNullOrEmpty(key) || Application.Current is null)
            return null;
        return Application.Current.TryGetResource(key, Application.Current.ActualThemeVariant, out var resource)
            ? resource as Geometry
            : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
