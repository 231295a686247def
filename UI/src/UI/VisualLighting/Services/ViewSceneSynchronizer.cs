/*
 * Applies the active scene to a Revit view through one of three routes. Views classified as owning
 * scene settings restore their saved state. Views that cannot take luminaire filters are reported
 * as not applicable. All other views get the tracker's current selection applied through the
 * importer. EnsureCurrent then adds the global analysis display mode only for some outcomes.
 */
using System;
using Autodesk.Revit.DB;
using Revit.Utilities.Visual;
using Turbolift.WarpClasses;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>Applies active-scene settings to the current Revit view.</summary>
internal sealed class ViewSceneSynchronizer
{
    ActiveSceneTracker sceneTracker;
    IAppearanceService appearanceService;
    IDocumentSessionService documentSessionService;
    IAnalysisDisplayService analysisDisplayService;

    public ViewSceneSynchronizer(
        ActiveSceneTracker sceneTracker,
        IAppearanceService appearanceService,
        IDocumentSessionService documentSessionService,
        IAnalysisDisplayService analysisDisplayService)
    {
        this.sceneTracker = sceneTracker;
        this.appearanceService = appearanceService;
        this.documentSessionService = documentSessionService;
        this.analysisDisplayService = analysisDisplayService;
    }

    public SceneApplyResult EnsureCurrent(View view, Document document, WarpDesignerDocument designerDoc)
    {
        // A passed document takes precedence, and the view's own document is the fallback when
        // none is given.
        Document doc = document ?? view?.Document;

        // Templates and family documents are rejected before any scene work starts.
        if (view == null || view.IsTemplate || doc == null || doc.IsFamilyDocument)
            return SceneApplyResult.NotApplicable;

        var result = ApplyScene(view, doc, designerDoc);

        if (result != SceneApplyResult.RestoredSavedUiState
            && result != SceneApplyResult.AppliedSelection
            && result != SceneApplyResult.NotApplicable)
        {
            // Only applicable outcomes that neither restored saved state nor applied a selection get the
            // global analysis display mode here, so it is not laid over the display state those
            // two paths set.
            analysisDisplayService.ApplyGlobalDisplayModeToView(view, doc, designerDoc);
        }

        return result;
    }

    SceneApplyResult ApplyScene(View view, Document doc, WarpDesignerDocument designerDoc)
    {
        // This check runs first, so a view that owns its scene settings restores saved state even
        // if it could also take luminaire filters.
        if (VisualViewKindPolicy.OwnsSceneSettings(VisualLightingViewHelper.ClassifyView(view)))
        {
            return analysisDisplayService.RestoreSavedViewState(
                view,
                doc,
                appearanceService.Preferences.UseRevitScene,
                designerDoc);
        }

        if (!Warp.Import.Importer.CanApplyLuminaireFilters(view))
            return SceneApplyResult.NotApplicable;

        // When there is no tracked selection, NoSelection is returned, and EnsureCurrent then
        // applies the global display mode.
        if (!sceneTracker.TryGetSelection(out var selectedIds, out var allowLightingOverlay))
            return SceneApplyResult.NoSelection;

        // Copying into a set removes duplicate scene ids.
        var sceneIds = new System.Collections.Generic.HashSet<Guid>(selectedIds);

        // The global analysis display mode goes to the importer here because EnsureCurrent skips
        // it when this returns AppliedSelection.
        return Warp.Import.Importer.ApplyResolvedSceneSelection(
            view,
            doc,
            designerDoc,
            sceneIds,
            allowLightingOverlay,
            appearanceService.Preferences.UseRevitScene,
            true,
            documentSessionService.GlobalAnalysisDisplayMode);
    }
}
