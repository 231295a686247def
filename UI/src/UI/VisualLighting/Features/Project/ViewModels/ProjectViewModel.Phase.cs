using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Revit;
using UI.VisualLighting.Services.ViewManagement;
using Warp.Import;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The phase picked in the page's phase menu, applied to the session working view (PageProperties.cs, ViewBounds.cs).</summary>
public sealed partial class ProjectViewModel
{
    private Task ApplySelectedPhaseAsync(PhaseItem phase) => ApplyPhaseAsync(phase);

    /// <summary>
    /// On the host thread: sets the working view's phase, unless a newer phase request replaced this one, and
    /// redraws the calculation results in the captured mode when the section shows them.
    /// <paramref name="sceneEnabled" /> is the scene toggle at request time: the scene state drawn is the view's own.
    /// </summary>
    private void ApplyPhaseInRevit(UIApplication app, ElementId viewId, ElementId phaseElemId, int version,
        bool sceneEnabled, bool renderAnalysisDisplay, string displayMode)
    {
        if (Volatile.Read(ref _phaseVersion) != version)
            return;
        var document = app?.ActiveUIDocument?.Document;
        if (document?.GetElement(viewId) is not View view)
            return;

        var parameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
        if (parameter is { IsReadOnly: false } && parameter.AsElementId() != phaseElemId)
            RevitTransaction.Run(document, "Apply Phase", () => parameter.Set(phaseElemId), _logger);

        if (renderAnalysisDisplay && sceneEnabled && !string.IsNullOrWhiteSpace(displayMode))
            Importer.EnsureCalculationDisplay(view, document, null, SceneViewStateCache.GetState(document, viewId.GetRevitIdValue()), displayMode);
    }
}
