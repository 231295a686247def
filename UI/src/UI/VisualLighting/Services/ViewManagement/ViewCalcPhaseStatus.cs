namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>
/// The calculation phase of a working view: the phase id, -2 for "None", -1 when the view stores none.
/// </summary>
public sealed record ViewCalcPhaseStatus(long Status);
