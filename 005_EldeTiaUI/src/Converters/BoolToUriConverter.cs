using System;
using System.Globalization;
using System.Windows.Data;

namespace EldeTia.UI.Converters
{
	/// <summary>
	/// A converter for bool to image source
	/// </summary>
	public class BoolToUriConverter : IValueConverter
	{
		
		/// <summary>
		/// Converts the specified value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="targetType">Type of the target, or <see cref="T:System.Object" /> if <paramref name="targetType" /> is null.</param>
		/// <param name="parameter">The parameter.</param>
		/// <param name="culture">The culture.</param>
		/// <returns>The converted value.</returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				if (parameter is string paramStr && !string.IsNullOrEmpty(paramStr))
				{
					var imagePaths = paramStr.Split('|');
					if (value != null && value is bool && imagePaths.Length == 2)
					{
						bool result = bool.TryParse(value.ToString(), out bool isOn);
						return isOn ? new Uri($"pack://application:,,,/{imagePaths[0]}") : new Uri($"pack://application:,,,/{imagePaths[1]}");
					}
				}
			}
			catch (Exception)
			{
			}

			return null;
		}

		/// <summary>
		/// Converts a value.
		/// </summary>
		/// <param name="value">The value that is produced by the binding target.</param>
		/// <param name="targetType">The type to convert to.</param>
		/// <param name="parameter">The converter parameter to use.</param>
		/// <param name="culture">The culture to use in the converter.</param>
		/// <returns>
		/// A converted value.If the method returns null, the valid null value is used.
		/// </returns>
		/// <exception cref="NotSupportedException"></exception>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
