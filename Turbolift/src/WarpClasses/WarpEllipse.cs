using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Ellipse curve. It has a single Radius alongside RadiusX and RadiusY, and all three are
    /// serialized separately, so nothing keeps them consistent. Field 10 is unused. Type is
    /// computed and not serialized.
    /// </summary>
    [ProtoContract]
    public class WarpEllipse : IWarpCurve
    {
        /// <summary>
        /// Gets or sets the starting point of the warp operation in 3D space.
        /// </summary>
        [ProtoMember(1)] public WarpXYZ? StartPoint { get; set; }

        /// <summary>
        /// Gets or sets the ending point of the warp operation in 3D space.
        /// </summary>
        [ProtoMember(2)] public WarpXYZ? EndPoint { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the calculation is bound to a specific reference point.
        /// </summary>
        [ProtoMember(3)] public bool IsBound { get; set; }

        /// <summary>
        /// Gets or sets the line properties used for rendering or processing the associated warp operation.
        /// </summary>
        [ProtoMember(4)] public WarpLineProperty? LineProperty { get; set; }

        /// <summary>
        /// Gets or sets the center point of the ellipse.
        /// </summary>
        [ProtoMember(11)] public WarpXYZ Center { get; set; } = new();

        /// <summary>
        /// Gets or sets radius of the ellipse.
        /// </summary>
        [ProtoMember(12)] public double Radius { get; set; }

        /// <summary>
        /// Gets or sets the normal vector associated with the warping transformation.
        /// </summary>
        [ProtoMember(13)] public WarpXYZ Normal { get; set; } = new();

        /// <summary>
        /// Gets or sets the XYZ direction vector used by serialization.
        /// </summary>
        [ProtoMember(14)] public WarpXYZ XDirection { get; set; } = new();

        /// <summary>
        /// Gets or sets the direction vector along the Y-axis.
        /// </summary>
        [ProtoMember(15)] public WarpXYZ YDirection { get; set; } = new();

        /// <summary>
        /// Gets or sets the radius of the ellipse along the x-axis.
        /// </summary>
        [ProtoMember(16)] public double RadiusX { get; set; }

        /// <summary>
        /// Gets or sets the radius of the ellipse along the y-axis.
        /// </summary>
        [ProtoMember(17)] public double RadiusY { get; set; }

        /// <summary>
        /// Gets the type of curve as a warp curve type.
        /// </summary>
        public WarpCurveType Type => WarpCurveType.ELLIPSE;

    }
}
