/*
 * A ListBox given its own default style key; selection behaviour is inherited unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace UITheme.Controls;

public class SegmentedControl : ListBox
{
    static SegmentedControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SegmentedControl), new FrameworkPropertyMetadata(typeof(SegmentedControl)));
    }
}
