/*
 * Subtracts a numeric offset, given as the converter parameter, from a double width; for example,
 * width 300 with parameter 20 gives 280. Other values, or parameters that do not parse with the
 * current culture, pass through unchanged, and ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace UICore.Converters
{
    public class WidthOffsetConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double width && double.TryParse(parameter?.ToString(), out double offset))
            {
                return width - offset;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
