using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>
/// Tells the ribbon's scene selector whether a view shows the Visual® Lighting design, so the
/// selector shows only there.
/// </summary>
public interface ISceneSelectorVisibilityService
{
    bool ShowsDesign(View view);
}
