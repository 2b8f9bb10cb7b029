using System.Globalization;
using Avalonia.Data.Converters;
using EldeTia.Common.Extensions;

namespace EldeTia.Client.Converters;

/// <summary>
/// Shows an enum value by its Description attribute (the name when it has none).
/// </summary>
public class EnumToStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum e ? e.ToDescription() : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string s && targetType.IsEnum
            ? Enum.GetValues(targetType).Cast<Enum>().FirstOrDefault(e => e.ToDescription() == s || e.ToString() == s)
            : value;
}
