/*
 * Protobuf contract for a 2D point of doubles; the parameterless constructor gives (0, 0).
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
  [ProtoContract]
  public class WarpXY
  {
    [ProtoMember(1)] public double X { get; set; }
    [ProtoMember(2)] public double Y { get; set; }

    public WarpXY() { }

    public WarpXY(double x, double y)
    {
      this.X = x;
      this.Y = y;
    }
  }
}
