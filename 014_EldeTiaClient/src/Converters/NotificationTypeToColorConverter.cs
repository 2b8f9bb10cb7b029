using System.Globalization;
using Avalonia.Controls.Notifications;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace EldeTia.Client.Converters;

public class NotificationTypeToColorConverter : IValueConverter
{
    public static NotificationTypeToColorConverter Instance { get; } = new NotificationTypeToColorConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var color = value switch
        {
            NotificationType.Error => BadgeColors.Red,
            NotificationType.Warning => BadgeColors.Orange,
            NotificationType.Success => BadgeColors.Green,
            _ => BadgeColors.Blue
        };
        return new SolidColorBrush(color);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
