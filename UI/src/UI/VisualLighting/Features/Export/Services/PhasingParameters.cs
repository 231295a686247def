namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The host view parameters the export's phasing reads and writes, by name.</summary>
public static class PhasingParameters
{
    /// <summary>The view's phase.</summary>
    public const string ViewPhase = "Phase";

    /// <summary>The view's phase filter.</summary>
    public const string ViewPhaseFilter = "Phase Filter";

    /// <summary>Element id values at or below this name no phase.</summary>
    public const long ViewPhaseSentinelId = 0;
}
