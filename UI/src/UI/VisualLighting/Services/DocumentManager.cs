using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;

namespace UI.VisualLighting.Services;

/// <summary>The documents the host has open, as the add-in sees them.</summary>
public sealed class DocumentManager
{
    public static DocumentManager Instance { get; } = new();

    private DocumentManager() { }

    /// <summary>The host's active document, or null when none is open.</summary>
    public Document CurrentDocument => Context.ActiveDocument;
}
