using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Property class for instance that represents the instance of the symbol.
    /// </summary>
    [ProtoContract]
    public class WarpInstance
    {
        /// <summary>
        /// ID of Warp symbol of this instance. Must correspond to an existing definition.
        /// </summary>
        [ProtoMember(1)]
        public long SymbolId { get; set; } = -1;
        /// <summary>
        /// Transform matrix for this instance.
        /// </summary>
        [ProtoMember(2)]
        public WarpTransform Transform { get; set; } = new WarpTransform();
    }
}
