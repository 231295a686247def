using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Which working view a page load resumes, and which view the user goes back to when it is removed.</summary>
public static class ViewLifecycleOrchestrator
{
    /// <summary>
    /// The working view to resume: the current one when the project still has it, else one made
    /// from the source view (or from the selected view); none (selection cleared) otherwise.
    /// </summary>
    public static WorkingViewRecovery ResolveWorkingView(
        long workingViewId, long existingSelectionId, long sourceViewId, IReadOnlyList<VisualLightingViewInfo> views)
    {
        var working = views.Where(v => !v.IsAnalysisView).ToList();
        var match = working.FirstOrDefault(v => v.ElementId == workingViewId && workingViewId >= 0)
            ?? working.FirstOrDefault(v => sourceViewId >= 0 && v.SourceViewId == sourceViewId)
            ?? working.FirstOrDefault(v => existingSelectionId >= 0 && v.SourceViewId == existingSelectionId);
        return match is null
            ? new WorkingViewRecovery(-1, null, ClearSelection: true, ReturnToViewId: -1)
            : new WorkingViewRecovery(match.ElementId, null, ClearSelection: false, ReturnToViewId: match.SourceViewId);
    }

    /// <summary>The user's view the saved analysis view was made from, else any other 3D view of the user; null when none.</summary>
    public static View? FindPreLaunchView(Document document, long savedAnalysisViewId, Func<View, bool> isVisualLightingView)
    {
        var saved = document.GetElement(RevitIdHelper.FromLong(savedAnalysisViewId)) as View;
        if (VisualLightingViewHelper.ResolveWorkingViewSource(saved, document) is { } source)
            return source;
        return new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
            .FirstOrDefault(v => !v.IsTemplate && v.Id.Value != savedAnalysisViewId && !isVisualLightingView(v)
                && VisualLightingViewHelper.ClassifyView(v) == VisualLightingViewKind.RevitSource);
    }
}
