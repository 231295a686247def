using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Host element record. HostId is obsolete but still carries field 3, so older files keep
    /// loading. Field 3 must stay reserved and must not be reused.
    /// </summary>
    [ProtoContract]
    public class WarpElement
    {
        /// <summary>
        /// Gets or sets the unique identifier for this element.
        /// </summary>
        [ProtoMember(1)] public long Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the level associated with this element.
        /// </summary>
        [ProtoMember(2)] public long RevitLevelId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the element that hosts this element.
        /// </summary>
        [Obsolete("Marked as obsolete in 1.0.3, use InstanceHostId instead.")]
        [ProtoMember(3)] public long HostId { get; set; } = -1;

        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        [ProtoMember(4)] public string Name { get; set; } = "";

        /// <summary>
        /// Gets or sets the unique identifier for the category.
        /// </summary>
        [ProtoMember(5)] public long CategoryId { get; set; } = -1;

        /// <summary>
        /// Gets a list of unique identifiers for the items contained within the collection.
        /// </summary>
        [ProtoMember(6)] public List<long> Children { get; set; } = [];

        /// <summary>
        /// Gets or sets the geometries warp is aware of.
        /// </summary>
        [ProtoMember(7)] public WarpGeometries Geometries { get; set; } = new();

        /// <summary>
        /// Gets or sets a value indicating whether the room is bounding.
        /// </summary>
        [ProtoMember(8)] public bool IsRoomBounding { get; set; }

        /// <summary>
        /// Gets or sets the family instance property.
        /// </summary>
        [ProtoMember(9)] public WarpFamilyInstanceProperty? FamilyInstanceProperty { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the level to which the warp operation should be applied. This value
        /// should be unique per level, and should not change after changing their order or adding new levels.
        /// </summary>
        [ProtoMember(10)] public Guid? LevelGuid {  get; set; }    
    }
}
