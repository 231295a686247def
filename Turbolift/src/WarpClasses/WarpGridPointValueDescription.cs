/*
 * Describes a named value with a unit and a type that a grid point can carry, and builds the set
 * of such descriptions for a grid calculation type. Three factory methods each build one
 * illuminance description measured in fc. The GetPointValueDescriptions extension on GridCalcType
 * picks which of those factories to call and collects their results in a list.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Describes a calculated value that can be available at each point in a grid.
    /// </summary>
    [ProtoContract]
    public class WarpGridPointValueDescription
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [ProtoMember(1)] public string Name { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets the detailed description of the object.
        /// </summary>
        [ProtoMember(2)] public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the unit of measurement.
        /// </summary>
        [ProtoMember(3)] public string Unit { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the type of data visualization to display.
        /// </summary>
        [ProtoMember(4)] public PointValueTypes Type { get; set; }
    }

    public static class WarpGridPointValueDescriptionExtensions
    {
        /// <summary>
        /// Each call builds a new instance, so a caller can edit the returned description without
        /// changing what later calls return.
        /// </summary>
        public static WarpGridPointValueDescription DirectIlluminance()
        {
            return new WarpGridPointValueDescription()
            {
                Name = "Direct Illuminance",
                Description = "The illuminance from direct light sources.",
                Unit = "fc",
                Type = PointValueTypes.DirectIlluminance
            };
        }
        public static WarpGridPointValueDescription IndirectIlluminance()
        {
            return new WarpGridPointValueDescription()
            {
                Name = "Indirect Illuminance",
                Description = "The illuminance from indirect light sources.",
                Unit = "fc",
                Type = PointValueTypes.IndirectIlluminance
            };
        }
        public static WarpGridPointValueDescription TotalIlluminance()
        {
            return new WarpGridPointValueDescription()
            {
                Name = "Total Illuminance",
                Description = "The total illuminance from all light sources.",
                Unit = "fc",
                Type = PointValueTypes.TotalIlluminance
            };
        }
        
        /// <summary>
        /// Builds a new list on each call and never returns null, so callers can iterate or append
        /// to the result without a null check.
        /// </summary>
        public static List<WarpGridPointValueDescription> GetPointValueDescriptions(this GridCalcType gridCalcType)
        {
            var list = new List<WarpGridPointValueDescription>();
            switch (gridCalcType)
            {
                // NORMAL yields three entries in a fixed order: direct, then indirect, then total,
                // so index 2 is total illuminance.
                case GridCalcType.NORMAL:
                    list.Add(DirectIlluminance());
                    list.Add(IndirectIlluminance());
                    list.Add(TotalIlluminance());
                    break;
                // These types, and any other value through default, add nothing, so the caller
                // receives an empty list (Count 0) rather than null.
                case GridCalcType.TVILLUMINANCE:
                    break;
                case GridCalcType.MAXILLUMINANCE:
                    break;
                case GridCalcType.UGR:
                    break;
                case GridCalcType.SPHERICAL:
                    break;
                default:
                    break;
            }
            return list;
        }
    }
}
