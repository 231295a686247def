using UI.VisualLighting.Services.Interfaces;
using System.Windows;
using System.Windows.Controls;

namespace UI.VisualLighting.Helpers;

/// <summary>What a page does before the shell navigates away from it.</summary>
public static class NavigationAwayPreparation
{
    /// <summary>
    /// Collapses the page's content, so the page being left is not laid out or redrawn during the navigation; the
    /// content shows again when the page is next loaded.
    /// </summary>
    public static void CollapsePageContent(Page page)
    {
        if (page?.Content is not UIElement content || content.Visibility == Visibility.Collapsed)
            return;
        content.Visibility = Visibility.Collapsed;

        void Restore(object sender, RoutedEventArgs e)
        {
            page.Loaded -= Restore;
            content.Visibility = Visibility.Visible;
        }

        page.Loaded += Restore;
    }

    /// <summary>The page being left settles its pending work, when it has any (<see cref="IPreparesForNavigationAway"/>).</summary>
    public static void PrepareOutgoingPage(object page) => (page as IPreparesForNavigationAway)?.PrepareForNavigationAway();
}
