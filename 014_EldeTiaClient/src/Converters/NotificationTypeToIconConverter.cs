using System.Globalization;
using Avalonia.Controls.Notifications;
using Avalonia.Data.Converters;

namespace EldeTia.Client.Converters;

/// <summary>
/// Maps a notification type to the geometry resource of its icon.
/// </summary>
public class NotificationTypeToIconConverter : IValueConverter
{
    public static NotificationTypeToIconConverter Instance { get; } = new NotificationTypeToIconConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value switch
        {
            NotificationType.Error => "DismissCircle",
            NotificationType.Warning => "Warning",
            NotificationType.Success => "CheckCircle",
            _ => "Info"
        };
        return ResourceKeyToGeometryConverter.Instance.Convert(key, targetType, parameter, culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
