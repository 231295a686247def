namespace LumenMethodNet;

/// <summary>
/// Diffuse reflectance of a room surface, as a fraction (0.8 for a white ceiling).
/// </summary>
public class Reflectance
{
    public Reflectance(double value)
    {
        Value = value;
    }

    public double Value { get; }
}
