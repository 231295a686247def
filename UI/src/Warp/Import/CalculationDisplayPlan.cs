/*
 * Holds what is needed to decide on and perform a calculation-grid display for one view. Create
 * builds a display key from the view, document, scene ids, display mode and bounds flag. It then
 * asks SceneViewStateCache whether that key is already current for this document and view id.
 * Render either clears the view's analysis results, when the mode hides them or no designer
 * document is given, or imports the calculation grids with the mode's heat-map override and bounds
 * filtering.
 */
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Turbolift.WarpClasses;
using VisualRevitAddin.Core.Visual;

namespace Warp.Import;

internal sealed class CalculationDisplayPlan
{
    private readonly WarpSceneDefinition sceneDef;
    private readonly IReadOnlyList<Guid> sceneIds;
    private readonly AnalysisDisplayMode mode;
    private readonly bool filterToViewBounds;

    private CalculationDisplayPlan(
        View view,
        CalculationDisplayKey key,
        bool isCurrent,
        WarpSceneDefinition sceneDef,
        IReadOnlyList<Guid> sceneIds,
        AnalysisDisplayMode mode,
        bool filterToViewBounds)
    {
        View = view;
        Key = key;
        IsCurrent = isCurrent;
        this.sceneDef = sceneDef;
        this.sceneIds = sceneIds;
        this.mode = mode;
        this.filterToViewBounds = filterToViewBounds;
    }

    public View View { get; }

    public CalculationDisplayKey Key { get; }

    public bool IsCurrent { get; }

    public static CalculationDisplayPlan Create(
        View view,
        Document doc,
        WarpSceneDefinition sceneDef,
        IReadOnlyList<Guid> sceneIds,
        string displayMode,
        bool filterToViewBounds)
    {
        // A null scene id list gives a null key, and so IsCurrent is false; otherwise duplicate
        // ids are dropped by the set before the key is built.
        var key = sceneIds is null
            ? null
            : Importer.BuildCalculationDisplayKey(
                view,
                doc,
                sceneIds.ToHashSet(),
                displayMode,
                filterToViewBounds);
        var isCurrent = key != null &&
            SceneViewStateCache.IsCalculationDisplayCurrent(
                ProjectDocumentIdentity.GetKey(doc),
                view.Id.GetRevitIdValue(),
                key);

        return new CalculationDisplayPlan(
            view, key, isCurrent, sceneDef, sceneIds,
            AnalysisDisplayMode.From(displayMode), filterToViewBounds);
    }

    public void Render(WarpDesignerDocument designerDoc)
    {
        if (mode.Hide || designerDoc == null)
        {
            Importer.ClearAnalysisResultsInternal(View);
            return;
        }

        // IsCurrent is not checked here, so every call to Render draws again.
        Importer.ViewImportCalcGridsInternal(
            View,
            designerDoc,
            sceneDef,
            sceneIds,
            mode.HeatMapOverride,
            filterToViewBounds);
    }
}
