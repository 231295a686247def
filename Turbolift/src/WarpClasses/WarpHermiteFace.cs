using ProtoBuf;
using System.Collections.Generic;
using System.Linq;


namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Represents a face with filled Hermite patches defined by given set of:
    /// Boundary loops:
    ///     - will consist of edges that are lines, Hermite curves, NURBS curves or arcs, at least one loop is required,
    ///     - first loop is outer loop, any additional loop is inner;
    ///     - must be closed;
    ///     - must be planar (if a curved edge has a chord, the chord will be considered as an edge);
    ///     - no self-intersections;
    ///     - must be at least G0 continuous (points must be unique).
    /// Points (Hermite control points):
    ///     - there has to be (xDegree + 1) * (yDegree + 1) control points;
    ///     - points are ordered by ascending v direction,
    ///         i.e. points[0, 0], points[1, 0] ... points[xDegree, 0], points[0, 1] ... points[xDegree, yDegree]. 
    /// MixedDerivatives (mixed derivatives at control points):
    ///     - there has to be (xDegree + 1) * (yDegree + 1) control points;
    ///     - points are ordered by ascending v direction,
    ///         i.e. points[0, 0], points[1, 0] ... points[xDegree, 0], points[0, 1] ... points[xDegree, yDegree]. 
    /// Parameters (params):
    ///     - there are 2 * (xDegree + yDegree + 2) doubles,
    ///     - values in range [0, 1];
    ///     - ordered as U coordinates at v == 0, at v == 1 and V coordinates at u == 0, at u == 1.
    /// Tangents (tangents at boundaries):
    ///     - there are 2 * (xDegree + yDegree) normalized 3D vectors,
    ///     - ordered as tangents at v == 0, at v == 1 and at u == 0, at u == 1.
    /// Orientation:
    ///     - defined by the loop(s) orientation;
    ///     - orientation defines the normal direction of the face,
    ///     - positive normal direction - counter-clockwise orientation of outer loop edges (using the right-hand rule),
    ///     - negative normal direction - clockwise orientation of outer loop edges;
    ///     - inner loops must have opposite direction from outer loop.
    /// </summary>
    [ProtoContract]
    public class WarpHermiteFace : IWarpFace, IWarpEnginePrimitive
    {
        /// <summary>
        /// Protobuf field numbers identify each member on the wire; changing or reusing a number
        /// breaks data already exchanged with the engine.
        /// </summary>
        [ProtoMember(1)]
        public bool IsTwoSided { get; set; } = false;
        [ProtoMember(2)]
        public long RevitMaterialId { get; set; }
        [ProtoMember(3)]
        public double Area { get; set; }
        [ProtoMember(4)]
        public List<WarpEdgeLoop> Loops { get; set; } = new List<WarpEdgeLoop>();
        [ProtoMember(5)]
        public WarpMesh Mesh { get; set; }
        [ProtoMember(6)]
        public List<long> ConnectedElementId { get; set; } = new List<long>();
        /// <summary>
        /// Holds (xDegree + 1) * (yDegree + 1) control points, ordered by ascending v; for degree 3
        /// by 2 that is 4 * 3 = 12 points.
        /// </summary>
        [ProtoMember(7)]
        public IList<WarpXYZ> Points { get; set; } = new List<WarpXYZ>();
        /// <summary>
        /// Same count and ordering as Points, one mixed derivative per control point.
        /// </summary>
        [ProtoMember(8)]
        public IList<WarpXYZ> MixedDerivs { get; set; } = new List<WarpXYZ>();
        /// <summary>
        /// Holds 2 * (xDegree + yDegree + 2) values in [0, 1]; for degree 3 by 2 that is 2 * 7 = 14
        /// doubles.
        /// </summary>
        [ProtoMember(9)]
        public IList<double> Params { get; set; } = new List<double>();
        /// <summary>
        /// Holds 2 * (xDegree + yDegree) normalized vectors; for degree 3 by 2 that is 10 tangents.
        /// </summary>
        [ProtoMember(10)]
        public IList<WarpXYZ> Tangents { get; set; } = new List<WarpXYZ>();
        [ProtoMember(11)]
        public WarpColor Color { get; set; }
        /// <summary>
        /// Field number 12 is not used here; taking it for a new member would collide with any data
        /// that still carries it.
        /// </summary>
        [ProtoMember(13)]
        public string FaceStableRepresentation { get; set; } = "";
        [ProtoMember(14)]
        public System.Guid ActiveMaterialID { get; set; } = System.Guid.Empty;
        /// <summary>
        /// Kept with its field number so older payloads still deserialize.
        /// </summary>
        [ProtoMember(15)]
        [Obsolete("InternalId is deprecated and will be removed in future versions.")]
        public long? InternalId { get; set; }
        /// <summary>
        /// A fresh Guid is generated on construction; deserialization overwrites it when the
        /// payload carries one.
        /// </summary>
        [ProtoMember(16)]
        public System.Guid Guid { get; set; } = System.Guid.NewGuid();
        /// <summary>
        /// Not a protobuf member, so the face kind is fixed by the class rather than sent on the
        /// wire.
        /// </summary>
        public WarpFaceType Type { get { return WarpFaceType.HERMITE; } }
    }
}
