using System.Windows;
using System.Windows.Media;

namespace UI.VisualLighting.Helpers;

/// <summary>Walks the WPF visual tree up and down from an element.</summary>
public static class VisualTreeExtensions
{
    /// <summary>The first descendant of type T, breadth-first; null when there is none.</summary>
    public static T? FindVisualChild<T>(this DependencyObject element) where T : DependencyObject
    {
        var queue = new System.Collections.Generic.Queue<DependencyObject>();
        queue.Enqueue(element);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var count = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                if (child is T match)
                    return match;
                queue.Enqueue(child);
            }
        }

        return null;
    }

    /// <summary>The nearest ancestor of type T (the element itself first when includeSelf); null when there is none.</summary>
    public static T? FindAncestor<T>(this DependencyObject element, bool includeSelf = false) where T : DependencyObject
    {
        var current = includeSelf ? element : GetParent(element);
        while (current != null)
        {
            if (current is T match)
                return match;
            current = GetParent(current);
        }

        return null;
    }

    /// <summary>Content elements (Run, ...) are not visuals: their logical parent leads up.</summary>
    private static DependencyObject? GetParent(DependencyObject element) =>
        element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
}
