using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace UITheme.Controls;

/// <summary>Shows a System.Drawing.Color (ColorButton.SelectedColor) as a WPF brush.</summary>
public sealed class DrawingColorToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-Color value shows nothing instead of failing the binding.
        if (value is not System.Drawing.Color c) return Brushes.Transparent;
        var brush = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
        // A frozen brush cannot change and may be shared across threads.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
