using Autodesk.Revit.UI;
using Autodesk.Windows;

namespace VisualRevitAddin.Ribbon;

/// <summary>Finds the drawn ribbon item behind one of the add-in's buttons.</summary>
internal static class RibbonButtonPositionTracker
{
    /// <summary>The button's command item on the host's ribbon, or null when it is not (yet) drawn.</summary>
    internal static RibbonCommandItem? Find(PushButton button) =>
        ComponentManager.Ribbon?.FindItem(button) as RibbonCommandItem;
}
