using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Placement data for a family instance. Id members default to -1, meaning unset, and
    /// FamilyPlacementType defaults to WorkPlaneBased. When a field is absent from the data, these
    /// initializer values are kept.
    /// </summary>
    [ProtoContract]
    public class WarpFamilyInstanceProperty
    {
        /// <summary>
        /// Gets or sets the unique identifier for the host.
        /// </summary>
        [ProtoMember(1)] public long HostId { get; set; } = -1;

        /// <summary>
        /// Gets or sets the unique identifier of the level on which the warp operation is performed.
        /// </summary>
        [ProtoMember(2)] public long LevelId { get; set; } = -1;

        /// <summary>
        /// Gets or sets the unique identifier of the room to which the warp operation applies.
        /// </summary>
        [ProtoMember(3)] public long RoomId { get; set; } = -1;

        /// <summary>
        /// Gets or sets the stable identifier for the family instance face.
        /// </summary>
        [ProtoMember(4)] public string FaceStableRepresentation { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the location point of the warp operation.
        /// </summary>
        [ProtoMember(5)] public WarpXYZ? LocationPoint { get; set; } = new();

        /// <summary>
        /// Gets or sets a value indicating the parameter of the adaptive family point in the host along a face or edge where the instance will be generated against.
        /// </summary>
        [ProtoMember(6)] public double HostParameter { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the mirror state is enabled.
        /// </summary>
        [ProtoMember(7)] public bool IsMirrored { get; set; }

        /// <summary>
        /// Gets or sets the placement type for family instances.
        /// </summary>
        [ProtoMember(8)] public WarpFamilyPlacementType FamilyPlacementType { get; set; } = WarpFamilyPlacementType.WorkPlaneBased;

        /// <summary>
        /// Gets or sets the Id of the level from which the elevation is measured.
        /// </summary>
        [ProtoMember(9)] public long ScheduleLevelId { get; set; } = -1;

        /// <summary>
        /// Gets or sets the elevation of the instance relative to its level.
        /// </summary>
        [ProtoMember(10)] public double ElevationFromLevel { get; set; }

        /// <summary>
        /// Gets or sets the name of the element being warped.
        /// </summary>
        [ProtoMember(11)] public string HostName { get; set; } = string.Empty;
    }
}
