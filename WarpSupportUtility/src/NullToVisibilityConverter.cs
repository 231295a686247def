/*
 * Two stateless WPF value converters, each exposed through a shared Instance property: one turns
 * null into Collapsed and anything else into Visible, the other negates a boolean.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WarpSupportUtility
{
    public class NullToVisibilityConverter : IValueConverter
    {
        public static NullToVisibilityConverter Instance { get; } = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only null collapses; an empty string or zero still counts as present.
            return value != null ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class BooleanInverterConverter : IValueConverter
    {
        public static BooleanInverterConverter Instance { get; } = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
                return !boolValue;
            // A non-bool value, including null, converts to true here, while ConvertBack maps it
            // to false.
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
                return !boolValue;
            return false;
        }
    }
}
