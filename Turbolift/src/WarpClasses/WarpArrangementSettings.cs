/*
 * Holds the parameters of an arrangement as a protobuf message. Nullable members mean "not set"
 * when their tag is absent from the stream. Members with initializers keep those values when their
 * tag is missing. The tag numbers, not the member order, form the wire contract, so renumbering
 * breaks exchange with peers that use this type.
 */
using System;
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpArrangementSettings
{
    [ProtoMember(6)]
    public double MountingHeight { get; set; }

    [ProtoMember(7)]
    public WarpLayoutKind RectangularLayout { get; set; }

    [ProtoMember(8)]
    public int? QuantityRow { get; set; }

    [ProtoMember(9)]
    public int? QuantityColumn { get; set; }

    [ProtoMember(10)]
    public WarpPositionKind Positioning { get; set; }

    [ProtoMember(11)]
    public double? SpacingRow { get; set; }

    [ProtoMember(12)]
    public double? SpacingColumn { get; set; }

    [ProtoMember(13)]
    public Guid? ProductDefinitionId { get; set; }

    [ProtoMember(14)]
    public double? SuspensionLength { get; set; }

    [ProtoMember(15)]
    public Guid? RegionId { get; set; }

    [ProtoMember(16)]
    public double? AverageIlluminance { get; set; }

    [ProtoMember(17)]
    public double? WorkplaneHeight { get; set; }

    [ProtoMember(18)]
    public double? Orientation { get; set; }

    [ProtoMember(19)]
    public bool? ShowProductTags { get; set; }

    [ProtoMember(21)]
    public double? LightingPowerDensity { get; set; }

    [ProtoMember(22)]
    public int? DesignQuantity { get; set; }

    [ProtoMember(23)]
    public WarpCeilingGridKind CeilingGrid { get; set; }

    [ProtoMember(24)]
    public string PreviousStrategyType { get; set; }

    [ProtoMember(25)]
    public WarpXYZ GridX { get; set; }

    [ProtoMember(26)]
    public WarpXYZ GridY { get; set; }

    [ProtoMember(27)]
    public WarpXYZ GridIntersection { get; set; }

    [ProtoMember(28)]
    public WarpXYZ[] PathPoints { get; set; }

    [ProtoMember(31)]
    public WarpXYZ ArcStart { get; set; }

    [ProtoMember(32)]
    public WarpXYZ ArcEnd { get; set; }

    [ProtoMember(33)]
    public WarpXYZ ArcTangentPt { get; set; }

    [ProtoMember(34)]
    public WarpXYZ CircleCenter { get; set; }

    [ProtoMember(35)]
    public WarpXYZ CircleEdgePt { get; set; }

    /// <summary>
    /// Tags 1 to 5 are declared here, out of order. Pt1 to Pt3 start as new points, unlike the
    /// other WarpXYZ members, which start null.
    /// </summary>
    [ProtoMember(1)]
    public WarpXYZ Pt1 { get; set; } = new WarpXYZ();

    [ProtoMember(2)]
    public WarpXYZ Pt2 { get; set; } = new WarpXYZ();

    [ProtoMember(3)]
    public WarpXYZ Pt3 { get; set; } = new WarpXYZ();

    [ProtoMember(4)]
    public double Width { get; set; } = 1d;

    [ProtoMember(5)]
    public double Length { get; set; } = 1d;

    /// <summary>
    /// Starts at -1 unless a sender supplies a level id.
    /// </summary>
    [ProtoMember(20)]
    public long LevelId { get; set; } = -1L;

    /// <summary>
    /// IsRequired makes protobuf-net write false as well. Without it a false value would be
    /// skipped, and the receiver would keep the true initializer.
    /// </summary>
    [ProtoMember(29, IsRequired = true)]
    public bool CenterAlongPath { get; set; } = true;

    [ProtoMember(30, IsRequired = true)]
    public bool OrientToPath { get; set; } = true;
}
