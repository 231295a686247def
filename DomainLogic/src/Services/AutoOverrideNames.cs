namespace DomainLogic.Services;

/// <summary>
/// Constants and factory for auto-created material overrides from autoclassification.
/// </summary>
public static class AutoOverrideNames
{
    /// <summary>Prefix for all auto-created override names.</summary>
    public const string Prefix = "Auto - ";

    // Per-surface-type names
    public const string Ceiling = "Auto - Ceiling";
    /// <summary>
    /// Every name starts with Prefix; a new name should too. ForSurfaceType maps any type not
    /// listed here to Other.
    /// </summary>
    public const string Wall = "Auto - Wall";
    public const string Floor = "Auto - Floor";
    public const string Other = "Auto - Other";

    /// <summary>Returns the override name for a given surface type.</summary>
    public static string ForSurfaceType(SurfaceType type) => type switch
    {
        SurfaceType.Ceiling => Ceiling,
        SurfaceType.Wall => Wall,
        SurfaceType.Floor => Floor,
        _ => Other
    };
}
