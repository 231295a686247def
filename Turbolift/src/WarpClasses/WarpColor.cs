using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// An 8-bit RGB colour with no alpha. Each channel ranges from 0 to 255, and a new instance is
    /// black.
    /// </summary>
    [ProtoContract]
    public class WarpColor
    {
        /// <summary>
        /// Gets or sets the red component of the color.
        /// </summary>
        [ProtoMember(1)] public byte Red { get; set; }
        
        /// <summary>
        /// Gets or sets the green color channel value.
        /// </summary>
        [ProtoMember(2)] public byte Green { get; set; }

        /// <summary>
        /// Gets or sets the color value for the blue component.
        /// </summary>
        [ProtoMember(3)] public byte Blue { get; set; }
    }
}
