using System.Globalization;
using Avalonia.Data.Converters;
using Humanizer;

namespace EldeTia.Client.Converters;

/// <summary>
/// Shows a timestamp relative to now, e.g. "5 minutes ago".
/// </summary>
public class RelativeTimeConverter : IValueConverter
{
    public static RelativeTimeConverter Instance { get; } = new RelativeTimeConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is DateTime time ? time.Humanize(utcDate: time.Kind == DateTimeKind.Utc, culture: culture) : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
