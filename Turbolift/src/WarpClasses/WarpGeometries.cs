using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Geometry buckets for one element. The lists allow null entries, so consumers must skip
    /// nulls.
    /// </summary>
    [ProtoContract]
    public class WarpGeometries
    {
        /// <summary>
        /// Gets or sets the collection of solid objects.
        /// </summary>
        [ProtoMember(1)] public List<WarpSolid?> Solids { get; set; } = [];

        /// <summary>
        /// Gets or sets the collection of meshes.
        /// </summary>
        [ProtoMember(2)] public List<WarpMesh?> Meshes { get; set; } = [];

        /// <summary>
        /// Gets or sets the collection of mesh or solid instances.
        /// </summary>
        [ProtoMember(3)] public List<WarpInstance?> Instances { get; set; } = [];

        /// <summary>
        /// Gets or sets the collection of curves representing the geometry.
        /// </summary>
        [ProtoMember(4)] public List<IWarpCurve?> Curves { get; set; } = [];

        /// <summary>
        /// Merges the contents of the specified warp geometry instance into the current geometry set.
        /// </summary>
        /// <remarks>Only the meshes, instances, and solids from the specified object are merged; other
        /// properties are not affected.</remarks>
        /// <param name="warpGeometry">The warp geometry instance whose meshes, instances, and solids will be added to the current geometry set.
        /// Cannot be null.</param>
        public void Combine(WarpGeometries warpGeometry)
        {
            // The entries are appended by reference, not cloned, so both geometry sets share the
            // same objects afterwards. Curves are not merged. Passing the same instance as both
            // source and target doubles each list.
            Meshes.AddRange(warpGeometry.Meshes);
            Instances.AddRange(warpGeometry.Instances);
            Solids.AddRange(warpGeometry.Solids);
        }
    }
}
