using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;
using DomainData.Entity.Products;

namespace UIToolbars.ShapeTransformInput
{
  /// <summary>
  /// Converts <see cref="ProductShape"/> enum values to their display name from
  /// the <see cref="DisplayAttribute"/> annotation. When the second value is true,
  /// Square and Round use their pole display names instead.
  /// </summary>
  public class ShapeDisplayNameConverter : IMultiValueConverter
  {
    /// <summary>
    /// Overrides the Display name for these two shapes only. Any other shape flagged as a pole
    /// falls through to its Display name.
    /// </summary>
    private static readonly IReadOnlyDictionary<ProductShape, string> PoleShapeDisplayNames = new Dictionary<ProductShape, string>
    {
      [ProductShape.Square] = "Square",
      [ProductShape.Round] = "Round"
    };

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      // An empty array or a non-shape first value, such as DependencyProperty.UnsetValue while a
      // binding is settling, gives an empty string.
      if(values.Length < 1 || values[0] is not ProductShape shape)
        return string.Empty;

      var isPole = values.Length > 1 && values[1] is bool b && b;
      if(isPole && PoleShapeDisplayNames.TryGetValue(shape, out var poleName))
        return poleName;

      // An undefined value has no field, so it falls back to ToString; for example
      // (ProductShape)99 shows "99".
      var field = typeof(ProductShape).GetField(shape.ToString());
      return field?.GetCustomAttribute<DisplayAttribute>()?.Name ?? shape.ToString();
    }

    /// <summary>
    /// One-way only.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }
}
