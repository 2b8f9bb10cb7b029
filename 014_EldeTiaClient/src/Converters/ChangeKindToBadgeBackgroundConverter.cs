/*
 * Turns a change kind into a badge background brush, building a new SolidColorBrush from
 * BadgeColors on each call. Conversion back is not supported.
 */
using System.Globalization;

using Avalonia.Data.Converters;
using Avalonia.Media;

using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.Converters;

public class ChangeKindToBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a change kind gets a gray badge.
        if (value is not VersionControlChangeKind fileStatus)
            return new SolidColorBrush(BadgeColors.Gray);

        // TypeChange and any unlisted enum value both map to gray.
        var badgeColor = fileStatus switch
        {
            VersionControlChangeKind.Added => BadgeColors.Green,
            VersionControlChangeKind.Modified => BadgeColors.Yellow,
            VersionControlChangeKind.Deleted => BadgeColors.Red,
            VersionControlChangeKind.Renamed => BadgeColors.Cyan,
            VersionControlChangeKind.TypeChange => BadgeColors.Gray,
            _ => BadgeColors.Gray
        };

        return new SolidColorBrush(badgeColor);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
