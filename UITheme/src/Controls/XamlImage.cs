using System.Windows;
using System.Windows.Controls;

namespace UITheme.Controls;

/// <summary>
/// A control that wraps a XAML geometry or drawing image as a template.
/// Used for embedding vector graphics in UI without external image files.
/// </summary>
public class XamlImage : Control
{
    static XamlImage()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(XamlImage), new FrameworkPropertyMetadata(typeof(XamlImage)));
        // Not a tab stop, so keyboard focus passes over icons placed inside buttons or text boxes.
        IsTabStopProperty.OverrideMetadata(typeof(XamlImage), new FrameworkPropertyMetadata(false));
    }
}
