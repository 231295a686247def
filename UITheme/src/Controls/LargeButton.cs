/*
 * ImageButton whose constructor presets image size 20 and padding 1,5,1,3.
 */
using System.Windows;

namespace UITheme.Controls;

public class LargeButton : ImageButton
{
    public LargeButton()
    {
        SetCurrentValue(ImageSizeProperty, 20);
        SetCurrentValue(PaddingProperty, new Thickness(1, 5, 1, 3));
    }
}
