/*
 * Protobuf contract for an element drawn in a single view, listed in WarpView.ViewElements.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
  [ProtoContract]
  public class WarpViewDependentElement
  {
    [ProtoMember(1)] public long Id { get; set; }
    [ProtoMember(2)] public string Name { get; set; } = "";
    /// <summary>
    /// Starts at -1 rather than 0 until a category is assigned.
    /// </summary>
    [ProtoMember(3)] public long CategoryId { get; set; } = -1;
    [ProtoMember(4)] public List<IWarpCurve> Curves { get; set; } = new List<IWarpCurve>();
    [ProtoMember(5)] public List<IWarpFace> Faces { get; set; } = new List<IWarpFace>();
    [ProtoMember(6)] public List<WarpText> Texts { get; set; } = new List<WarpText>();
  }
}
