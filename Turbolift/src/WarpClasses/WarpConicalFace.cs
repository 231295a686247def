using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Conical surface face. Members are declared out of field order (4 before 3, 6 before 5), and
    /// fields 8 and 9 are unused. Radius is stored as a vector, not a scalar. Type is a computed
    /// property with no ProtoMember, so it is not written to disk.
    /// </summary>
    [ProtoContract]
    public class WarpConicalFace : IWarpFace, IWarpEnginePrimitive
    {
        /// <summary>
        /// Gets or sets a value indicating whether the surface material is two-sided.
        /// </summary>
        [ProtoMember(1)] public bool IsTwoSided { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the Revit material associated with this object.
        /// </summary>
        [ProtoMember(2)] public long RevitMaterialId { get; set; }

        /// <summary>
        /// Gets a list of loops that represent the geometric shape of the warped area.
        /// </summary>
        [ProtoMember(4)] public List<WarpEdgeLoop> Loops { get; set; } = new();

        /// <summary>
        /// Gets or sets the area of the object as a double-precision floating-point value.
        /// </summary>
        [ProtoMember(3)] public double Area { get; set; } 

        /// <summary>
        /// Gets a list of element IDs that are connected to this segment.
        /// </summary>
        [ProtoMember(6)] public List<long> ConnectedElementId { get; set; } = new();

        /// <summary>
        /// Gets or sets the Mesh assoiated with this surface.
        /// </summary>
        [ProtoMember(5)] public WarpMesh? Mesh { get; set; }

        /// <summary>
        /// Gets or sets the Color of this surface.
        /// </summary>
        [ProtoMember(7)] public WarpColor? Color { get; set; }

        /// <summary>
        /// Gets the origin point of the warp operation.
        /// </summary>
        [ProtoMember(10)] public WarpXYZ? Origin { get; set; } = new();

        /// <summary>
        /// Gets or sets the axis for the warp transformation.
        /// </summary>
        [ProtoMember(11)] public WarpXYZ? Axis { get; set; } = new();

        /// <summary>
        /// Gets or sets the radius of the conical face.
        /// </summary>
        [ProtoMember(12)] public WarpXYZ? Radius { get; set; } = new();

        /// <summary>
        /// Gets or sets the angle, in radians, of the conical face relative to the center axis. 
        /// </summary>
        [ProtoMember(13)] public double HalfAngle { get; set; }

        /// <summary>
        /// Gets or sets the stable representation of the face in the face/element system.
        /// </summary>
        [ProtoMember(14)] public string FaceStableRepresentation { get; set; } = "";

        /// <summary>
        /// Gets or sets the unique identifier for the active material.
        /// </summary>
        [ProtoMember(15)] public Guid ActiveMaterialID { get; set; } = Guid.Empty;

        /// <summary>
        /// Gets or sets a legacy value used for deserialization only, not for use by other code.
        /// </summary>
        [ProtoMember(16)][Obsolete("InternalId is deprecated and will be removed in future versions.")] public long? InternalId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier for the instance.
        /// </summary>
        [ProtoMember(17)] public Guid Guid { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Gets the type of warp face, which is always set to conical.
        /// </summary>
        public WarpFaceType Type => WarpFaceType.CONICAL;

    }
}
