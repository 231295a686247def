using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UIToolbars.CameraPane;

public partial class CameraSettings : UserControl
{
    // WPF Button defaults with Padding="6" and a glyph icon produces ~54px rendered width.
    // ActualWidth returns the slot width (uniform), so hardcode the effective button width.
    private const double ButtonEffectiveWidth = 54;

    public CameraSettings()
    {
        InitializeComponent();
    }

    private void UniformGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // ActualWidth returns the slot width (uniform), not the button's rendered width.
        // Use a fixed effective button width for stable, predictable column counts.
        if (sender is UniformGrid grid)
        {
            // For example, a width of 120 gives 120 / 54 = 2.2, so 2 columns. Widths under 54 give
            // 0, which the clamp raises to 1.
            var desired = System.Math.Clamp((int)(e.NewSize.Width / ButtonEffectiveWidth), 1, 3);
            var childCount = grid.Children.Count;
            // Never more columns than buttons, so a grid with two children does not leave an empty
            // third slot.
            grid.Columns = System.Math.Min(desired, childCount);
        }
    }
}
