/*
 * Converts a bound enum value to a Visibility by comparing it with the enum given as converter
 * parameter. Because ProvideValue returns the instance itself, XAML can use it directly as a
 * markup extension. It only converts one way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace WarpBridgeManager.Views.Converters
{
  /// <summary>
  /// Convert a single enum value to a visibility property
  /// </summary>
  public class EnumVisibilityConverter<TEnum> : MarkupExtension, IValueConverter 
            where TEnum : Enum
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // A null value or one of another type falls through and throws, as does a parameter of the
      // wrong type.
      if (value is TEnum enumValue)
      {
        if (!(parameter is TEnum parameterValue))
          throw new ArgumentException(string.Format("{0} is not type: {1}", "parameter", typeof (TEnum)));
        // A mismatch gives Hidden rather than Collapsed, so the element keeps its layout space.
        return EqualityComparer<TEnum>.Default.Equals(enumValue, parameterValue) ? Visibility.Visible : Visibility.Hidden;
      }
      throw new ArgumentException(string.Format("{0} is not type: {1}", "value", typeof (TEnum)));
    }


    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => 
            throw new NotSupportedException();


    public override object ProvideValue(IServiceProvider serviceProvider) => this;
  }
}
