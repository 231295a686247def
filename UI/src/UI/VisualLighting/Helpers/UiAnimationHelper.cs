using Wpf.Ui.Controls;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace UI.VisualLighting.Helpers;

/// <summary>The pages' popup handling.</summary>
public static class UiAnimationHelper
{
    /// <summary>Opens the popup when it is closed, closes it when it is open.</summary>
    public static void TogglePopup(Popup popup)
    {
        if (popup != null)
            popup.IsOpen = !popup.IsOpen;
    }

    /// <summary>The chevron beside a popup's button points up while the popup is open and down while it is closed.</summary>
    public static void SetupChevronAndPopup(UIElement chevron, RotateTransform rotate, Popup popup)
    {
        if (chevron == null || rotate == null || popup == null)
            return;
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        chevron.RenderTransform = rotate;
        rotate.Angle = popup.IsOpen ? 180d : 0d;
        popup.Opened += (_, _) => rotate.Angle = 180d;
        popup.Closed += (_, _) => rotate.Angle = 0d;
    }

    /// <summary>A list in a popup closes the popup once an item is picked.</summary>
    public static void ClosePopupOnSelection(Popup popup, SelectionChangedEventArgs e)
    {
        if (popup != null && e?.AddedItems.Count > 0)
            popup.IsOpen = false;
    }

    /// <summary>A rail item shows whether it is the current tab, and dims while its section is still loading.</summary>
    public static void UpdateNavItemLoading(NavigationViewItem item, bool isCurrent, bool isLoading)
    {
        if (item == null)
            return;
        item.IsActive = isCurrent;
        item.Opacity = isLoading ? 0.6 : 1.0;
    }
}
