/*
 * Picks a badge background brush from a component status name given as a string, matched exactly
 * and case-sensitively. Clean and Add share green, Dirty is yellow, NotFound red, Conflict dark
 * purple and NotLatest cyan. Unknown, unrecognised names and non-string input all get gray, and
 * each call creates a new brush.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace EldeTia.Client.Converters;

public class ComponentStatusToBadgeBackgroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string statusName)
            return new SolidColorBrush(BadgeColors.Gray);

        var color = statusName switch
        {
            "Clean" => BadgeColors.Green,
            "Dirty" => BadgeColors.Yellow,
            "NotFound" => BadgeColors.Red,
            "Unknown" => BadgeColors.Gray,
            "Conflict" => BadgeColors.DarkPurple,
            "NotLatest" => BadgeColors.Cyan,
            "Add" => BadgeColors.Green,
            _ => BadgeColors.Gray
        };

        return new SolidColorBrush(color);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
