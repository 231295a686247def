namespace LumenMethodNet;

/// <summary>
/// The design target. Of DesignFixtureCount, DesignPowerDensity and DesignE, the first one above
/// zero sets the fixture quantity; the others are ignored.
/// </summary>
public class Criteria
{
    /// <summary>
    /// Target maintained average illuminance on the workplane (footcandles or lux, per the
    /// engine's illuminance unit).
    /// </summary>
    public double DesignE { get; set; }

    /// <summary>
    /// Workplane height above the floor, in the engine's length unit.
    /// </summary>
    public double Workplane { get; set; }

    public int DesignFixtureCount { get; set; }

    /// <summary>
    /// Target lighting power density, in watts per square length unit.
    /// </summary>
    public double DesignPowerDensity { get; set; }
}
