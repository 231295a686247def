/*
 * Describes one ruled face spanning two curves, as a protobuf contract. Its fields 1–7 match those
 * of the planar and revolved faces, and its Type reports RULED for code that holds an IWarpFace.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpRuledFace : IWarpFace, IWarpEnginePrimitive
    {
        [ProtoMember(1)]
        public bool IsTwoSided { get; set; }

        [ProtoMember(2)]
        public long RevitMaterialId { get; set; }

        [ProtoMember(3)]
        public double Area { get; set; }

        [ProtoMember(4)]
        public List<WarpEdgeLoop> Loops { get; set; } = new List<WarpEdgeLoop>();
        [ProtoMember(5)]
        public WarpMesh Mesh { get; set; } = null;

        [ProtoMember(6)]
        public List<long> ConnectedElementId { get; set; } = new List<long>();

        [ProtoMember(7)]
        public WarpColor Color { get; set; } = null;

        /// <summary>
        /// Curve1 and Curve2 have no initializer, so they stay null until assigned or read from
        /// data.
        /// </summary>
        [ProtoMember(10)]
        public IWarpCurve Curve1 { get; set; }

        [ProtoMember(11)]
        public IWarpCurve Curve2 { get; set; }

        [ProtoMember(12)]
        public WarpXYZ Point1 { get; set; } = new WarpXYZ();

        [ProtoMember(13)]
        public WarpXYZ Point2 { get; set; } = new WarpXYZ();

        [ProtoMember(14)]
        public bool isExtruded { get; set; }

        [ProtoMember(15)]
        public bool RulingsAreParallel { get; set; }

        [ProtoMember(16)]
        public string FaceStableRepresentation { get; set; } = "";

        [ProtoMember(17)]
        public Guid ActiveMaterialID { get; set; } = Guid.Empty;

        /// <summary>
        /// Nullable, so when unset it is left out of the serialized data.
        /// </summary>
        [ProtoMember(18)]
        [Obsolete("InternalId is deprecated and will be removed in future versions.")]
        public long? InternalId { get; set; }
        /// <summary>
        /// Each new instance starts with a fresh random Guid; field 19 in deserialized data
        /// overwrites it.
        /// </summary>
        [ProtoMember(19)]
        public Guid Guid { get; set; } = Guid.NewGuid();
        public WarpFaceType Type => WarpFaceType.RULED;

        
    }
}
