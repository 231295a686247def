/*
 * An ItemsControl for a toolbar cluster that exposes separator visibility, separator brush and
 * side spacing for its style to read. None of those properties has a change callback or is read in
 * this class. The class only acts on ButtonMargin, which it copies onto each item container as the
 * container is prepared.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UITheme.Controls;

public class ToolbarGroup : ItemsControl
{
    public static readonly DependencyProperty ShowLeftSeparatorProperty =
        DependencyProperty.Register(nameof(ShowLeftSeparator), typeof(bool), typeof(ToolbarGroup), new PropertyMetadata(false));

    public static readonly DependencyProperty ShowRightSeparatorProperty =
        DependencyProperty.Register(nameof(ShowRightSeparator), typeof(bool), typeof(ToolbarGroup), new PropertyMetadata(false));

    public static readonly DependencyProperty SeparatorBrushProperty =
        DependencyProperty.Register(nameof(SeparatorBrush), typeof(Brush), typeof(ToolbarGroup), new PropertyMetadata(null));

    /// <summary>
    /// Both spacings default to 10 device-independent units.
    /// </summary>
    public static readonly DependencyProperty LeftSpacingProperty =
        DependencyProperty.Register(nameof(LeftSpacing), typeof(double), typeof(ToolbarGroup), new PropertyMetadata(10.0));

    public static readonly DependencyProperty RightSpacingProperty =
        DependencyProperty.Register(nameof(RightSpacing), typeof(double), typeof(ToolbarGroup), new PropertyMetadata(10.0));

    /// <summary>
    /// A Thickness of NaN sets all four sides to NaN, which marks the margin as unset.
    /// </summary>
    public static readonly DependencyProperty ButtonMarginProperty =
        DependencyProperty.Register(nameof(ButtonMargin), typeof(Thickness), typeof(ToolbarGroup), 
            new PropertyMetadata(new Thickness(double.NaN)));

    static ToolbarGroup()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToolbarGroup), new FrameworkPropertyMetadata(typeof(ToolbarGroup)));
    }

    public bool ShowLeftSeparator
    {
        get => (bool)GetValue(ShowLeftSeparatorProperty);
        set => SetValue(ShowLeftSeparatorProperty, value);
    }

    public bool ShowRightSeparator
    {
        get => (bool)GetValue(ShowRightSeparatorProperty);
        set => SetValue(ShowRightSeparatorProperty, value);
    }

    public Brush? SeparatorBrush
    {
        get => (Brush?)GetValue(SeparatorBrushProperty);
        set => SetValue(SeparatorBrushProperty, value);
    }

    public double LeftSpacing
    {
        get => (double)GetValue(LeftSpacingProperty);
        set => SetValue(LeftSpacingProperty, value);
    }

    public double RightSpacing
    {
        get => (double)GetValue(RightSpacingProperty);
        set => SetValue(RightSpacingProperty, value);
    }

    /// <summary>
/// Global margin applied to all child buttons.
/// Only applied if this value is explicitly set (not NaN).
/// </summary>
public Thickness ButtonMargin
{
get => (Thickness)GetValue(ButtonMarginProperty);
set => SetValue(ButtonMarginProperty, value);
}

/// <summary>
/// Runs once per container as it is prepared. Containers that were already prepared keep the margin
/// they received.
/// </summary>
protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
{
 base.PrepareContainerForItemOverride(element, item);

var margin = ButtonMargin;
// Only Left is tested for NaN. For example, Thickness(4,0,4,0) has Left 4 and is applied, while
// the default has Left NaN and leaves the container's own styled margin in place.
if (!double.IsNaN(margin.Left) && element is FrameworkElement fe)
{
fe.Margin = margin;
}
}
}
