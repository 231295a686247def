/*
 * Decides which ViewSceneRole a view gets. The view overload first classifies the view and returns
 * RevitOnly when its template controls filters. Otherwise it passes the kind, the stored consent
 * and the sheet placement to the value overload, which holds the remaining rules. ShowsDesign
 * builds on Resolve, and treats a sheet as showing the design when any of its placed scene views
 * is not RevitOnly. TemplateControlsFilters checks the assigned template's controlled parameter
 * set.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;

namespace Revit.Utilities.Visual;

public static class ViewSyncPolicy
{
    public const bool ApplyScenesAutomatically = true;

    /// <summary>
    /// Sheet placement is looked up only for Revit source views; other kinds pass false.
    /// </summary>
    public static ViewSceneRole Resolve(View? view, bool applyScenesToRevitViews)
    {
        var kind = VisualLightingViewHelper.ClassifyView(view);
        var isRevitView = kind == VisualLightingViewKind.RevitSource;

        // A template that controls the filter stack keeps the view in Revit's hands.
        if (isRevitView && TemplateControlsFilters(view))
        {
            return ViewSceneRole.RevitOnly;
        }

        return Resolve(
            kind,
            applyScenesToRevitViews,
            ViewScenePresentationStorage.GetConsent(view),
            isRevitView && SheetPlacement.IsOnSheet(view));
    }

    public static bool ShowsDesign(View? view, bool applyScenesToRevitViews)
    {
        // A sheet shows the design when any of its placed views does.
        if (view is ViewSheet sheet)
        {
            // A sheet with no placed scene views yields false, because Any over an empty sequence
            // is false.
            return SheetPlacement.SceneViews(sheet)
                .Any(placed => Resolve(placed, applyScenesToRevitViews) != ViewSceneRole.RevitOnly);
        }

        return Resolve(view, applyScenesToRevitViews) != ViewSceneRole.RevitOnly;
    }

    public static ViewSceneRole Resolve(
        VisualLightingViewKind kind,
        bool applyScenesToRevitViews,
        ViewSceneConsent consent,
        bool onSheet)
    {
        // Unsupported kinds and views returned to Revit are excluded before any other rule, so
        // neither the setting nor the sheet placement can override them.
        if (kind == VisualLightingViewKind.Unsupported || consent == ViewSceneConsent.ReturnedToRevit)
        {
            return ViewSceneRole.RevitOnly;
        }

        // Session-capable kinds other than Revit source views get document scenes regardless of the
        // setting, consent or sheet placement.
        if (kind != VisualLightingViewKind.RevitSource && VisualViewKindPolicy.CanHostSession(kind))
        {
            return ViewSceneRole.DocumentScenes;
        }

        // Sheet placement cancels the setting. Example: setting on, consent Approved and the view
        // on a sheet gives LightingOnly rather than RevitLighting.
        var allowed = applyScenesToRevitViews && !onSheet;
        return consent switch
        {
            ViewSceneConsent.Approved => allowed ? ViewSceneRole.RevitLighting : ViewSceneRole.LightingOnly,
            _ when allowed => ViewSceneRole.DocumentScenes,
            _ => ViewSceneRole.RevitOnly,
        };
    }

    public static bool TemplateControlsFilters(View? view)
    {
        // Templates themselves and views without a template never count as template-controlled.
        if (view is null || view.IsTemplate || view.ViewTemplateId == ElementId.InvalidElementId)
        {
            return false;
        }

        if (view.Document.GetElement(view.ViewTemplateId) is not View template)
        {
            return false;
        }

        // Filters count as controlled only when the template includes the filters parameter and
        // has not marked it as non-controlled.
        var filtersId = new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS);
        return template.GetTemplateParameterIds().Contains(filtersId) &&
            !template.GetNonControlledTemplateParameterIds().Contains(filtersId);
    }
}
