using ProtoBuf;
using System;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Class for defining custom levels for Turbolift models.
    /// Levels are used to organize and group objects in the scene.
    /// </summary>
    [ProtoContract]
    public class WarpLevel
    {
        /// <summary>
        /// Internal Revit ID for level identification within the source system.
        /// </summary>
        [ProtoMember(1)]
        public long RevitId { get; set; } = 0;

        /// <summary>
        /// Display name for the level.
        /// </summary>
        [ProtoMember(2)]
        public string Name { get; set; } = "";

        /// <summary>
        /// Elevation of the level in project units.
        /// </summary>
        [ProtoMember(3)]
        public double Elevation { get; set; } = 0.0;

        /// <summary>
        /// Unique identifier for the level.
        /// This is used to identify the level in the Warp Engine and must be unique across all levels.
        /// </summary>
        [ProtoMember(4)]
        public Guid Guid { get; set; } = System.Guid.NewGuid();
    }
}
