/*
 * Keeps the session working view, the section box it had first and the box it has now, and changes
 * its section box and stored scene state. InitializeSessionFromView (also reached from
 * PrepareGuidedViewForEditing and RebindToActiveSectionView) sets SessionWorkingViewId, the
 * original box and the scene state; the bounds readers and writers find the view only through that
 * id. Each section-box write goes through Apply or Modify, and afterwards SyncSectionBoxModified
 * refreshes CurrentBounds and IsSectionBoxModified when the written view is the session view.
 * Bound names and the phase filter are held only in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Design;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// The project page's working view on the host (see <see cref="IViewLifecycleService"/>). The
/// section box the view had first is kept on the view (DocumentStorage) and in memory; the
/// design area is the working view's section box (no separate design-area element is placed).
/// The saved phase filter lasts for the session. Members taking a document or UI application
/// are called on the Revit thread; <see cref="SetFullProjectAsync"/> gets there through the
/// event pump.
/// </summary>
public sealed class ViewLifecycleService : IViewLifecycleService
{
    /// <summary>
    /// Selection kind that SetFullProjectAsync stores in the scene state, together with empty room
    /// and level lists.
    /// </summary>
    private const string FullProjectSelection = "FullProject";

    private readonly RevitEventPump _revit;
    private readonly ILogger<ViewLifecycleService>? _logger;
    /// <summary>
    /// Bound names keyed by view id value, written under a lock on the dictionary itself; a later
    /// name for the same view replaces the earlier one.
    /// </summary>
    private readonly Dictionary<long, string> _boundNames = new();
    /// <summary>
    /// Null until InitializeSessionFromView runs; while it is null, IsSectionBoxModified stays
    /// false and a controlled reset restores nothing.
    /// </summary>
    private OriginalSectionBoxState? _original;
    private string? _savedPhaseFilter;

    public ViewLifecycleService(RevitEventPump revit, ILogger<ViewLifecycleService>? logger = null)
    {
        _revit = revit;
        _logger = logger;
    }

    public long ActiveViewId { get; set; } = -1;

    /// <summary>
    /// -1 means no session view: FindSessionWorkingView returns null for any negative id, and
    /// WorkingViewExists is false.
    /// </summary>
    public long SessionWorkingViewId { get; set; } = -1;

    /// <summary>
    /// Also false once the element is gone or is no longer a 3D view in the active document, even
    /// when the id is still set.
    /// </summary>
    public bool WorkingViewExists => SessionWorkingViewId >= 0 && Get(SessionWorkingViewId) is View3D;

    public ViewRegistry Registry { get; } = new();

    public OriginalSectionBoxState? OriginalSectionBox => _original;

    public BoundingBoxXYZ? OriginalBounds => _original?.Bounds;

    public BoundingBoxXYZ? CurrentBounds { get; private set; }

    public bool IsSectionBoxModified { get; private set; }

    public DocumentStorage.WorkingViewSceneState? CurrentSceneState { get; set; }

    public bool IsClosed(long viewId) => Registry.IsClosed(viewId);

    public ElementId CreateViewId(long viewId) => new(viewId);

    /// <summary>
    /// Looks the id up in Context.ActiveDocument, not in a document passed in, so it returns null
    /// when no document is active.
    /// </summary>
    public View? Get(long viewId) =>
        viewId < 0 ? null : Context.ActiveDocument?.GetElement(new ElementId(viewId)) as View;

    public View3D? FindSessionWorkingView(Document document) =>
        SessionWorkingViewId < 0 ? null : document?.GetElement(new ElementId(SessionWorkingViewId)) as View3D;

    public BoundsData? ResolveBoundsData(Document document)
    {
        var view = FindSessionWorkingView(document);
        if (view == null)
            return null;
        // Plan box in order of preference: the live box while it is active, else CurrentBounds,
        // else OriginalBounds; null when none of them exists.
        var box = view.IsSectionBoxActive ? view.GetSectionBox() : CurrentBounds ?? OriginalBounds;
        return box == null ? null : new BoundsData(ViewBoundsComposer.CloneBoundingBox(box)!, view.IsSectionBoxActive);
    }

    public BoundingBoxXYZ? ReadLiveBounds(Document document)
    {
        var view = FindSessionWorkingView(document);
        return view is { IsSectionBoxActive: true } ? ViewBoundsComposer.CloneBoundingBox(view.GetSectionBox()) : null;
    }

    public (bool Active, BoundingBoxXYZ? Bounds) ReadSectionBoxState(View view, Document document) =>
        view is View3D { IsSectionBoxActive: true } view3D
            ? (true, ViewBoundsComposer.CloneBoundingBox(view3D.GetSectionBox()))
            : (false, null);

    public bool SyncSectionBoxModified(BoundingBoxXYZ? liveBox)
    {
        CurrentBounds = ViewBoundsComposer.CloneBoundingBox(liveBox);
        // An original that was not active counts as no box, so it is compared as null against the
        // current box.
        var originalBox = _original is { WasActive: true } ? _original.Bounds : null;
        // The 1e-6 tolerance is in the document's internal units (feet), which keeps tiny rounding
        // in a read-back box from counting as a change.
        IsSectionBoxModified = _original != null && !ViewBoundsComposer.BoundsAreApproximatelyEqual(originalBox, CurrentBounds, 1e-6);
        return IsSectionBoxModified;
    }

    /// <summary>
    /// The carried box becomes the current one; marked pending, it counts as a change still to be
    /// applied to the working view (added for the export page's load, see IViewLifecycleService).
    /// </summary>
    public void ApplyBoundsCore(XYZ min, XYZ max, bool markPending)
    {
        // With markPending, the view counts as modified even when the carried box matches the
        // original.
        SyncSectionBoxModified(new BoundingBoxXYZ { Min = min, Max = max });
        if (markPending)
            IsSectionBoxModified = true;
    }

    public void InitializeSessionFromView(View3D view, Document document)
    {
        if (view == null)
            return;
        SessionWorkingViewId = view.Id.GetRevitIdValue();
        var stored = DocumentStorage.RetrieveOriginalSectionBoxFromView(view);
        // A box already stored on the view wins, so re-initializing after the add-in has changed
        // the box still keeps the first box; without one, the view's present box and its active
        // flag become the original.
        _original = stored is { } s
            ? new OriginalSectionBoxState(s.Bounds, s.WasActive)
            : new OriginalSectionBoxState(view.IsSectionBoxActive ? view.GetSectionBox() : null, view.IsSectionBoxActive);
        CurrentSceneState = DocumentStorage.RetrieveWorkingViewSceneState(view);
        // CurrentBounds starts from the live box, so a fresh session is unmodified unless the
        // stored original differs from it.
        SyncSectionBoxModified(view.IsSectionBoxActive ? view.GetSectionBox() : null);
    }

    public void PrepareGuidedViewForEditing(View sourceView, Document document, UIDocument uiDocument)
    {
        if (sourceView is not View3D source || document == null)
            return;

        View3D? working = null;
        Modify(document, "Prepare Visual Lighting working view", () =>
        {
            var copyId = source.Duplicate(ViewDuplicateOption.Duplicate);
            working = document.GetElement(copyId) as View3D;
            if (working == null)
                return false;
            // The copy is named with the working-view prefix in front of the source view's name.
            working.Name = VisualLightingViewHelper.WorkingViewNamePrefix + source.Name;
            var box = source.IsSectionBoxActive ? source.GetSectionBox() : null;
            // An original is stored only when the source had an active box; otherwise
            // InitializeSessionFromView later takes the copy's own, inactive, state as the
            // original.
            if (box != null)
                DocumentStorage.StoreOriginalSectionBoxOnView(working, box, true);
            // Fresh scene state: the source view id, no rooms or levels, an empty selection kind,
            // and floor and ceiling both set to auto.
            DocumentStorage.StoreWorkingViewSceneStateOnView(working, source.Id.GetRevitIdValue(),
                Array.Empty<long>(), Array.Empty<long>(), string.Empty, null, null, true, null, true, null);
            return true;
        });

        if (working == null)
            return;
        if (uiDocument != null)
            uiDocument.ActiveView = working;
        // The copy is made the active view and recorded before the session is initialized from it.
        ActiveViewId = working.Id.GetRevitIdValue();
        InitializeSessionFromView(working, document);
    }

    public bool RebindToActiveSectionView(out View3D? view, out Document? document)
    {
        document = Context.ActiveDocument;
        view = document?.ActiveView as View3D;
        // Only an active non-template 3D view with its section box on qualifies; on failure the
        // view is set to null but the document is still returned.
        if (view is not { IsSectionBoxActive: true } || view.IsTemplate)
        {
            view = null;
            return false;
        }
        // The session is re-initialized only when the active view is a different one, so rebinding
        // to the same view keeps its original box and modified state.
        if (SessionWorkingViewId != view.Id.GetRevitIdValue())
            InitializeSessionFromView(view, document!);
        return true;
    }

    public void RestoreOriginalSectionBox()
    {
        var document = Context.ActiveDocument;
        var view = document == null ? null : FindSessionWorkingView(document);
        if (view == null || _original == null)
            return;
        RestoreSectionBoxState(document!, view.Id, _original.WasActive, _original.Bounds);
    }

    public void RestoreSectionBoxState(Document document, ElementId viewId, bool wasActive, BoundingBoxXYZ? bounds)
    {
        if (document?.GetElement(viewId) is not View3D view)
            return;
        Modify(document, "Restore section box", () =>
        {
            if (bounds != null)
                view.SetSectionBox(ViewBoundsComposer.CloneBoundingBox(bounds)!);
            // The box is switched on only when it was active and bounds exist; with null bounds it
            // is switched off and its extent is left as it is.
            view.IsSectionBoxActive = wasActive && bounds != null;
            return true;
        });
        if (view.Id.GetRevitIdValue() == SessionWorkingViewId)
            SyncSectionBoxModified(view.IsSectionBoxActive ? view.GetSectionBox() : null);
    }

    public bool ApplySectionBox(UIApplication app, Document document, ElementId viewId, BoundingBoxXYZ bounds) =>
        document?.GetElement(viewId) is View3D view && Apply(document, view, bounds);

    public bool ApplySectionBoxToActiveView(UIApplication app, BoundingBoxXYZ bounds)
    {
        var document = app?.ActiveUIDocument?.Document;
        return document?.ActiveView is View3D view && Apply(document, view, bounds);
    }

    public bool SaveAndClear(UIApplication app, ElementId viewId)
    {
        var document = app?.ActiveUIDocument?.Document;
        if (document?.GetElement(viewId) is not View3D view)
            return false;
        bool done = Modify(document, "Save and clear section box", () =>
        {
            // The live box is stored as the original, marked active, before it is switched off, so
            // a later session on this view reads it back from storage.
            if (view.IsSectionBoxActive)
                DocumentStorage.StoreOriginalSectionBoxOnView(view, view.GetSectionBox(), true);
            view.IsSectionBoxActive = false;
            return true;
        });
        if (done && view.Id.GetRevitIdValue() == SessionWorkingViewId)
            SyncSectionBoxModified(null);
        return done;
    }

    public bool UpdateSectionBox(UIApplication app, ElementId viewId, double beneath, BoundsResult bounds, double margin)
    {
        var document = app?.ActiveUIDocument?.Document;
        if (bounds == null || document?.GetElement(viewId) is not View3D view)
            return false;
        // The X and Y extent comes from the live box, else the current bounds, else the original
        // ones; only Z is replaced below.
        var plan = view.IsSectionBoxActive ? view.GetSectionBox() : CurrentBounds ?? OriginalBounds;
        if (plan == null)
            return false;
        var box = ViewBoundsComposer.NormalizeSectionBox(plan, view.Origin);
        // Example: floor 10, beneath 1, margin 0.5 gives a bottom of 8.5; ceiling 20 gives a top
        // of 20.5. A top at or under the bottom is refused without a write.
        box.Min = new XYZ(box.Min.X, box.Min.Y, bounds.FloorElevation - beneath - margin);
        box.Max = new XYZ(box.Max.X, box.Max.Y, bounds.CeilingElevation + margin);
        return box.Max.Z > box.Min.Z && Apply(document, view, box);
    }

    public bool ApplyControlledViewReset(UIDocument uiDocument, bool hideDollhouse)
    {
        var document = uiDocument?.Document;
        // Acts only when the active view is the session working view; it returns true even when
        // there is no original to restore.
        if (document?.ActiveView is not View3D view || view.Id.GetRevitIdValue() != SessionWorkingViewId)
            return false;
        if (_original != null)
            RestoreSectionBoxState(document, view.Id, _original.WasActive, _original.Bounds);
        return true;
    }

    /// <summary>
    /// Runs on the Revit thread through the event pump; the returned task is the pump's.
    /// </summary>
    public Task SetFullProjectAsync(BoundingBoxXYZ? bounds) => _revit.RunAsync(app =>
    {
        var document = app.ActiveUIDocument?.Document;
        var view = document == null ? null : FindSessionWorkingView(document);
        if (view == null)
            return;
        var state = CurrentSceneState;
        Modify(document!, "Show full project", () =>
        {
            // Given bounds are applied as they are; null switches the section box off and shows
            // the whole model.
            if (bounds != null)
                ViewBoundsComposer.ApplyBoundsToView(view, bounds);
            else
                view.IsSectionBoxActive = false;
            // Rooms and levels are cleared and the selection becomes FullProject, while the
            // analysis settings and the floor and ceiling choices are carried over; without a
            // prior state both choices default to auto.
            DocumentStorage.StoreWorkingViewSceneStateOnView(view, state?.SourceViewId ?? -1,
                Array.Empty<long>(), Array.Empty<long>(), FullProjectSelection, state?.AnalysisResultKey, state?.AnalysisDisplayMode,
                state?.FloorChoiceIsAuto ?? true, state?.FloorChoiceValue, state?.CeilingChoiceIsAuto ?? true, state?.CeilingChoiceValue);
            return true;
        });
        // The state is read back from the view, so memory matches what storage holds after the
        // write.
        CurrentSceneState = DocumentStorage.RetrieveWorkingViewSceneState(view);
        SyncSectionBoxModified(view.IsSectionBoxActive ? view.GetSectionBox() : null);
    });

    public void ApplyNamedVmBoundToView(View view, string boundName)
    {
        if (view == null)
            return;
        lock (_boundNames)
            _boundNames[view.Id.GetRevitIdValue()] = boundName ?? string.Empty;
    }

    public bool TrySaveLightingBoundWithCeiling(UIApplication app, BoundingBoxXYZ bounds, double? floorValue, double? ceilingValue, bool floorIsAuto, bool ceilingIsAuto)
    {
        var document = app?.ActiveUIDocument?.Document;
        if (document?.ActiveView is not View3D view || bounds == null)
            return false;
        // The in-memory state comes first and storage second; rooms, levels, selection and
        // analysis are kept, and only the floor and ceiling choices take the new values.
        var state = CurrentSceneState ?? DocumentStorage.RetrieveWorkingViewSceneState(view);
        bool saved = Modify(document, "Save lighting bound", () =>
            DocumentStorage.StoreWorkingViewSceneStateOnView(view, state?.SourceViewId ?? -1,
                state?.RoomIds ?? Array.Empty<long>(), state?.LevelIds ?? Array.Empty<long>(), state?.SelectionKind ?? string.Empty,
                state?.AnalysisResultKey, state?.AnalysisDisplayMode, floorIsAuto, floorValue, ceilingIsAuto, ceilingValue));
        if (saved)
            CurrentSceneState = DocumentStorage.RetrieveWorkingViewSceneState(view);
        return saved;
    }

    public string ResolveLightChoice()
    {
        var state = CurrentSceneState;
        // Auto unless the ceiling choice is manual and has a value, which is written with at most
        // two decimals in the invariant culture: 10 gives "10" and 9.5 gives "9.5".
        if (state == null || state.CeilingChoiceIsAuto || !state.CeilingChoiceValue.HasValue)
            return "Auto";
        return state.CeilingChoiceValue.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public DesignAreaDecisionOutcome ApplyDesignAreaDecision(View view, BoundingBoxXYZ bounds, DesignAreaIntent intent, bool useDesignArea, string lightChoice, ElementId? lastInstanceId)
    {
        // The last instance id is passed back unchanged in every outcome, and the status stays
        // KeptAsIs when the box is not used or cannot be written.
        if (!useDesignArea || view is not View3D view3D || bounds == null || view.Document == null)
            return new DesignAreaDecisionOutcome(DesignAreaActionStatus.KeptAsIs, lastInstanceId);
        if (!Apply(view.Document, view3D, bounds))
            return new DesignAreaDecisionOutcome(DesignAreaActionStatus.KeptAsIs, lastInstanceId);
        _logger?.LogDebug("[DESIGN AREA] bound applied to view {View}, light choice {Choice}", view3D.Id.GetRevitIdValue(), lightChoice);
        // An intent of Created reports Updated, and any other intent reports Created.
        var status = intent == DesignAreaIntent.Created ? DesignAreaActionStatus.Updated : DesignAreaActionStatus.Created;
        return new DesignAreaDecisionOutcome(status, lastInstanceId);
    }

    public void ForceDesignAreaBound(View view)
    {
        // Current bounds come first and the original ones second; with neither, nothing is
        // written.
        var bounds = CurrentBounds ?? OriginalBounds;
        if (view is View3D view3D && bounds != null && view.Document != null)
            Apply(view.Document, view3D, bounds);
    }

    public void ForceDesignAreaBoundFromStoredCeilings(View view)
    {
        if (view is not View3D view3D || view.Document == null)
            return;
        // Unlike TrySaveLightingBoundWithCeiling, this reads storage first and falls back to the
        // in-memory state.
        var state = DocumentStorage.RetrieveWorkingViewSceneState(view3D) ?? CurrentSceneState;
        var plan = view3D.IsSectionBoxActive ? view3D.GetSectionBox() : CurrentBounds ?? OriginalBounds;
        if (plan == null)
            return;
        var box = ViewBoundsComposer.NormalizeSectionBox(plan, view3D.Origin);
        // Only manual choices that have a value replace a Z edge; an auto edge keeps the Z of the
        // plan box, and no margin is added as UpdateSectionBox does.
        if (state?.FloorChoiceIsAuto == false && state.FloorChoiceValue.HasValue)
            box.Min = new XYZ(box.Min.X, box.Min.Y, state.FloorChoiceValue.Value);
        if (state?.CeilingChoiceIsAuto == false && state.CeilingChoiceValue.HasValue)
            box.Max = new XYZ(box.Max.X, box.Max.Y, state.CeilingChoiceValue.Value);
        if (box.Max.Z > box.Min.Z)
            Apply(view.Document, view3D, box);
    }

    public Task SavePhaseFilterAsync(string phaseName)
    {
        // Held only in this instance, so it lasts as long as the service does and is never written
        // to the document.
        _savedPhaseFilter = phaseName;
        return Task.CompletedTask;
    }

    public Task<string?> GetSavedPhaseFilterAsync() => Task.FromResult(_savedPhaseFilter);

    public Task ClearSavedPhaseFilterAsync()
    {
        _savedPhaseFilter = null;
        return Task.CompletedTask;
    }

    private bool Apply(Document document, View3D view, BoundingBoxXYZ bounds)
    {
        bool applied = Modify(document, "Apply section box", () => ViewBoundsComposer.ApplyBoundsToView(view, bounds));
        // Re-reads the box from the view after the write, so CurrentBounds holds what the view
        // actually kept.
        if (applied && view.Id.GetRevitIdValue() == SessionWorkingViewId)
            SyncSectionBoxModified(view.GetSectionBox());
        return applied;
    }

    /// <summary>Runs the change in the caller's open transaction, else in its own; a failure is logged and gives false.</summary>
    private bool Modify(Document document, string name, Func<bool> change)
    {
        // An open transaction makes the document modifiable, and Revit does not allow a second
        // Transaction to start inside it, so the change runs directly in the caller's transaction.
        if (document.IsModifiable)
            return change();
        return RevitTransaction.RunConditional(document, name, change, _logger, throwOnFailure: false);
    }
}
