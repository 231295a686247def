using Autodesk.Revit.DB;
using Revit.Utilities.Visual;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Shows calculation results in views: the session's global display mode, or a view's saved state.</summary>
public interface IAnalysisDisplayService
{
    /// <summary>Lays the session's global analysis display mode over the view.</summary>
    void ApplyGlobalDisplayModeToView(View view, Document document, WarpDesignerDocument designerDoc);

    /// <summary>Restores the view's own saved scene and display state.</summary>
    SceneApplyResult RestoreSavedViewState(View view, Document document, bool useRevitScene, WarpDesignerDocument designerDoc);
}
