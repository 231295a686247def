/*
 * Declares an image-and-text button whose look is carried entirely by dependency properties. These
 * cover an icon supplied as a ControlTemplate, caption text and size, corner radius, icon size,
 * hover background, separate margins for icon and text, and a vertical-layout switch. No property
 * has a change callback or validation, so they only store values for styles and templates to bind
 * to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UITheme.Controls;

public partial class ImageButton : Button
{
    /// <summary>
    /// The icon is a ControlTemplate rather than an image source, so it can be any templated
    /// visual; the default is null.
    /// </summary>
    public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(
        nameof(ImageSource), typeof(ControlTemplate), typeof(Button),
        new PropertyMetadata(null));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Button),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults are 13 for text size, 20 for image size, zero for radius and both margins, and a
    /// transparent hover background.
    /// </summary>
    public static readonly DependencyProperty TextSizeProperty =
        DependencyProperty.Register(nameof(TextSize), typeof(double), typeof(ImageButton),
            new PropertyMetadata(13.0));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(ImageButton), new PropertyMetadata(
            new CornerRadius(0)));

    /// <summary>
    /// Stored as int, so fractional icon sizes cannot be set.
    /// </summary>
    public static readonly DependencyProperty ImageSizeProperty =
        DependencyProperty.Register(nameof(ImageSize), typeof(int), typeof(ImageButton), new PropertyMetadata(20));

    public static readonly DependencyProperty MouseOverBackgroundProperty =
        DependencyProperty.Register(nameof(MouseOverBackground), typeof(Brush), typeof(ImageButton),
            new PropertyMetadata(Brushes.Transparent));

    public static readonly DependencyProperty ImageMarginProperty =
        DependencyProperty.Register(nameof(ImageMargin), typeof(Thickness), typeof(ImageButton),
            new PropertyMetadata(new Thickness(0)));

    public static readonly DependencyProperty TextMarginProperty =
        DependencyProperty.Register(nameof(TextMargin), typeof(Thickness), typeof(ImageButton),
            new PropertyMetadata(new Thickness(0)));
    //Horizontal is Default

    public static readonly DependencyProperty IsVerticalProperty =
        DependencyProperty.Register(nameof(IsVertical), typeof(bool), typeof(ImageButton),
            new PropertyMetadata(false));

    /// <summary>
    /// Does no setup; every property starts from its registered default.
    /// </summary>
    public ImageButton()
    {
    }

    public ControlTemplate ImageSource
    {
        get => (ControlTemplate)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double TextSize
    {
        get => (double)GetValue(TextSizeProperty);
        set => SetValue(TextSizeProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public int ImageSize
    {
        get => (int)GetValue(ImageSizeProperty);
        set => SetValue(ImageSizeProperty, value);
    }

    public Brush MouseOverBackground
    {
        get => (Brush)GetValue(MouseOverBackgroundProperty);
        set => SetValue(MouseOverBackgroundProperty, value);
    }

    public Thickness ImageMargin
    {
        get => (Thickness)GetValue(ImageMarginProperty);
        set => SetValue(ImageMarginProperty, value);
    }

    public Thickness TextMargin
    {
        get => (Thickness)GetValue(TextMarginProperty);
        set => SetValue(TextMarginProperty, value);
    }

    public bool IsVertical
    {
        get => (bool)GetValue(IsVerticalProperty);
        set => SetValue(IsVerticalProperty, value);
    }
}
