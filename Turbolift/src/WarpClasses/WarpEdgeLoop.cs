using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// An ordered run of curves forming one face boundary. Curves is typed as the IWarpCurve
    /// interface, so serializing it depends on protobuf-net knowing the concrete curve types.
    /// </summary>
    [ProtoContract]
    public class WarpEdgeLoop
    {
        /// <summary>
        /// Gets or sets the collection of warp curves used to define the geometry of the object.
        /// </summary>
        [ProtoMember(1)] public List<IWarpCurve> Curves { get; set; } = [];
    }
}
