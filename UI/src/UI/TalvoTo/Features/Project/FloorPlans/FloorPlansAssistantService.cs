/*
 * Each public async method hands a static worker to the RevitEventPump and returns its result as a
 * task, so the workers take only the UIApplication and keep no state of their own. Every worker
 * first resolves the view through ActiveFloorPlan and returns a message rather than throwing when
 * there is none. The workers that change the model each open and commit their own Transaction.
 * ReadActiveFloorPlan gathers everything the assistant shows into one FloorPlanElevationSnapshot.
 * The elevation options it returns are what ApplyElevationToActiveFloorPlanAsync later receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UI.VisualLighting.Services;

namespace UI.TalvoTo.Features.Project.FloorPlans;

/// <summary>
/// The Floor Plan assistant's work in Revit: reads the active floor plan (its view range, the lighting fixtures on its
/// level and how many of them show), switches floor plans, sets the cut plane to a fixture elevation, sets the
/// discipline and copies the view. Every call runs on the Revit main thread through the event pump.
/// </summary>
public sealed class FloorPlansAssistantService
{
    internal const string NoFloorPlanMessage = "Open a floor plan view to audit lighting visibility.";
    /// <summary>FloorPlansViewModel compares against this text (ordinal).</summary>
    internal const string NoNearbyElevationsMessage = "No nearby lighting elevations are available for this floor plan.";
    /// <summary>A fixture elevation is applied this far (6 in) higher, so the cut plane passes above the fixtures.</summary>
    internal const double SafetyOffsetFeet = 0.5;

    /// <summary>
    /// The only instance state; the pump owns the thread hop.
    /// </summary>
    private readonly RevitEventPump _revit;

    public FloorPlansAssistantService(RevitEventPump revit)
    {
        _revit = revit;
    }

    public Task<FloorPlanElevationSnapshot> GetActiveFloorPlanElevationsAsync() => _revit.RunAsync(ReadActiveFloorPlan);

    public Task<string> SwitchToFloorPlanViewAsync(long viewId) => _revit.RunAsync(app => SwitchToFloorPlanView(app, viewId));

    public Task<string> ApplyElevationToActiveFloorPlanAsync(double elevationFeet, bool addSafetyOffset) =>
        _revit.RunAsync(app => ApplyElevationToActiveFloorPlan(app, elevationFeet, addSafetyOffset));

    public Task<string> ApplyDisciplineToActiveFloorPlanAsync(ViewDiscipline discipline) =>
        _revit.RunAsync(app => ApplyDisciplineToActiveFloorPlan(app, discipline));

    public Task<FloorPlanViewCreateResult> CreateViewFromActiveFloorPlanAsync(string name) =>
        _revit.RunAsync(app => CreateViewFromActiveFloorPlan(app, name));

    internal static FloorPlanElevationSnapshot ReadActiveFloorPlan(UIApplication app)
    {
        var document = app.ActiveUIDocument?.Document;
        // The list of floor plans is built even when the active view is not one, so the user can
        // still switch to a floor plan.
        var floorPlans = document == null ? Array.Empty<FloorPlanViewOption>() : FloorPlanViews(document);
        var view = ActiveFloorPlan(app);
        if (view == null)
        {
            // Here IsFloorPlan is false but the active view's id is still passed; it is -1 only
            // when there is no document.
            var activeId = document?.ActiveView?.Id.Value ?? -1;
            return new FloorPlanElevationSnapshot(activeId, false, document?.ActiveView?.Name ?? string.Empty, string.Empty,
                NoFloorPlanMessage, document?.ActiveView?.Discipline.ToString() ?? string.Empty, 0, 0, 0,
                Array.Empty<FloorPlanElevationOption>(), floorPlans);
        }

        var level = view.GenLevel;
        // With no level, the elevation falls back to 0 and the level check below drops every
        // fixture, so the snapshot shows NoNearbyElevationsMessage.
        var levelElevation = level?.Elevation ?? 0;
        var range = view.GetViewRange();
        // These offsets are compared directly with fixture heights above the level, so both are
        // treated as measured from the same level.
        var cut = range.GetOffset(PlanViewPlane.CutPlane);
        var bottom = range.GetOffset(PlanViewPlane.BottomClipPlane);

        // Fixtures on the view's level, with their height above it.
        var nearby = new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_LightingFixtures)
            .WhereElementIsNotElementType()
            .Where(e => level != null && e.LevelId == level.Id && e.Location is LocationPoint)
            .Select(e => (Element: e, Offset: ((LocationPoint)e.Location).Point.Z - levelElevation))
            .ToList();

        // Fixtures hidden in the view are the ones the scene selection took out; the others show when the view
        // range takes them in.
        var hidden = nearby.Count(f => view.IsElementHidden(f.Element));
        // A fixture counts as visible only if it is not hidden and its height lies inside the
        // bottom-to-cut range. For example, with bottom 0 and cut 4 ft, a fixture at 3 ft counts
        // and one at 8 ft does not.
        var visible = nearby.Count(f => !view.IsElementHidden(f.Element) && f.Offset >= bottom && f.Offset <= cut);

        // This first row keeps AddSafetyOffset false, so applying it leaves the cut plane exactly
        // where it is.
        var elevations = new List<FloorPlanElevationOption> { new($"Current cut plane ({cut:0.##} ft)", cut, false) };
        // Heights are rounded to 2 decimals before grouping, so fixtures at 7.998 and 8.001 ft
        // share one row, "Lights at 8 ft (2)". Rows are sorted from lowest to highest.
        elevations.AddRange(nearby
            .GroupBy(f => Math.Round(f.Offset, 2))
            .OrderBy(g => g.Key)
            .Select(g => new FloorPlanElevationOption($"Lights at {g.Key:0.##} ft ({g.Count()})", g.Key, true)));

        var status = nearby.Count == 0
            ? NoNearbyElevationsMessage
            : $"{visible} of {nearby.Count} nearby lighting fixture(s) show in this floor plan.";

        // The hidden count fills NearbyFixtureFromOtherScenesCount.
        return new FloorPlanElevationSnapshot(view.Id.Value, true, view.Name, level?.Name ?? string.Empty, status,
            view.Discipline.ToString(), nearby.Count, visible, hidden, elevations, floorPlans);
    }

    internal static string SwitchToFloorPlanView(UIApplication app, long viewId)
    {
        var document = app.ActiveUIDocument?.Document;
        // Any non-template ViewPlan is accepted here; a deleted or unresolvable id gives the
        // message instead.
        if (document?.GetElement(new ElementId(viewId)) is not ViewPlan { IsTemplate: false } view)
        {
            return "The selected floor plan view no longer exists.";
        }

        app.ActiveUIDocument.ActiveView = view;
        return $"Opened {view.Name}.";
    }

    internal static string ApplyElevationToActiveFloorPlan(UIApplication app, double elevationFeet, bool addSafetyOffset)
    {
        var view = ActiveFloorPlan(app);
        if (view == null) return NoFloorPlanMessage;

        // For example, a fixture row at 8 ft with the offset applied gives a cut plane of 8.5 ft.
        var cut = elevationFeet + (addSafetyOffset ? SafetyOffsetFeet : 0);
        using (var transaction = new Transaction(view.Document, "Set lighting elevation"))
        {
            transaction.Start();
            var range = view.GetViewRange();
            // The top of the range never sits below the cut plane.
            if (range.GetOffset(PlanViewPlane.TopClipPlane) < cut)
            {
                range.SetOffset(PlanViewPlane.TopClipPlane, cut);
            }
            range.SetOffset(PlanViewPlane.CutPlane, cut);
            // Edits to the range object take effect only when it is set back on the view.
            view.SetViewRange(range);
            transaction.Commit();
        }

        return $"Cut plane set to {cut:0.##} ft.";
    }

    internal static string ApplyDisciplineToActiveFloorPlan(UIApplication app, ViewDiscipline discipline)
    {
        var view = ActiveFloorPlan(app);
        if (view == null) return NoFloorPlanMessage;

        using (var transaction = new Transaction(view.Document, "Set view discipline"))
        {
            transaction.Start();
            view.Discipline = discipline;
            transaction.Commit();
        }

        return $"Discipline set to {discipline}.";
    }

    internal static FloorPlanViewCreateResult CreateViewFromActiveFloorPlan(UIApplication app, string name)
    {
        var view = ActiveFloorPlan(app);
        if (view == null)
        {
            return new FloorPlanViewCreateResult(false, "Open a floor plan view before creating a floor plan copy.");
        }

        var document = view.Document;
        // Names are compared case-insensitively across all views, so "level 1" clashes with "Level
        // 1". The check runs before the transaction, so no copy is made on a clash.
        if (new FilteredElementCollector(document).OfClass(typeof(View)).Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return new FloorPlanViewCreateResult(false, $"A view named \"{name}\" already exists.");
        }

        View copy;
        using (var transaction = new Transaction(document, "Create floor plan view"))
        {
            transaction.Start();
            // Duplicate returns the new view's id, which is then looked up to rename it.
            copy = (View)document.GetElement(view.Duplicate(ViewDuplicateOption.Duplicate));
            copy.Name = name;
            transaction.Commit();
        }

        // The copy becomes the active view only after the transaction has committed.
        app.ActiveUIDocument.ActiveView = copy;
        return new FloorPlanViewCreateResult(true, $"Created floor plan view \"{name}\".");
    }

    /// <summary>
    /// Returns null when there is no document, when the view is a template, or when it is a plan of
    /// another type.
    /// </summary>
    private static ViewPlan ActiveFloorPlan(UIApplication app) =>
        app.ActiveUIDocument?.Document?.ActiveView is ViewPlan { IsTemplate: false, ViewType: ViewType.FloorPlan } view ? view : null;

    /// <summary>
    /// Sorted by name, ignoring case, for the assistant's view list.
    /// </summary>
    private static IReadOnlyList<FloorPlanViewOption> FloorPlanViews(Document document) =>
        new FilteredElementCollector(document)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
            .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .Select(v => new FloorPlanViewOption(v.Name, v.Id.Value))
            .ToList();
}
