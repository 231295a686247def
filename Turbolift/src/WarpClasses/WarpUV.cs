/*
 * Protobuf contract for a U, V pair of doubles.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
  [ProtoContract]
  public class WarpUV
  {
    [ProtoMember(1)] public double U { get; set; }
    [ProtoMember(2)] public double V { get; set; }
  }
}
