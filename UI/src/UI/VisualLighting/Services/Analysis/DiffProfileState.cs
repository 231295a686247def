namespace UI.VisualLighting.Services.Analysis;

/// <summary>Whether the differential work-plane profile of the zone analysis is on.</summary>
public enum DiffProfileState
{
    Disabled = 0
}
