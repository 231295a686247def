using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Reads of the working view that the floor/ceiling drop-downs and the section-box state rest on, and the
/// small selection helpers around them: members the partial files call and no file declared.
/// </summary>
public sealed partial class ProjectViewModel
{
    /// <summary>Bounds are taken as equal within this distance (feet).</summary>
    private const double AppliedBoundsTolerance = 0.1;

    /// <summary>
    /// Floor tops and ceiling bottoms (feet, sorted, distinct) of the floors and ceilings shown in the view,
    /// whether lighting fixtures are shown in it, and its section box.
    /// </summary>
    private static (double[] FloorElevs, double[] CeilingElevs, bool HasFixtures, BoundingBoxXYZ SectionBox, bool SectionBoxActive)
        ReadViewElevationState(UIApplication app, long viewId)
    {
        var doc = app?.ActiveUIDocument?.Document;
        if (doc == null || doc.GetElement(RevitIdHelper.FromLong(viewId)) is not View view)
            return (Array.Empty<double>(), Array.Empty<double>(), false, null, false);

        double[] Elevations(BuiltInCategory category, Func<BoundingBoxXYZ, double> z) =>
            new FilteredElementCollector(doc, view.Id)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .Select(e => e.get_BoundingBox(null))
                .Where(b => b != null)
                .Select(z)
                .Select(v => Math.Round(v, 4))
                .Distinct()
                .OrderBy(v => v)
                .ToArray();

        var floors = Elevations(BuiltInCategory.OST_Floors, b => b.Max.Z);
        var ceilings = Elevations(BuiltInCategory.OST_Ceilings, b => b.Min.Z);
        bool hasFixtures = new FilteredElementCollector(doc, view.Id)
            .OfCategory(BuiltInCategory.OST_LightingFixtures)
            .WhereElementIsNotElementType()
            .Any();
        var view3D = view as View3D;
        bool active = view3D?.IsSectionBoxActive == true;
        return (floors, ceilings, hasFixtures, active ? view3D.GetSectionBox() : null, active);
    }

    /// <summary>The same read, handed back through the caller's variables (ProjectViewModel.ViewRestore).</summary>
    private static void ReadViewElevationContext(UIApplication app, long viewId, ref double[] floorElevs, ref double[] ceilElevs,
        ref bool hasFixtures, ref BoundingBoxXYZ liveSectionBox, ref bool liveSectionBoxActive)
    {
        (floorElevs, ceilElevs, hasFixtures, liveSectionBox, liveSectionBoxActive) = ReadViewElevationState(app, viewId);
    }

    /// <summary>The rooms whose elevations feed the drop-downs: the selected ones.</summary>
    private List<ComposerRoomNode> GetRoomsForElevationOptions() =>
        _allLevels.SelectMany(l => l.Rooms).Where(r => r.IsSelected).ToList();

    /// <summary>
    /// Whether the view's current section box is still the one the page last applied (so the user did
    /// not move it).
    /// </summary>
    private bool LastKnownSectionBoxMatchesAppliedBounds()
    {
        var applied = _lastAppliedRoomBoundsForExport ?? _currentRoomBounds;
        var live = _viewService.CurrentBounds;
        if (applied == null || live == null)
            return applied == null && live == null;
        return applied.Min.DistanceTo(live.Min) <= AppliedBoundsTolerance
            && applied.Max.DistanceTo(live.Max) <= AppliedBoundsTolerance;
    }

    /// <summary>
    /// Before a filter reset: when a scene filter is active every scene is selected again (without the
    /// per-item callbacks) and true is returned, so the caller applies the scene selection once.
    /// </summary>
    private bool PrepareSceneFilterReset()
    {
        if (!HasFixtureSceneFilter(false))
            return false;

        foreach (var scene in _sceneItems)
            scene.SetSelectedSilently(true);
        UpdateSceneDisplayText();
        UpdateFixtureFilterLabel();
        NotifyGuidedSceneSelectionSummaryChanged();
        return true;
    }

    /// <summary>Ends the temporary hide/isolate of the active view; true when it was on and is now off.</summary>
    private static bool TryClearFixtureIsolation(UIApplication app)
    {
        var uiDoc = app?.ActiveUIDocument;
        var view = uiDoc?.ActiveView;
        if (view == null || !view.IsTemporaryHideIsolateActive())
            return false;

        using (var transaction = new Transaction(uiDoc.Document, "Reset Fixture Isolation"))
        {
            transaction.Start();
            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            transaction.Commit();
        }
        uiDoc.RefreshActiveView();
        return !view.IsTemporaryHideIsolateActive();
    }
}
