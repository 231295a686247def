using DomainData.DrawingEntity;

namespace DomainData.Calc;

/// <summary>
/// A calculation point's world location with its value in the displayed scene.
/// </summary>
public struct PointValue
{
    public XYZ Location { get; set; }
    public float Value { get; set; }
}
