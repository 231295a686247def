using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Represents the properties of a line or curve, including its visual and rendering attributes in Revit.
    /// </summary>
    /// <remarks>This class is used to define the display and rendering characteristics of lines or curves
    /// within a architectural model. It includes properties for color, width, transparency, and an optional pattern,
    /// which can be specified using an ElementId.</remarks>
    [ProtoContract]
    public class WarpLineProperty
    {
        [ProtoMember(1)]
        public WarpColor Color { get; set; }

        /// <summary>
        /// Width and transparency carry no unit or range check in this class.
        /// </summary>
        [ProtoMember(2)]
        public double LineWidth { get; set; }

        [ProtoMember(3)]
        public int Transparency { get; set; }

        /// <summary>
        /// A long identifier for an optional pattern; no value marks absence here.
        /// </summary>
        [ProtoMember(4)]
        public long PatternId { get; set; }
    }
}
