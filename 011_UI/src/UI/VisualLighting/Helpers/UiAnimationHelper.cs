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
}
