/*
 * Describes one flat face of exported geometry as a protobuf contract. Fields 1–7 are the same
 * ones the revolved and ruled face classes use, and the plane data starts at field 10. Type is
 * fixed to PLANAR, so code holding an IWarpFace, such as a WarpSolid's face list, can tell which
 * kind of face it has.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;


namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpPlanarFace : IWarpFace, IWarpEnginePrimitive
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
        [ProtoMember(5)]
        public WarpMesh Mesh { get; set; } = null;

        [ProtoMember(6)]
        public List<long> ConnectedElementId { get; set; } = new List<long>();

        [ProtoMember(7)]
        public WarpColor Color { get; set; } = null;

        // Planar Specific

        /// <summary>
        /// The normal.
        /// </summary>
        [ProtoMember(10)]
        public WarpXYZ Normal { get; set; } = new WarpXYZ();

        [ProtoMember(11)]
        public bool OrientationMatchesSurfaceOrientation { get; set; }

        [ProtoMember(12)]
        public string FaceStableRepresentation { get; set; } = "";

        [ProtoMember(13)]
        public Guid ActiveMaterialID { get; set; } = Guid.Empty;

        [ProtoMember(14)]
        [Obsolete("InternalId is deprecated and will be removed in future versions.")]
        public long? InternalId { get; set; }

        /// <summary>
        /// Each new instance gets a fresh random Guid; when deserialized data carries field 15,
        /// that stored value replaces it.
        /// </summary>
        [ProtoMember(15)]
        public Guid Guid { get; set; } = Guid.NewGuid();
        public WarpFaceType Type => WarpFaceType.PLANAR;

       
    }
}
