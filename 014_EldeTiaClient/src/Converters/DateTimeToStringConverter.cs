using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace EldeTia.Client.Converters;

/// <summary>
/// Resolves DateTime instance to a formatted string.
/// </summary>
public class DateTimeToStringConverter : IValueConverter
{
    /// <summary>
    /// Built once from the culture active at type load. Later culture changes are not picked up,
    /// e.g. ShortDatePattern "M/d/yyyy" plus LongTimePattern "h:mm:ss tt".
    /// </summary>
    static readonly string DateTimeFormat = $"{CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern}" +
                                            $" {CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern}";

    /// <summary>
    /// Converts a DateTime value into a string.
    /// </summary>
    /// <param name="value"> Date/Time value. </param>
    /// <param name="parameter"> Optional string value used in string. Format.  </param>
    /// <returns> If the value is not a DateTime, DateTime.MinValue or DateTime.MaxValue an empty string is returned.</returns>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string? format = parameter as string;
        DateTime date;

        if (value is DateTime)
            date = (DateTime)value;
        else
            return string.Empty;
        // MinValue and MaxValue are treated as "no date" and shown blank.
        if (DateTime.MinValue.Equals(date))
            return string.Empty;
        if (DateTime.MaxValue.Equals(date))
            return string.Empty;

        // A format parameter is applied to the raw date with no local-time conversion, unlike the
        // default path, e.g. "{0:yyyy-MM-dd}".
        if (!string.IsNullOrWhiteSpace(format))
            return string.Format(format, date);

        // ToLocalTime treats an Unspecified-kind date as UTC and shifts it.
        return date.ToLocalTime().ToString(DateTimeFormat);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Returns DoNothing, so edits never write back to the source.
        return BindingOperations.DoNothing;
    }
}
