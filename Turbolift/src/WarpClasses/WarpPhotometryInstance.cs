using ProtoBuf;
using System;
using Turbolift.WarpClasses;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// An instance three-dimensional photometric data.
    /// </summary>
    [ProtoContract]
    public class WarpPhotometryInstance
    {
        /// <summary>
        /// The unique identifier for the instance.
        /// </summary>
        [ProtoMember(1)]
        public long Id { get; set; } = -1;

        /// <summary>
        /// The unique identifier for the photometric definition.
        /// </summary>
        [ProtoMember(2)]
        public Guid PhotometryGuid { get; set; }

        /// <summary>
        /// The transform of the instance.
        /// </summary>
        [ProtoMember(3)]
        public WarpTransform Transform { get; set; } = new WarpTransform();
    }
}
