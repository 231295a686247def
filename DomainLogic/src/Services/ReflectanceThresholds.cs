namespace DomainLogic.Services;

/// <summary>
/// Maps SurfaceType to reflectance values.
/// </summary>
public class ReflectanceThresholds
{
    /// <summary>If false, "Other" surfaces are excluded from autoclassification.</summary>
    public bool IncludeOther { get; set; } = false;

    /// <summary>Gets the reflectance value for a given surface type.</summary>
    public float GetReflectance(SurfaceType surfaceType) => surfaceType switch
    {
        SurfaceType.Ceiling => CeilingReflectance,
        SurfaceType.Wall => WallReflectance,
        SurfaceType.Floor => FloorReflectance,
        _ => OtherReflectance
    };

    /// <summary>Ceiling reflectance (default 0.8).</summary>
    public float CeilingReflectance { get; set; } = 0.8f;

    /// <summary>Wall reflectance (default 0.5).</summary>
    public float WallReflectance { get; set; } = 0.5f;

    /// <summary>Floor reflectance (default 0.2).</summary>
    public float FloorReflectance { get; set; } = 0.2f;

    /// <summary>Other-surface default reflectance (used when IncludeOther is true or as fallback).</summary>
    public float OtherReflectance { get; set; } = 0.5f;
}
