/*
 * Protobuf contract for a spatial element with its location, bounds, faces and type; the member
 * numbers fix the wire format, so renumbering breaks existing data.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
  [ProtoContract]
  public class WarpSpatialElement
  {
    [ProtoMember(1)] public long Id { get; set; }
    [ProtoMember(2)] public long RevitLevelId { get; set; }
    [ProtoMember(3)] public string Name { get; set; } = "";
    [ProtoMember(4)] public string Number { get; set; } = "";
    [ProtoMember(5)] public WarpXYZ Location { get; set; } = new();
    [ProtoMember(6)] public WarpBoundingBox BoundingBox { get; set; } = new();
    [ProtoMember(7)] public List<IWarpFace> Faces { get; set; } = new();
    [ProtoMember(8)] public WarpSpatialElementType Type { get; set; }
    [ProtoMember(9)] public Guid Guid { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Starts empty; UpdateGuidReferences sets it from RevitLevelId through the level map, or back
    /// to empty when no level matches.
    /// </summary>
    [ProtoMember(10)] public Guid LevelGuid { get; set; } = Guid.Empty;
  }
}
