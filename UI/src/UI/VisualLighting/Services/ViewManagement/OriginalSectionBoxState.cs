using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// The section box a working view had before the add-in changed it: its bounds (null when the
/// view had none) and whether it was active. Restoring a view puts exactly this back.
/// </summary>
public sealed record OriginalSectionBoxState(BoundingBoxXYZ? Bounds, bool WasActive);
