using System;
using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;

namespace UI.VisualLighting.Services;

/// <summary>Opens a 3D view for review in the host.</summary>
public static class ViewSprawlManagementService
{
    public sealed record OpenViewResult(IntPtr ViewWindowHandle, bool Visible);

    /// <summary>
    /// Makes the view the active view of <paramref name="doc"/>'s window (host thread). The host stand-in has no
    /// separate view windows, so no window handle is returned; the theme is the host's own.
    /// </summary>
    public static OpenViewResult RevitView(Document doc, View3D view, bool isDarkMode)
    {
        if (Context.ActiveUiDocument is { } uiDocument && ReferenceEquals(uiDocument.Document, doc))
            uiDocument.ActiveView = view;
        return new OpenViewResult(IntPtr.Zero, doc.ActiveView?.Id == view.Id);
    }
}
