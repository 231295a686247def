/*
 * Protobuf contract for one piece of text, holding its content, model position and display
 * properties.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
  [ProtoContract]
  public class WarpText
  {
    [ProtoMember(1)] public string Text { get; set; } = "";
    [ProtoMember(2)] public WarpXYZ Position { get; set; } = new(); // Position in model coordinates.
    [ProtoMember(3)] public WarpTextProperty Property { get; set; } = new();
  }
}
