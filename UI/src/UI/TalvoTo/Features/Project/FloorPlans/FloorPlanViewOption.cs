namespace UI.TalvoTo.Features.Project.FloorPlans;

/// <summary>
/// A floor plan view of the document the assistant can switch to.
/// </summary>
public sealed record FloorPlanViewOption(string Label, long ViewId);
