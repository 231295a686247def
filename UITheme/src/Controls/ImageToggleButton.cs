using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace UITheme.Controls;

/// <summary>
/// A toolbar button drawn from a path (PathData, ToggleData while toggled on) and bitmap faces
/// (SourceActive/SourceInactive and their disabled forms), that can act as a toggle (IsToggle) and
/// carry a dropdown state (IsDropdownOpen, also read as IsOpen) for a popup to bind to. KeyIcon and
/// ModifierKeys name its shortcut. The default style (Themes/Generic.xaml) draws ShadowDepth as a
/// drop shadow and turns the path upright for a Vertical Direction; IsKask, KaskDistance and
/// ScalingDepth are held for the views that set them.
/// </summary>
public class ImageToggleButton : ToggleButton
{
    public static readonly DependencyProperty PathDataProperty =
        DependencyProperty.Register(nameof(PathData), typeof(Geometry), typeof(ImageToggleButton), new PropertyMetadata(null));

    public static readonly DependencyProperty ToggleDataProperty =
        DependencyProperty.Register(nameof(ToggleData), typeof(Geometry), typeof(ImageToggleButton), new PropertyMetadata(null));

    public static readonly DependencyProperty SourceActiveProperty =
        DependencyProperty.Register(nameof(SourceActive), typeof(ImageSource), typeof(ImageToggleButton), new PropertyMetadata(null));

    public static readonly DependencyProperty SourceInactiveProperty =
        DependencyProperty.Register(nameof(SourceInactive), typeof(ImageSource), typeof(ImageToggleButton), new PropertyMetadata(null));

    public static readonly DependencyProperty SourceActiveDisabledProperty =
        DependencyProperty.Register(nameof(SourceActiveDisabled), typeof(ImageSource), typeof(ImageToggleButton), new PropertyMetadata(null));

    public static readonly DependencyProperty SourceInactiveDisabledProperty =
        DependencyProperty.Register(nameof(SourceInactiveDisabled), typeof(ImageSource), typeof(ImageToggleButton), new PropertyMetadata(null));

    /// <summary>When false (the default) a click runs the command without changing the toggle state.</summary>
    public static readonly DependencyProperty IsToggleProperty =
        DependencyProperty.Register(nameof(IsToggle), typeof(bool), typeof(ImageToggleButton), new PropertyMetadata(false));

    /// <summary>The toggle state, kept in step with IsChecked.</summary>
    public static readonly DependencyProperty IsToggleOnProperty =
        DependencyProperty.Register(nameof(IsToggleOn), typeof(bool), typeof(ImageToggleButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsToggleOnChanged));

    /// <summary>
    /// Two-way by default, so a popup that closes itself writes false back through its binding.
    /// </summary>
    public static readonly DependencyProperty IsDropdownOpenProperty =
        DependencyProperty.Register(nameof(IsDropdownOpen), typeof(bool), typeof(ImageToggleButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>The same property as IsDropdownOpen, under the name older views bind to.</summary>
    public static readonly DependencyProperty IsOpenProperty = IsDropdownOpenProperty;

    public static readonly DependencyProperty KeyIconProperty =
        DependencyProperty.Register(nameof(KeyIcon), typeof(string), typeof(ImageToggleButton), new PropertyMetadata(null));

    public static readonly DependencyProperty ModifierKeysProperty =
        DependencyProperty.Register(nameof(ModifierKeys), typeof(ModifierKeys), typeof(ImageToggleButton), new PropertyMetadata(ModifierKeys.None));

    public static readonly DependencyProperty DirectionProperty =
        DependencyProperty.Register(nameof(Direction), typeof(Orientation), typeof(ImageToggleButton), new PropertyMetadata(Orientation.Horizontal));

    public static readonly DependencyProperty IsKaskProperty =
        DependencyProperty.Register(nameof(IsKask), typeof(bool), typeof(ImageToggleButton), new PropertyMetadata(false));

    /// <summary>
    /// The default must be written 0.0. An int 0 does not match typeof(double), and Register
    /// throws.
    /// </summary>
    public static readonly DependencyProperty KaskDistanceProperty =
        DependencyProperty.Register(nameof(KaskDistance), typeof(double), typeof(ImageToggleButton), new PropertyMetadata(0.0));

    public static readonly DependencyProperty ShadowDepthProperty =
        DependencyProperty.Register(nameof(ShadowDepth), typeof(double), typeof(ImageToggleButton), new PropertyMetadata(0.0));

    public static readonly DependencyProperty ScalingDepthProperty =
        DependencyProperty.Register(nameof(ScalingDepth), typeof(double), typeof(ImageToggleButton), new PropertyMetadata(0.0));

    static ImageToggleButton()
    {
        // Without this the control takes ToggleButton's style instead of its own from
        // Themes/Generic.xaml.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageToggleButton), new FrameworkPropertyMetadata(typeof(ImageToggleButton)));
    }

    /// <summary>
    /// SetCurrentValue leaves any binding on IsChecked in place. The round trip with OnToggle ends
    /// because setting IsChecked to its current value raises no further change.
    /// </summary>
    private static void OnIsToggleOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ImageToggleButton)d).SetCurrentValue(IsCheckedProperty, (bool)e.NewValue);

