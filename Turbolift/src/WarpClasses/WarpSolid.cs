/*
 * Serializable solid made of a bounding box plus faces held as IWarpFace, such as the planar,
 * revolved and ruled face classes.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpSolid
    {
        [ProtoMember(1)]
        public WarpBoundingBox BoundingBox { get; set; } = new WarpBoundingBox();

        [ProtoMember(2)]
        public List<IWarpFace> Faces { get; set; } = new List<IWarpFace>();

    }
}
