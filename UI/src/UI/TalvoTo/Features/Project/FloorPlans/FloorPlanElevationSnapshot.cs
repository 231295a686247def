using System.Collections.Generic;

namespace UI.TalvoTo.Features.Project.FloorPlans;

/// <summary>
/// What the assistant read from the active view: an ActiveViewId of zero or below means no usable view.
/// </summary>
public sealed record FloorPlanElevationSnapshot(
    long ActiveViewId,
    bool IsFloorPlan,
    string ViewName,
    string LevelName,
    string StatusMessage,
    string CurrentDiscipline,
    int NearbyFixtureCount,
    int VisibleFixtureCount,
    int NearbyFixtureFromOtherScenesCount,
    IReadOnlyList<FloorPlanElevationOption> Elevations,
    IReadOnlyList<FloorPlanViewOption> FloorPlanViews);
