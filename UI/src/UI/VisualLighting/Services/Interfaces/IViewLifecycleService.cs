using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Design;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The project page's working view over its life: which view is active and which is the
/// session's working view, the section box the working view had at first and now, its scene
/// state, the saved phase filter, and the design-area bound placed in it. Members taking a
/// <see cref="UIApplication"/> or a <see cref="Document"/> run on the Revit thread.
/// </summary>
public interface IViewLifecycleService
{
    /// <summary>Element id value of the active view, -1 when none.</summary>
    long ActiveViewId { get; set; }

    /// <summary>Element id value of the session's working view, -1 when none.</summary>
    long SessionWorkingViewId { get; set; }

    /// <summary>True when the session has a working view.</summary>
    bool WorkingViewExists { get; }

    /// <summary>Views the user closed during the session.</summary>
    ViewRegistry Registry { get; }

    /// <summary>The working view's section box before the add-in changed it, null when not captured.</summary>
    OriginalSectionBoxState? OriginalSectionBox { get; }

    /// <summary>Bounds of the original section box, null when none.</summary>
    BoundingBoxXYZ? OriginalBounds { get; }

    /// <summary>The section box last applied or read for the working view, null when none.</summary>
    BoundingBoxXYZ? CurrentBounds { get; }

    /// <summary>True when the working view's box differs from the original one.</summary>
    bool IsSectionBoxModified { get; }

    /// <summary>The working view's scene state as last stored or read.</summary>
    DocumentStorage.WorkingViewSceneState? CurrentSceneState { get; set; }

    /// <summary>True when the view with this id value was closed during the session.</summary>
    bool IsClosed(long viewId);

    /// <summary>The host element id for an element id value.</summary>
    ElementId CreateViewId(long viewId);

    /// <summary>The view with this id value in the active document, null when gone.</summary>
    View? Get(long viewId);

    /// <summary>The session's working view in the document, null when it has none.</summary>
    View3D? FindSessionWorkingView(Document document);

    /// <summary>The working view's bounds, null when there is no working view.</summary>
    BoundsData? ResolveBoundsData(Document document);

    /// <summary>The working view's active section box as it stands now, null when none.</summary>
    BoundingBoxXYZ? ReadLiveBounds(Document document);

    /// <summary>Whether the view's section box is active, and its bounds.</summary>
    (bool Active, BoundingBoxXYZ? Bounds) ReadSectionBoxState(View view, Document document);

    /// <summary>
    /// Takes <paramref name="min"/>–<paramref name="max"/> as the working view's current box from
    /// inside a host call (no write-back to the source view); with <paramref name="markPending"/> it
    /// is kept for the next working view as well.
    /// </summary>
    void ApplyBoundsCore(XYZ min, XYZ max, bool markPending);

    /// <summary>Records <paramref name="liveBox"/> (null: no active box) as the current box and returns <see cref="IsSectionBoxModified"/>.</summary>
    bool SyncSectionBoxModified(BoundingBoxXYZ? liveBox);

    /// <summary>Makes <paramref name="view"/> the session's working view and captures its section box as the original.</summary>
    void InitializeSessionFromView(View3D view, Document document);

    /// <summary>Makes a working view copied from <paramref name="sourceView"/> for the guided flow and activates it.</summary>
    void PrepareGuidedViewForEditing(View sourceView, Document document, UIDocument uiDocument);

    /// <summary>Binds the session to the active 3D view when its section box is on; false otherwise.</summary>
    bool RebindToActiveSectionView(out View3D? view, out Document? document);

    /// <summary>Puts the original section box back on the working view.</summary>
    void RestoreOriginalSectionBox();

    /// <summary>Sets the view's section box to <paramref name="bounds"/> (or switches it off when <paramref name="wasActive"/> is false).</summary>
    void RestoreSectionBoxState(Document document, ElementId viewId, bool wasActive, BoundingBoxXYZ? bounds);

    /// <summary>Sets the section box of the view <paramref name="viewId"/>; false when that view is not a 3D view.</summary>
    bool ApplySectionBox(UIApplication app, Document document, ElementId viewId, BoundingBoxXYZ bounds);

    /// <summary>Sets the section box of the active view; false when it is not a 3D view.</summary>
    bool ApplySectionBoxToActiveView(UIApplication app, BoundingBoxXYZ bounds);

    /// <summary>Stores the view's section box as its original and switches the box off.</summary>
    bool SaveAndClear(UIApplication app, ElementId viewId);

    /// <summary>Sets the view's box from floor to ceiling widened by <paramref name="margin"/>, the floor lowered by <paramref name="beneath"/>.</summary>
    bool UpdateSectionBox(UIApplication app, ElementId viewId, double beneath, BoundsResult bounds, double margin);

    /// <summary>Resets the working view to its original state; false when the active view is not the working view.</summary>
    bool ApplyControlledViewReset(UIDocument uiDocument, bool hideDollhouse);

    /// <summary>Switches the working view to the whole project (no room or level selection).</summary>
    Task SetFullProjectAsync(BoundingBoxXYZ? bounds);

    /// <summary>Names the view's design bound after the chosen scope.</summary>
    void ApplyNamedVmBoundToView(View view, string boundName);

    /// <summary>Stores the lighting bound with the floor and ceiling choices on the active view.</summary>
    bool TrySaveLightingBoundWithCeiling(UIApplication app, BoundingBoxXYZ bounds, double? floorValue, double? ceilingValue, bool floorIsAuto, bool ceilingIsAuto);

    /// <summary>Which ceiling the design area is placed at ("Auto" or a stored choice).</summary>
    string ResolveLightChoice();

    /// <summary>Creates, moves or keeps the view's design area for <paramref name="bounds"/>.</summary>
    DesignAreaDecisionOutcome ApplyDesignAreaDecision(View view, BoundingBoxXYZ bounds, DesignAreaIntent intent, bool useDesignArea, string lightChoice, ElementId? lastInstanceId);

    /// <summary>Forces the view's section box to the last stored design bound.</summary>
    void ForceDesignAreaBound(View view);

    /// <summary>Forces the view's section box to the stored floor/ceiling extent.</summary>
    void ForceDesignAreaBoundFromStoredCeilings(View view);

    Task SavePhaseFilterAsync(string phaseName);

    Task<string?> GetSavedPhaseFilterAsync();

    Task ClearSavedPhaseFilterAsync();
}
