/*
 * Describes a straight segment as a protobuf-net contract holding two endpoints, a bound flag and
 * optional line styling.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// A linear segment defined by single straight line.
    /// </summary>
    [ProtoContract]
    public class WarpLine : IWarpCurve
    {
        [ProtoMember(1)]
        public WarpXYZ StartPoint { get; set; }
        [ProtoMember(2)]
        public WarpXYZ EndPoint { get; set; }
        [ProtoMember(3)]
        public bool IsBound { get; set; }
        [ProtoMember(4)]
        public WarpLineProperty LineProperty { get; set; }
        /// <summary>
        /// Has no ProtoMember, so it is not serialized and always returns LINE.
        /// </summary>
        public WarpCurveType Type { get { return WarpCurveType.LINE; } }
    }
}
