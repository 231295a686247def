/*
 * Serializable vertex array with an optional normal; a null Normal is left out when written.
 */
using ProtoBuf;
using System;

namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpPolygon
    {
        [ProtoMember(1)]
        public WarpXYZ[] Verts { get; set; } = Array.Empty<WarpXYZ>();
        [ProtoMember(2, IsRequired = false)]
        public WarpXYZ? Normal { get; set; }
    }
}
