/*
 * Protobuf triangle that stores its vertex indices as unsigned integers.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
  [ProtoContract]
  public class WarpTriangle
  {
    [ProtoMember(1)] public List<uint> Indices { get; set; } = new();
  }
}
