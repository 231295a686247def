using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Revit;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Fixture-scene categories (DocumentTracking.cs), the bounds writer's geometry source (ViewBounds.cs), the isolation's view (AnalysisSelection.cs).</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>Which element categories a fixture scene takes its elements from.</summary>
    private enum LightingFixtureGeometryScope
    {
        /// <summary>The elements the analysis report counts: the luminaire categories and generic models.</summary>
        AnalyticalReport,
    }

    private static readonly BuiltInCategory[] AnalyticalReportSceneCategories =
    {
        BuiltInCategory.OST_LightingFixtures,
        BuiltInCategory.OST_LightingDevices,
        BuiltInCategory.OST_GenericModel,
    };

    /// <summary>The category's position in the scope's scene categories; false (-1) when the scope has not got it.</summary>
    private static bool TryGetLightingFixtureSceneIndex(ElementId categoryId, out int index, LightingFixtureGeometryScope scope)
    {
        index = -1;
        if (categoryId == null || scope != LightingFixtureGeometryScope.AnalyticalReport)
            return false;
        index = System.Array.IndexOf(AnalyticalReportSceneCategories, (BuiltInCategory)categoryId.Value);
        return index >= 0;
    }

    /// <summary>The view-bounds geometry the bounds writer reads the plan extent from: the view service's bounds.</summary>
    private IViewLifecycleService _geometryManager => _viewService;

    /// <summary>The isolation is shown in the session working view: it is made the active view when another is.</summary>
    private void EnforceIsolation(UIApplication app)
    {
        var uiDoc = app?.ActiveUIDocument;
        long workingViewId = _viewService.SessionWorkingViewId;
        if (uiDoc == null || workingViewId < 0 || uiDoc.ActiveView?.Id.Value == workingViewId)
            return;
        if (uiDoc.Document.GetElement(RevitIdHelper.FromLong(workingViewId)) is View3D { IsTemplate: false } working)
            uiDoc.ActiveView = working;
    }

    /// <summary>Elevations of the view's section box (SectionBoxEditing.cs): how far below the floor (mm) the box reaches; the
    /// add-in sets none, so the box starts at the floor.</summary>
    private static class ViewportElevationMetres
    {
        public const int Beneath = 0;
    }
}
