using System.Globalization;
using Avalonia.Data.Converters;

namespace EldeTia.Client.Converters;

/// <summary>
/// True when the bound value's text equals the ConverterParameter (e.g. the selected date-range button).
/// </summary>
public class StringEqualityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
