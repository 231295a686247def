using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// A named area with a perimeter and height, tied to a designer region Guid and optionally a
    /// Revit spatial element.
    /// </summary>
    [ProtoContract]
    public class WarpRegion
    {
        [ProtoMember(1)]
        public string Name {  get; set; } = string.Empty;
        /// <summary>
        /// Perimeter points are kept in list order.
        /// </summary>
        [ProtoMember(2)]
        public List<WarpXYZ> Perimeter { get; set; } = new List<WarpXYZ>();

        [ProtoMember(3)]
        public double Height { get; set; }
        /// <summary>
        /// This will initially be the Guid of the RegionData Element in the Revit Doc, but could later be changed or created in CAD. 
        /// </summary>
        [ProtoMember(4)]
        public Guid DesignerRegionGuid { get; set; } = Guid.Empty ;

        /// <summary>
        /// -1 marks no linked Revit spatial element.
        /// </summary>
        [ProtoMember(5)]
        public long RevitSpatialElementId { get; set; } = -1;

        [ProtoMember(6)]
        public WarpRegionType RegionType { get; set; }
    }
}