    protected override void OnToggle()
    {
        // Skipping base.OnToggle keeps IsChecked as it is. The click itself still goes on, so the
        // command runs.
        if (!IsToggle) return;
        base.OnToggle();
        // A three-state null IsChecked counts as off.
        SetCurrentValue(IsToggleOnProperty, IsChecked == true);
    }

    public Geometry PathData { get => (Geometry)GetValue(PathDataProperty); set => SetValue(PathDataProperty, value); }
    public Geometry ToggleData { get => (Geometry)GetValue(ToggleDataProperty); set => SetValue(ToggleDataProperty, value); }
    public ImageSource SourceActive { get => (ImageSource)GetValue(SourceActiveProperty); set => SetValue(SourceActiveProperty, value); }
    public ImageSource SourceInactive { get => (ImageSource)GetValue(SourceInactiveProperty); set => SetValue(SourceInactiveProperty, value); }
    public ImageSource SourceActiveDisabled { get => (ImageSource)GetValue(SourceActiveDisabledProperty); set => SetValue(SourceActiveDisabledProperty, value); }
    public ImageSource SourceInactiveDisabled { get => (ImageSource)GetValue(SourceInactiveDisabledProperty); set => SetValue(SourceInactiveDisabledProperty, value); }
    public bool IsToggle { get => (bool)GetValue(IsToggleProperty); set => SetValue(IsToggleProperty, value); }
    public bool IsToggleOn { get => (bool)GetValue(IsToggleOnProperty); set => SetValue(IsToggleOnProperty, value); }
    public bool IsDropdownOpen { get => (bool)GetValue(IsDropdownOpenProperty); set => SetValue(IsDropdownOpenProperty, value); }
    /// <summary>
    /// Reads and writes IsDropdownOpenProperty under the older name.
    /// </summary>
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public string KeyIcon { get => (string)GetValue(KeyIconProperty); set => SetValue(KeyIconProperty, value); }
    public ModifierKeys ModifierKeys { get => (ModifierKeys)GetValue(ModifierKeysProperty); set => SetValue(ModifierKeysProperty, value); }
    public Orientation Direction { get => (Orientation)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
    public bool IsKask { get => (bool)GetValue(IsKaskProperty); set => SetValue(IsKaskProperty, value); }
    public double KaskDistance { get => (double)GetValue(KaskDistanceProperty); set => SetValue(KaskDistanceProperty, value); }
    public double ShadowDepth { get => (double)GetValue(ShadowDepthProperty); set => SetValue(ShadowDepthProperty, value); }
    public double ScalingDepth { get => (double)GetValue(ScalingDepthProperty); set => SetValue(ScalingDepthProperty, value); }
}
