namespace LumenMethodNet;

public enum IlluminanceUnit
{
    /// <summary>
    /// Footcandles: lumens per square foot.
    /// </summary>
    Fc,

    /// <summary>
    /// Lux: lumens per square metre.
    /// </summary>
    Lux
}
