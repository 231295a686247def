namespace LumenMethodNet;

/// <summary>
/// Units of the room, criteria and results the engine is given; the defaults are feet and
/// footcandles.
/// </summary>
public class EngineSettings
{
    public IlluminanceUnit IlluminanceUnit { get; set; }

    public LengthUnit LengthUnit { get; set; }
}
