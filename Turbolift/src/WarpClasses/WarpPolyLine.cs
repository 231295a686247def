using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Represents a poly line in 3d space.
    /// </summary>
    [ProtoContract]
    public class WarpPolyLine : IWarpCurve
    {
        /// <summary>
        /// The start point.
        /// </summary>
        [ProtoMember(1)]
        public WarpXYZ StartPoint { get; set; } = new WarpXYZ();

        /// <summary>
        /// The end point.
        /// </summary>
        [ProtoMember(2)]
        public WarpXYZ EndPoint { get; set; } = new WarpXYZ();

        /// <summary>
        /// A boolean that determines if a warp is infinitely extended in the start point and
        /// end point direction or a finite distance between the start point and end point.
        /// </summary>
        [ProtoMember(3)]
        public bool IsBound { get; set; }

        /// <summary>
        /// The line property for the warp.
        /// </summary>
        [ProtoMember(4)]
        public WarpLineProperty LineProperty { get; set; }

        /// <summary>
        /// Field numbers 5 to 10 are unused here; Points goes under 11, so existing numbers must
        /// stay as they are to keep old data readable.
        /// </summary>
        [ProtoMember(11)]
        public List<WarpXYZ>Points { get; set; } = new List<WarpXYZ>();    
        
        /// <summary>
        /// Always POLYLINE, not serialized.
        /// </summary>
        public WarpCurveType Type => WarpCurveType.POLYLINE;
    }
}
