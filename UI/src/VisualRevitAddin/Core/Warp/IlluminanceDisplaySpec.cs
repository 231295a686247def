/*
 * Pairs a unit label with a factor that rescales footcandle values into it.
 */
namespace VisualRevitAddin.Core.Warp;

public readonly record struct IlluminanceDisplaySpec(string Unit, double MultiplierFromFootcandles)
{
    public double ConvertFromFootcandles(double value)
    {
        // Example: value 5 with multiplier 2 returns 10, without rounding.
        return value * MultiplierFromFootcandles;
    }
}
