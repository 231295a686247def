using System.Windows;
using System.Windows.Controls.Primitives;

namespace UITheme.Controls;

/// <summary>Placement callbacks for popups opened from toolbar and side bar buttons.</summary>
public static class PopupCustomLocation
{
    /// <summary>Below the button, left edges aligned; above it when there is no room below.</summary>
    public static CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset) =>
    [
        new CustomPopupPlacement(new Point(offset.X, targetSize.Height + offset.Y), PopupPrimaryAxis.Horizontal),
        new CustomPopupPlacement(new Point(offset.X, -popupSize.Height - offset.Y), PopupPrimaryAxis.Horizontal),
    ];

    /// <summary>To the left of the button with the bottom edges aligned; to the right when there is no room.</summary>
    public static CustomPopupPlacement[] PlacePopupLeftBottomAligned(Size popupSize, Size targetSize, Point offset) =>
    [
        new CustomPopupPlacement(new Point(-popupSize.Width - offset.X, targetSize.Height - popupSize.Height + offset.Y), PopupPrimaryAxis.Vertical),
        new CustomPopupPlacement(new Point(targetSize.Width + offset.X, targetSize.Height - popupSize.Height + offset.Y), PopupPrimaryAxis.Vertical),
    ];
}
