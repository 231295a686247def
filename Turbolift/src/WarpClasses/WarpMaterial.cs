using ProtoBuf;
using System.Drawing;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Material class describes materials applied to the mesh content.
    /// One or many materials can be linked for multiple material application. 
    /// </summary>
    [ProtoContract]
    public class WarpMaterial
    {
        /// <summary>
        /// Material Revit ID.
        /// </summary>
        [ProtoMember(1)]
        public long? RevitId { get; set; }
        /// <summary>
        /// Material Name in Revit.
        /// </summary>
        [ProtoMember(2)]
        public string Name { get; set; } = "";
        /// <summary>
        /// Material Class in Revit.
        /// </summary>
        [ProtoMember(3)]
        public string MaterialClass { get; set; } = "";
        /// <summary>
        /// Material Diffuse Color in Revit.
        /// </summary>
        [ProtoMember(4)]
        public WarpColor Color { get; set; } = new WarpColor();
        /// <summary>
        /// Material Transparency in Revit.
        /// </summary>
        [ProtoMember(5)]
        public int Transparency { get; set; } = 0;
        /// <summary>
        /// Material Smoothness in Revit.
        /// </summary>
        [ProtoMember(6)]
        public int Smoothness { get; set; } = 0;
        /// <summary>
        /// Material Shininess in Revit.
        /// </summary>
        [ProtoMember(7)]
        public int Shininess { get; set; } = 0;
        /// <summary>
        /// Material Reflectance in Revit.
        /// </summary>
        [ProtoMember(8)]
        public float? Reflectance { get; set; }
        /// <summary>
        /// Material Transmittance in Revit.
        /// </summary>
        [ProtoMember(9)]
        public float? Transmittance { get; set; }
        /// <summary>
        /// Material Image Preserving in Revit.
        /// </summary>
        [ProtoMember(10)]
        public bool IsImagePreserving { get; set; } = false;
        /// <summary>
        /// Material ID to couple the correct imported entities.
        /// </summary>
        [ProtoMember(11)]
        public System.Guid VisualId { get; set; } = System.Guid.NewGuid();
        /// <summary>
        /// Internal ID to couple the correct imported entities, is deprecated and will be removed in future versions.
        /// </summary>
        [ProtoMember(12)]
        [Obsolete("InternalID is deprecated and will be removed in future versions.")]
        public long? InternalID { get; set; }
        /// <summary>
        /// Material Reflectance in Warp.
        /// </summary>
        [ProtoMember(13)]
        public float? CalculatedReflectance { get; set; }
        /// <summary>
        /// Material Properties
        /// </summary>
        [ProtoMember(14)]
        public List<WarpMaterialParameter> MaterialAssetProperties { get; set; } = new List<WarpMaterialParameter>();

    }
}
