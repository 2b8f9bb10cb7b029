/*
 * Turns a status name string into badge label text, matched case-sensitively. Most names display
 * as they are, Dirty shows as Modified, and NotFound and NotLatest gain a space. Unrecognised
 * names and non-string input show Unknown.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace EldeTia.Client.Converters;

public class ComponentStatusToBadgeTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string statusName)
            return "Unknown";

        return statusName switch
        {
            "Clean" => "Clean",
            "Dirty" => "Modified",
            "NotFound" => "Not Found",
            "Unknown" => "Unknown",
            "Conflict" => "Conflict",
            "NotLatest" => "Not Latest",
            "Add" => "Add",
            _ => "Unknown"
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
