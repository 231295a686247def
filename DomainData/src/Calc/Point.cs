using DomainData.DrawingEntity;

namespace DomainData.Calc;

/// <summary>
/// One calculation point of a grid, at a location in the grid's local XY plane, holding one value
/// per scene. Points inside a mask are not included in the results.
/// </summary>
public class Point
{
    /// <summary>
    /// What the values are. Total illuminance is the direct and the indirect parts together.
    /// </summary>
    [Flags]
    public enum CalcValueType
    {
        NotSet = 0,
        DirectIlluminance = 1,
        IndirectIlluminance = 2,
        TotalIlluminance = DirectIlluminance | IndirectIlluminance,
        Luminance = 4,
        Combination = 8,
        Maintained = 16,
        Nominal = 32,
        AdditionalDaylight = 64,
        Percent = 128,
        // Names other parts use for the same kinds.
        None = NotSet,
        Direct = DirectIlluminance,
        Dlo = DirectIlluminance,
        Ifcq = IndirectIlluminance,
        Illuminance = TotalIlluminance,
        IlluminanceHorizontal = TotalIlluminance // the illuminance on the (horizontal) grid plane
    }

    public XY Location { get; set; }

    /// <summary>
    /// The value of each scene, by scene id.
    /// </summary>
    public Dictionary<Guid, float> Value { get; set; } = new Dictionary<Guid, float>();

    public bool Included { get; set; } = true;

    public bool HasValue(Guid scene) => Value.ContainsKey(scene);

    /// <summary>
    /// A scene without a value reads as 0.
    /// </summary>
    public float GetValue(Guid scene) => Value.TryGetValue(scene, out var v) ? v : 0f;

    public void SetValue(Guid scene, float value) => Value[scene] = value;
}
