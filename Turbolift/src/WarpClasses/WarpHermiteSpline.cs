using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Represents a parametric Hermite curve.
    /// Hermite curves are defined by passing points and tangents for those points.
    /// 
    /// Hermite curve:
    ///     - curve must be planar;
    ///     - there may be self-intersections but no overlapping.
    ///     
    /// Control points:
    ///     - for closed curves the number of control points must be higher than 1,
    ///     - often called passing points.
    ///     
    /// Tangents:
    ///     - the same number of tangents must be provided as the number of control points,
    ///     - tangents must be normalized.
    /// </summary>
    [ProtoContract]
    public class WarpHermiteSpline : IWarpCurve
    {
        [ProtoMember(1)]
        public WarpXYZ StartPoint { get; set; }
        [ProtoMember(2)]
        public WarpXYZ EndPoint { get; set; }
        [ProtoMember(3)]
        public bool IsBound { get; set; }
        /// <summary>
        /// Tangents must have the same count as ControlPoints, each normalized.
        /// </summary>
        [ProtoMember(4)]
        public List<WarpXYZ> ControlPoints { get; set; } = new List<WarpXYZ>();
        [ProtoMember(5)]
        public List<WarpXYZ> Tangents { get; set; } = new List<WarpXYZ>();
        /// <summary>
        /// Parameters carry no count rule in this class; keep them aligned with ControlPoints when
        /// building a curve.
        /// </summary>
        [ProtoMember(6)]
        public List<double> Parameters { get; set; } = new List<double>();
        [ProtoMember(7)]
        public bool IsPeriodic { get; set; }
        [ProtoMember(8)]
        public WarpLineProperty LineProperty { get; set; }
        /// <summary>
        /// Computed from the class, never serialized.
        /// </summary>
        public WarpCurveType Type { get { return WarpCurveType.HERMITESPLINE; } }
    }
}
