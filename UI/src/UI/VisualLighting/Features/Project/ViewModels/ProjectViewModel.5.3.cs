/*
 * Restores or applies section-box bounds on a session view (or the active view), reapplies or
 * clears dollhouse mode to match, gathers floor and ceiling candidates for rooms, and classifies
 * lighting fixtures against the working view's bounds. The two bounds methods first check their
 * version with _boundsCoordinator.IsCurrent, so a request superseded by a newer one does nothing.
 * Results go back through out parameters and caller-owned collections rather than stored fields.
 * The dollhouse element id lists are threaded through each call, and callers pass the returned
 * list into the next call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Extensions.Logging;

using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Visual.ViewComposition;

using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject,
    INotifyPropertyChanged,
    IFilterViewModel,
    IUiDocumentStateReset,
    IRequiresExternalEventInit,
    INavigationAwarePage,
    IProjectSectionContext,
    IProjectBoundsStateSync
{
    public void RestoreBaselineBoundsRevisionIfNeeded(UIApplication app, int version, ElementId sessionElementId,
        SectionBoxState? original, IReadOnlyList<ElementId> dollhouseIds,
        bool keepDollhouse, out bool restoreRan, out bool clearDollhouseVmForNonCreatedVisual,
        out IReadOnlyList<ElementId> newDollhouseIds)
    {
        restoreRan = false;
        clearDollhouseVmForNonCreatedVisual = false;
        newDollhouseIds = dollhouseIds;
        // A stale version returns with restoreRan false and newDollhouseIds equal to the input
        // list.
        if (!_boundsCoordinator.IsCurrent(version))
        {
            return;
        }

        // Set before the document check, so restoreRan reports true even when there is no active
        // document and nothing was restored.
        restoreRan = true;
        var document = app.ActiveUIDocument?.Document;
        if (document != null && sessionElementId != null)
        {
            // With no saved state, the box is restored as inactive with null bounds.
            _viewService.RestoreSectionBoxState(document, sessionElementId, original?.WasActive ?? false, original?.Bounds);
        }

        if (document == null) return;

        var view = sessionElementId != null
            ? document.GetElement(sessionElementId) as View
            : null;
        // Falls back to the active view when there is no session id or the element is not a View.
        view ??= app.ActiveUIDocument?.ActiveView;
        if (view == null)
        {
            return;
        }

        var isOriginalView = sessionElementId != null && view.Id == sessionElementId;
        var isUser3DView = view is View3D view3d3 && view3d3.IsUserVisualView(document);
        var plan = BoundsUpdatePlanner.PlanBaselineRestoreDollhouse(isOriginalView, isUser3DView, keepDollhouse, dollhouseIds.Count);
        clearDollhouseVmForNonCreatedVisual = plan.ClearVmState;
        if (plan.Action == BoundsUpdatePlanner.DollhouseRestoreAction.Reapply)
        {
            // Read after the restore above, so reapplied dollhouse mode follows the restored box;
            // null when the view is not 3D or has no active box.
            var currentBox = (view is View3D v && v.IsSectionBoxActive) ? v.GetSectionBox() : null;
            newDollhouseIds = view.ApplyDollhouseMode(document, true, currentBox, dollhouseIds, _logger);
        }
        else if (plan.Action == BoundsUpdatePlanner.DollhouseRestoreAction.Clear)
        {
            // The ids returned by the clear are discarded, so newDollhouseIds stays as the input
            // list.
            view.ApplyDollhouseMode(document, false, null, dollhouseIds, _logger);
        }
    }

    /// <summary>
    /// Keeps the X/Y extent of the reference bounds and replaces only Z with the isolated range.
    /// For example, a reference box from Z 0 to 30 and a resolved range of 10 to 20 gives (minX,
    /// minY, 10) to (maxX, maxY, 20).
    /// </summary>
    public void ApplyIsolatedRoomBoundsToCurrentView(UIApplication app, int version, ElementId sessionElementId,
        RoomAxes roomAxes, IReadOnlyList<ElementId> currentDollhouseIds,
        bool dollhouseEnabled, BoundingBoxXYZ? fallbackBounds,
        out bool applied, out BoundingBoxXYZ appliedBounds, out IReadOnlyList<ElementId> updatedDollhouseIds)
    {
        applied = false;
        // Ensures appliedBounds is never null, even on early return: a copy of the fallback, or an
        // empty box.
        appliedBounds = fallbackBounds.CloneBoundingBox() ?? new BoundingBoxXYZ();
        updatedDollhouseIds = currentDollhouseIds;
        if (!_boundsCoordinator.IsCurrent(version))
        {
            return;
        }

        var document = app.ActiveUIDocument?.Document;
        if (document == null)
        {
            return;
        }

        // The session 3D view's live section box, when active, takes precedence over the fallback.
        var referenceBounds = fallbackBounds.CloneBoundingBox();
        if (sessionElementId != null)
        {
            var view3DLive = document.GetElement(sessionElementId) as View3D;
            if (view3DLive != null && view3DLive.IsSectionBoxActive)
            {
                referenceBounds = view3DLive.GetSectionBox().CloneBoundingBox()!;
            }
        }

        if (referenceBounds == null)
        {
            return;
        }

        // Unselected floor or ceiling options are passed as null for the planner to resolve.
        var zRange = BoundsUpdatePlanner.ResolveIsolatedZRange(
            roomAxes,
            _selectedFloorOption?.Value,
            _selectedCeilingOption?.Value,
            referenceBounds.Min.Z,
            referenceBounds.Max.Z);
        if (!zRange.IsValid)
        {
            return;
        }

        var expandedBounds = new BoundingBoxXYZ
        {
            Min = new XYZ(referenceBounds.Min.X, referenceBounds.Min.Y, zRange.MinZ),
            Max = new XYZ(referenceBounds.Max.X, referenceBounds.Max.Y, zRange.MaxZ)
        };

        // Targets the session view when an id is known, otherwise the active view.
        applied = sessionElementId != null
            ? _viewService.ApplySectionBox(app, document, sessionElementId, expandedBounds)
            : _viewService.ApplySectionBoxToActiveView(app, expandedBounds);
        if (!applied)
        {
            return;
        }

        // appliedBounds changes only after a successful apply, so a failed apply leaves the
        // fallback copy in place.
        appliedBounds = expandedBounds.CloneBoundingBox()!;

        // Dollhouse mode is refreshed only for a session 3D view; on the active-view path
        // updatedDollhouseIds keeps the input list.
        if (sessionElementId != null &&
            document.GetElement(sessionElementId) is View3D view3DForDollhouse)
        {
            // The box is read back from the view rather than reusing expandedBounds, so dollhouse
            // mode fits what the view actually holds.
            var expandedSectionBox = view3DForDollhouse.IsSectionBoxActive
                ? view3DForDollhouse.GetSectionBox()
                : null;
            updatedDollhouseIds = view3DForDollhouse.ApplyDollhouseMode(
                document,
                dollhouseEnabled,
                expandedSectionBox,
                currentDollhouseIds, _logger);
        }
    }

    /// <summary>
    /// Appends one entry per room to the caller's list. Every room must carry all four bounding-box
    /// coordinates and both elevations, or Nullable.Value throws InvalidOperationException.
    /// </summary>
    public void FetchRoomBoundsCandidatesForProbeBounds(UIApplication app,
        IReadOnlyList<Models.ComposerRoomNode> roomsNeedingCandidates,
        List<(Models.ComposerRoomNode Room, IReadOnlyList<double> FloorCandidates, IReadOnlyList<double> CeilingCandidates)> fetched)
    {
        var document = app.ActiveUIDocument?.Document;
        if (document == null)
        {
            return;
        }

        foreach (var room in roomsNeedingCandidates)
        {
            // Spans the room's plan extent from floor elevation up to ceiling elevation.
            var bounds = new BoundingBoxXYZ
            {
                Min = new XYZ(room.BboxMinX!.Value, room.BboxMinY!.Value, room.FloorElevFt!.Value),
                Max = new XYZ(room.BboxMaxX!.Value, room.BboxMaxY!.Value, room.CeilingElevFt!.Value)
            };
            var opts = ViewBoundsComposer.FetchRoomCandidates(document, bounds, _logger);
            fetched.Add((room, opts.FloorCandidates, opts.CeilingCandidates));
        }
    }

    /// <summary>
    /// Dollhouse mode is switched off before the section box is restored, and only when there are
    /// dollhouse ids to undo.
    /// </summary>
    public void RestoreTransientProbeBoundsState(UIApplication app,
        IReadOnlyList<ElementId> dollhouseIds,
        ElementId viewId, BoundingBoxXYZ? originalBounds,
        bool originalWasActive, bool originalDollhouseEnabled)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null)
        {
            return;
        }

        if (dollhouseIds.Count > 0)
        {
            if (doc.GetElement(viewId) is View v) v.ApplyDollhouseMode(doc, false, null, dollhouseIds, _logger);
        }

        _viewService.RestoreSectionBoxState(doc, viewId, originalWasActive, originalBounds);
    }

    private static bool IsOriginalCeilingOption(CeilingElevOption option, string originalLabel)
        => option.Label == originalLabel;

    /// <summary>
    /// True for a real option (not a separator, not the original label, not "Auto") whose value is
    /// within 0.1 of liveZ. For example, 9.95 against 10 gives 0.05, which matches.
    /// </summary>
    private static bool IsCeilingOptionAtLiveElevation(CeilingElevOption option, string originalLabel, double liveZ)
    {
        if (!option.IsSeparator && option.Label != originalLabel && option.Label != "Auto")
        {
            if (option.Value.HasValue)
            {
                return Math.Abs(option.Value.Value - liveZ) < 0.1;
            }
        }

        return false;
    }

    private static bool LevelContainsRoom(ComposerLevelNode level, ComposerRoomNode room)
        => level.Rooms.Contains(room);

    /// <summary>
    /// A fixture counts when it is neither demolished nor visible; with a scene filter it must also
    /// belong to at least one selected scene.
    /// </summary>
    private static bool IsHiddenFixtureInSelectedScenes(LightingFixtureItem item, bool hasSceneFilter, ICollection<string> selectedScenes)
    {
        if (!item.IsDemolished && !item.IsVisible)
        {
            if (hasSceneFilter)
            {
                return item.SceneNames.Any(scene => IsSelectedScene(scene, selectedScenes));
            }

            return true;
        }

        return false;
    }

    private static bool IsSelectedScene(string scene, ICollection<string> selectedScenes)
        => selectedScenes.Contains(scene);

    /// <summary>
    /// The ref dictionaries are left untouched when there is no document or no bounds to test
    /// against.
    /// </summary>
    private void ComputeWorkingViewLightingFixtureBounds(UIApplication app,
        ref Dictionary<long, LightingFixtureViewBoundsCount> inBoundsData,
        ref Dictionary<Guid, LightingFixtureViewBoundsCount> visualInBoundsData)
    {
        var document = app.ActiveUIDocument?.Document;
        if (document == null)
        {
            return;
        }

        var liveBounds = _viewService.ReadLiveBounds(document);
        var cachedBounds = _viewService.CurrentBounds;
        // Live bounds win; a difference beyond the 0.001 tolerance is only logged.
        if (liveBounds != null && cachedBounds != null &&
            !ViewBoundsComposer.BoundsAreApproximatelyEqual(liveBounds, cachedBounds, 0.001))
        {
            _logger.LogDebug("[Fixtures] Live working-view section box differs from cached service bounds; using live bounds for schedule classification.");
        }

        var bounds = liveBounds ?? cachedBounds;
        if (bounds == null)
        {
            return;
        }

        // Item1 holds counts keyed by long type id; Item2 holds counts keyed by Guid.
        var viewBounds = ComputeLightingFixtureViewBounds(ElementCollectors.GetLightingFixtureInstances(document), bounds);
        inBoundsData = viewBounds.Item1;
        visualInBoundsData = viewBounds.Item2;
        _logger.LogDebug("[Fixtures] ViewBounds computed: sectionBox={SectionBox}, types={TypeCount}, visualTypes={VisualTypeCount}",
            $"{bounds.Min} / {bounds.Max}", inBoundsData.Count, visualInBoundsData.Count);

        // Logs only types where some located instances fall outside the bounds.
        foreach (var (typeId, counts) in inBoundsData)
        {
            if (counts.InBoundsCount < counts.LocatedInstanceCount)
            {
                _logger.LogDebug("[Fixtures] ViewBounds type={TypeId}: located={Located}, inBounds={InBounds}",
                    typeId, counts.LocatedInstanceCount, counts.InBoundsCount);
            }
        }
    }

    private static bool IsLightingFixtureElementId(Document doc, ElementId id)
        => IsLightingFixtureDocumentElement(doc.GetElement(id));

    /// <summary>
    /// Does nothing outside lighting fixture mode.
    /// </summary>
    private void ApplyLightingFixtureChangeToSchedule(LightingFixtureLiveSchedule liveSnapshot,
        int addedCount, int modifiedCount, int deletedCount)
    {
        if (!IsLightingFixtureMode)
        {
            return;
        }

        _logger.LogInformation("[Fixtures] Revit lighting fixture change detected; refreshing schedule (added={AddedCount}, modified={ModifiedCount}, deleted={DeletedCount})",
            addedCount, modifiedCount, deletedCount);
        // The snapshot is applied at once so the schedule updates before the full reload below
        // finishes.
        ApplyLiveLightingFixtureSnapshot(liveSnapshot);
        _logger.LogDebug("[Fixtures] Live schedule snapshot applied immediately: types={TypeCount}, instances={InstanceCount}",
            liveSnapshot.Types.Count, liveSnapshot.Types.Sum(type => type.InstanceCount));
        // The reload runs without being awaited; failures are routed to the logger under the given
        // name.
        LoadLightingFixturesAsync(true).FireAndForget(_logger, "LoadLightingFixturesAsync");
    }
}
