using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// NURBS curve with configurable spline weights and degree. The curve is defined by set of control points, weights and degree.
    /// </summary>
    [ProtoContract]
    public class WarpNurbSpline : IWarpCurve
    {
        [ProtoMember(1)]
        public WarpXYZ StartPoint { get; set; }
        [ProtoMember(2)]
        public WarpXYZ EndPoint { get; set; }
        [ProtoMember(3)]
        public bool IsBound { get; set; }
        [ProtoMember(4)]
        public List<WarpXYZ> ControlPoints { get; set; } = new List<WarpXYZ>();
        /// <summary>
        /// Weights pair with ControlPoints; a curve with IsRational false may leave them unused.
        /// </summary>
        [ProtoMember(5)]
        public List<double> Weights { get; set; } = new List<double>();
        [ProtoMember(6)]
        public int Degree { get; set; }
        [ProtoMember(7)]
        public bool IsRational { get; set; }
        [ProtoMember(8)]
        public WarpLineProperty LineProperty { get; set; }
        /// <summary>
        /// Computed from the class, never serialized.
        /// </summary>
        public WarpCurveType Type { get { return WarpCurveType.NURBSPLINE; } }
    }
}
