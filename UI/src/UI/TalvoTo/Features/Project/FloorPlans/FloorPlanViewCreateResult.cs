namespace UI.TalvoTo.Features.Project.FloorPlans;

/// <summary>
/// The outcome of copying the active floor plan; Message is shown either way.
/// </summary>
public sealed record FloorPlanViewCreateResult(bool Success, string Message);
