using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UI.VisualLighting.Views.Pages;

/// <summary>
/// The shell hosts each page inside a scroll area; a page sets how that ancestor scrolls.
/// </summary>
public static class PageScrollExtensions
{
    /// <summary>
    /// Sets the vertical scroll bar of the nearest ancestor <see cref="ScrollViewer"/>; does
    /// nothing when the page is not (yet) inside one.
    /// </summary>
    public static void SetAncestorScrollViewerVerticalScrollBarVisibility(this DependencyObject element, ScrollBarVisibility visibility)
    {
        for (var current = VisualTreeHelper.GetParent(element); current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ScrollViewer scrollViewer)
            {
                scrollViewer.VerticalScrollBarVisibility = visibility;
                return;
            }
        }
    }
}
