using System.Windows;
using System.Windows.Media;

namespace UITheme.Controls;

/// <summary>
/// Bitmap faces of the button: the image shown normally and the one shown under the mouse or
/// when pressed (inactive and active), each with a disabled form.
/// </summary>
public partial class ImageButton
{
    /// <summary>
    /// Each face is a plain ImageSource that defaults to null. No face falls back to another here
    /// and none is inherited.
    /// </summary>
    public static readonly DependencyProperty SourceActiveProperty =
        DependencyProperty.Register(nameof(SourceActive), typeof(ImageSource), typeof(ImageButton), new PropertyMetadata(null));

    public static readonly DependencyProperty SourceInactiveProperty =
        DependencyProperty.Register(nameof(SourceInactive), typeof(ImageSource), typeof(ImageButton), new PropertyMetadata(null));

    /// <summary>
    /// The disabled forms are separate images; no greyed copy is made from SourceActive or
    /// SourceInactive.
    /// </summary>
    public static readonly DependencyProperty SourceActiveDisabledProperty =
        DependencyProperty.Register(nameof(SourceActiveDisabled), typeof(ImageSource), typeof(ImageButton), new PropertyMetadata(null));

    public static readonly DependencyProperty SourceInactiveDisabledProperty =
        DependencyProperty.Register(nameof(SourceInactiveDisabled), typeof(ImageSource), typeof(ImageButton), new PropertyMetadata(null));

    public ImageSource SourceActive
    {
        get => (ImageSource)GetValue(SourceActiveProperty);
        set => SetValue(SourceActiveProperty, value);
    }

    public ImageSource SourceInactive
    {
        get => (ImageSource)GetValue(SourceInactiveProperty);
        set => SetValue(SourceInactiveProperty, value);
    }

    public ImageSource SourceActiveDisabled
    {
        get => (ImageSource)GetValue(SourceActiveDisabledProperty);
        set => SetValue(SourceActiveDisabledProperty, value);
    }

    public ImageSource SourceInactiveDisabled
    {
        get => (ImageSource)GetValue(SourceInactiveDisabledProperty);
        set => SetValue(SourceInactiveDisabledProperty, value);
    }
}
