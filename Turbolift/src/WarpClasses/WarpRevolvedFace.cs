/*
 * Describes one face made by revolving a curve, as a protobuf contract sharing field numbers 1–7
 * with the planar and ruled faces. It reports REVOLVED through Type, so holders of an IWarpFace
 * can tell the kinds apart.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpRevolvedFace : IWarpFace, IWarpEnginePrimitive
    {
        // Shared Data
        [ProtoMember(1)]
        public bool IsTwoSided { get; set; }

        [ProtoMember(2)]
        public long RevitMaterialId { get; set; }

        [ProtoMember(3)]
        public double Area { get; set; }

        [ProtoMember(4)]
        public List<WarpEdgeLoop> Loops { get; set; } = new List<WarpEdgeLoop>();
        /// <summary>
        /// Starts null; protobuf-net omits a null member when writing.
        /// </summary>
        [ProtoMember(5)]
        public WarpMesh Mesh { get; set; } = null;

        [ProtoMember(6)]
        public List<long> ConnectedElementId { get; set; } = new List<long>();

        [ProtoMember(7)]
        public WarpColor Color { get; set; } = null;

        [ProtoMember(10)]
        public WarpXYZ Origin { get; set; } = new WarpXYZ();

        [ProtoMember(11)]
        public WarpXYZ Axis { get; set; } = new WarpXYZ();

        /// <summary>
        /// Radius is stored as a WarpXYZ, a three-component value, not a single number.
        /// </summary>
        [ProtoMember(12)]
        public WarpXYZ Radius { get; set; } = new WarpXYZ();

        // Revolved specific
        [ProtoMember(13)]
        public IWarpCurve Curve { get; set; } = null;

        [ProtoMember(14)]
        public string FaceStableRepresentation { get; set; } = "";

        [ProtoMember(15)]
        public Guid ActiveMaterialID { get; set; } = Guid.Empty;

        [ProtoMember(16)]
        [Obsolete("InternalId is deprecated and will be removed in future versions.")]
        public long? InternalId { get; set; }
        /// <summary>
        /// A new instance gets a fresh random Guid, which field 17 in deserialized data replaces.
        /// </summary>
        [ProtoMember(17)]
        public Guid Guid { get; set; } = Guid.NewGuid();
        public WarpFaceType Type => WarpFaceType.REVOLVED;
    }
}
