using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// A representation of a mesh content in Warp.  Mesh contents are used to define most complex elements within a scene.  
    /// </summary>
    [ProtoContract]
    public class WarpMesh : IWarpEnginePrimitive
    {
        /// <summary>
        /// List of vertices used to define the mesh geometry.
        /// </summary>
        [ProtoMember(1)]
        public List<WarpXYZ> Vertices { get; set; } = new();
        /// <summary>
        /// List of triangles used to define the mesh geometry.
        /// </summary>
        [ProtoMember(2)]
        public List<WarpTriangle> Triangles { get; set; } = new();
        /// <summary>
        /// Material which will be used to set the material of this instance.
        /// </summary>
        [ProtoMember(3)]
        public long RevitMaterialId { get; set; } = -1;
        /// <summary>
        /// Mesh Normal Distributions into separate set of buffers to have more data representation accuracy.
        /// </summary>
        [ProtoMember(4)]
        public WarpMeshNormalDistributions NormalDistributions;
        /// <summary>
        /// Normals for each vertex of the mesh.
        /// </summary>
        [ProtoMember(5)]
        public List<WarpXYZ> Normals { get; set; } = new();
        /// <summary>
        /// Internal ID for the mesh.  This is used to identify the mesh in the Warp Engine and is deprecated.
        /// </summary>
        [ProtoMember(6)]
        [Obsolete("InternalId is deprecated and will be removed in future versions.")]
        public long? InternalId { get; set; }
        /// <summary>
        /// Material which will be used to set the material of this instance.
        /// </summary>
        [ProtoMember(7)]
        public System.Guid ActiveMaterialID { get; set; } = System.Guid.Empty;
        /// <summary>
        /// Unique identifier for the mesh. This is used to identify the mesh in the Warp Engine and must be unique across all meshes.
        /// </summary>
        [ProtoMember(8)]
        public System.Guid Guid { get; set; } = System.Guid.NewGuid();
        /// <summary>
        /// UV coordinates for texture mapping on the mesh.
        /// </summary>
        [ProtoMember(9)]
        public List<WarpUV> UVs { get; set; } = new();
    }
}
