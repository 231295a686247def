using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UIMain.Converters
{
    /// <summary>
    /// True shows the element and false collapses it; the parameter "invert" turns that round.
    /// </summary>
    public class BoolToVisibilityMethodConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a bool, null included, counts as false, so the element
            // collapses unless the parameter is "invert".
            bool visible = value is bool b && b;
            if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase))
                visible = !visible;
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both read back as not visible.
            bool visible = value is Visibility v && v == Visibility.Visible;
            if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase))
                visible = !visible;
            return visible;
        }
    }
}
