/*
 * Defines the protobuf-net contracts for curves and faces. Each base interface lists its concrete
 * types with ProtoInclude, so the serializer writes a subtype tag and builds the matching class on
 * read. Faces also carry the identity members of IWarpEnginePrimitive.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Tags 101 to 107 name the concrete curve in serialized data. Changing or reusing a tag makes
    /// existing data read back as another type or fail.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(101, typeof(WarpLine))]
    [ProtoInclude(102, typeof(WarpArc))]
    [ProtoInclude(103, typeof(WarpEllipse))]
    [ProtoInclude(104, typeof(WarpCylindricalHelix))]
    [ProtoInclude(105, typeof(WarpNurbSpline))]
    [ProtoInclude(106, typeof(WarpHermiteSpline))]
    [ProtoInclude(107, typeof(WarpPolyLine))]
    public interface IWarpCurve
    {
        WarpCurveType Type { get; }

        WarpXYZ StartPoint { get; set; }

        WarpXYZ EndPoint { get; set; }

        bool IsBound { get; set; }

        WarpLineProperty LineProperty { get; set; }
    }

    [ProtoContract]
    public interface IWarpEnginePrimitive
    {
        /// <summary>
        /// Marked Obsolete, so any use raises a compiler warning; Guid is the persistent reference,
        /// and this nullable id may be absent.
        /// </summary>
        [Obsolete("InternalId is deprecated, please use Guid for a persistent face reference.")]
        long? InternalId { get; set; }

        Guid Guid { get; set; }

        long RevitMaterialId { get; set; }

        Guid ActiveMaterialID { get; set; }
    }

    /// <summary>
    /// The face tags also start at 101. They are scoped to this contract, so they don't clash with
    /// the curve tags.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(101, typeof(WarpPlanarFace))]
    [ProtoInclude(102, typeof(WarpCylindricalFace))]
    [ProtoInclude(103, typeof(WarpConicalFace))]
    [ProtoInclude(104, typeof(WarpRevolvedFace))]
    [ProtoInclude(105, typeof(WarpRuledFace))]
    [ProtoInclude(106, typeof(WarpHermiteFace))]
    public interface IWarpFace : IWarpEnginePrimitive
    {
        WarpFaceType Type { get; }

        bool IsTwoSided { get; set; }

        double Area { get; set; }

        List<WarpEdgeLoop> Loops { get; set; }

        WarpMesh Mesh { get; set; }

        List<long> ConnectedElementId { get; set; }

        WarpColor Color { get; set; }

        string FaceStableRepresentation { get; set; }
    }
}
