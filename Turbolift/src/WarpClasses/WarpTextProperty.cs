/*
 * Protobuf contract for text styling that WarpText holds per item: colour, font and emphasis
 * flags, orientation vectors, measured size, scale and alignment.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
  [ProtoContract]
  public class WarpTextProperty
  {
    [ProtoMember(1)] public WarpColor Color { get; set; } = new();
    [ProtoMember(2)] public double FontHeight { get; set; }
    [ProtoMember(3)] public string FontName { get; set; } = "";
    [ProtoMember(4)] public bool IsBold { get; set; }
    [ProtoMember(5)] public bool IsItalic { get; set; }
    [ProtoMember(6)] public bool IsUnderlined { get; set; }
    [ProtoMember(7)] public bool IsTransparent { get; set; }
    /// <summary>
    /// Unlike Color, this and UpDirection have no initializer, so they stay null until assigned.
    /// </summary>
    [ProtoMember(8)] public WarpXYZ BaseDirection { get; set; } // Writing direction; unit vector.
    [ProtoMember(9)] public WarpXYZ UpDirection { get; set; } // Lettering up direction; unit vector.
    [ProtoMember(10)] public double TabSize { get; set; }
    [ProtoMember(11)] public double Height { get; set; } // Total height of the text.
    [ProtoMember(12)] public double Width { get; set; } // Total width of the text.
    [ProtoMember(13)] public double WidthScale { get; set; }
    [ProtoMember(14)] public HorizontalTextAlignment HorizontalAlignment { get; set; }
    [ProtoMember(15)] public VerticalTextAlignment VerticalAlignment { get; set; }
  }

  /// <summary>
  /// Members start at 1, so a HorizontalAlignment that is never set holds 0, which matches none of
  /// LEFT, CENTER or RIGHT.
  /// </summary>
  public enum HorizontalTextAlignment
  {
    LEFT = 1,
    CENTER = 2,
    RIGHT = 3,
  }
}
