using ProtoBuf;
using System;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Use this when you only need spatial information.
    /// </summary>
    [ProtoContract]
    public class WarpEngineSpatialElement
    {
        /// <summary>
        /// Element identifier.
        /// </summary>
        [ProtoMember(1)]
        public long Id { get; set; }
        
        /// <summary>
        /// Gets or sets the level identifier associated with the warp operation.
        /// </summary>
        [ProtoMember(2)]
        public long LevelId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the base of the structure is closed.
        /// </summary>
        [ProtoMember(3)]
        public bool IsBaseClosed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the top is closed.
        /// </summary>
        [ProtoMember(4)]
        public bool IsTopClosed { get; set; }

        /// <summary>
        /// Gets or sets the maximum z-coordinate (height) for the spatial element.
        /// </summary>
        [ProtoMember(5)]
        public float ZTop { get; set; }

        /// <summary>
        /// Gets or sets the polygon representing the spatial element.
        /// </summary>
        [ProtoMember(6)]
        public WarpPolygon? Polygon { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier for the instance.
        /// </summary>
        [ProtoMember(7)]
        public Guid Guid { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Gets or sets the unique identifier of the level.
        /// </summary>
        [ProtoMember(8)]
        public Guid LevelGuid { get; set; } = Guid.Empty;
    }
}
