using System.Windows.Controls;
using System.Windows.Input;

namespace UITheme.Controls;

/// <summary>
/// A ListBox that scrolls its own list with the mouse wheel even when the wheel turns over
/// content (such as a nested ItemsControl) that would otherwise take the event.
/// </summary>
public class ScrollingListBox : ListBox
{
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        if (e.Handled) return;
        if (GetScrollViewer() is ScrollViewer viewer)
        {
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }
    }

    private ScrollViewer GetScrollViewer()
    {
        if (VisualChildrenCount == 0) return null;
        var border = GetVisualChild(0) as Border;
        return border?.Child as ScrollViewer;
    }
}
