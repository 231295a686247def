using ProtoBuf;
using System;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Helix curve. Fields 1 to 4 match the shared curve members used by WarpEllipse, and the
    /// helix-specific data starts at 10. Type is computed and not serialized.
    /// </summary>
    [ProtoContract]
    public class WarpCylindricalHelix : IWarpCurve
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
        /// Gets or sets the base point from which the warp operation is applied.
        /// </summary>
        [ProtoMember(10)] public WarpXYZ BasePoint { get; set; } = new();

        /// <summary>
        /// Gets or sets the pitch of the helical shape.
        /// </summary>
        [ProtoMember(11)] public double Pitch { get; set; }

        /// <summary>
        /// Gets or sets the radius of the helical cylinder.
        /// </summary>
        [ProtoMember(12)] public double Radius { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the object follows a right-handed convention.
        /// </summary>
        [ProtoMember(13)] public bool IsRightHanded { get; set; }

        /// <summary>
        /// Gets or sets the unit vector along the local X axis.
        /// </summary>
        [ProtoMember(14)] public WarpXYZ? XVector { get; set; } = new();

        /// <summary>
        /// Gets or sets the unit vector along the Y axis.
        /// </summary>
        [ProtoMember(15)] public WarpXYZ? YVector { get; set; } = new();

        /// <summary>
        /// Gets or sets the unit vector along the local Z axis.
        /// </summary>
        [ProtoMember(16)] public WarpXYZ? ZVector { get; set; } = new();

        /// <summary>
        /// Gets the type of the curve, which is always a cylindrical helix.
        /// </summary>
        public WarpCurveType Type => WarpCurveType.CYLINDRICALHELIX;

    }
}
