/*
 * Immutable value record holding the points, arc start and end, angle in degrees and a zero-Z flag
 * for a witness-line angle.
 */
using DomainData.DrawingEntity;

namespace UIDrawing.Controllers
{
    internal readonly record struct WitnessLineAngleData(
        XYZ Origin,
        XYZ ProjectedDirection,
        XYZ ZDirection,
        XYZ AxisEnd,
        XYZ AngleTextLocation,
        double ArcStart,
        double ArcEnd,
        double DegreesAngle,
        bool IsZeroZ);
}
