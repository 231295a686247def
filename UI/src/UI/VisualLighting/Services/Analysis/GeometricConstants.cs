namespace UI.VisualLighting.Services.Analysis;

/// <summary>Defaults of the luminaire layout geometry.</summary>
public static class GeometricConstants
{
    /// <summary>Distance from a wall to the first luminaire as a share of the spacing: half the spacing.</summary>
    public const double SetoffRatio = 0.5;
}
