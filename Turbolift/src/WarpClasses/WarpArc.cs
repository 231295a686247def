/*
 * Describes an arc curve for protobuf transfer. Tags 1 to 4 hold the endpoints, whether the arc is
 * bound, and line styling. Tags 11 to 15 hold the center, radius and orientation frame. Type is
 * computed, not serialized, and always reports ARC.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpArc : IWarpCurve
{
    [ProtoMember(11)]
    public WarpXYZ Center { get; set; } = new();

    [ProtoMember(13)]
    public WarpXYZ Normal { get; set; } = new();

    [ProtoMember(14)]
    public WarpXYZ XDirection { get; set; } = new();

    [ProtoMember(15)]
    public WarpXYZ YDirection { get; set; } = new();

    [ProtoMember(1)]
    public WarpXYZ StartPoint { get; set; }

    [ProtoMember(2)]
    public WarpXYZ EndPoint { get; set; }

    [ProtoMember(3)]
    public bool IsBound { get; set; }

    [ProtoMember(4)]
    public WarpLineProperty LineProperty { get; set; }

    [ProtoMember(12)]
    public double Radius { get; set; }

    public WarpCurveType Type => WarpCurveType.ARC; 
}
