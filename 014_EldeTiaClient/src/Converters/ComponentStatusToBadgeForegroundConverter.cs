/*
 * Chooses badge text colour for a status string. Dirty is treated as the yellow background and
 * gets black text from BadgeColors.ForegroundFor, while every other status gets white text, as
 * does non-string input.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace EldeTia.Client.Converters;

public class ComponentStatusToBadgeForegroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string statusName)
            return Brushes.White;

        // Dirty badges have a yellow background; all other statuses a darker one.
        var background = statusName == "Dirty" ? BadgeColors.Yellow : BadgeColors.Gray;
        return BadgeColors.ForegroundFor(background);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
