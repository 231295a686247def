using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit;

namespace UI.VisualLighting.Helpers;

/// <summary>The running host's UI application and its active document.</summary>
public static class UiApplicationBridge
{
    public static UIApplication UIApplication => Context.UiApplication;

    public static UIDocument UIDocument => Context.ActiveUiDocument;
}
