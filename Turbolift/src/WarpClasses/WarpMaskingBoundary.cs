using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// A single masking outline for a calculation grid, stored as 2D points, serialized as part of
    /// WarpCalcGrid.MaskingBoundaries.
    /// </summary>
    [ProtoContract]
    public class WarpMaskingBoundary
    {
        /// <summary>
        /// Gets or sets the collection of points defining the boundary.
        /// </summary>
        [ProtoMember(1)] public WarpXY[]? Boundary { get; set; } = [];
    }
}
