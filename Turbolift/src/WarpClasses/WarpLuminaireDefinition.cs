using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Class for defining light sources for a given Turbolift model.
    /// This class allows any model to be treated a luminaire in a Radiance / Relux environment.
    /// </summary>
    [ProtoContract]
    public class WarpLuminaireDefinition
    {
        [ProtoMember(1)]
        public long ID { get; set; } = -1;
        [ProtoMember(2)]
        public Guid Guid { get; set; }
        /// <summary>
        /// The obsolete members keep their field numbers so older payloads still load; new data
        /// goes into Components.
        /// </summary>
        [Obsolete("Marked as obsolete in 1.0.3, create a new WarpLuminaireComponent instead.")]
        [ProtoMember(3)]
        public IWarpFace[] Faces { get; set; } = Array.Empty<IWarpFace>();
        [Obsolete("Marked as obsolete in 1.0.3, create a new WarpLuminaireComponent instead")]
        [ProtoMember(4)]
        public WarpTransform Transform { get; set; } = new WarpTransform();
        /// <summary>
        /// Field numbers are not in source order; LLF uses number 6 below.
        /// </summary>
        [ProtoMember(5)]
        public List<WarpPhotometryInstance> PhotometryInstances { get; set; } = new List<WarpPhotometryInstance>();
        [Obsolete("Marked as obsolete in 1.0.3, create a new WarpLuminaireComponent instead")]
        [ProtoMember(7)]
        public List<WarpParameterData> LuminaireParameters { get; set; } = new List<WarpParameterData>();
        /// <summary>
        /// Can be used to store custom data in buffer which will be returned when querying this instance.
        /// </summary>
        [ProtoMember(8)]
        public byte[] ExtensibleDataBlob { get; set; } = Array.Empty<byte>();
        [ProtoMember(9)]
        public string Label {  get; set; } = string.Empty;
        [ProtoMember(10)]
        public string Manufacturer {  get; set; } = string.Empty;

        [ProtoMember(11)]
        public string Description { get; set; } = string.Empty;

        [ProtoMember(12)]
        public string Catalog { get; set; } = string.Empty;

        [ProtoMember(13)]
        public string WebsiteURL { get; set; } = string.Empty;

        [ProtoMember(14)]
        public string SpecSheetPath { get; set; } = string.Empty;

        [ProtoMember(15)]
        public string ProductImage { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 0, unlike nothing else here being validated; set it explicitly when a light
        /// loss factor applies.
        /// </summary>
        [ProtoMember(6)]
        public float LLF { get; set; } = 0;

        [Obsolete("Marked as obsolete in 1.0.3, create a new WarpLuminaireComponent instead")]
        /// <summary>
        /// Faces for WarpLuminaireDefinition which are specifically used to specify the "true" light source of a given <br/>
        /// Revit Adaptive In-place component.
        /// </summary>
        [ProtoMember(16)]
        public List<IWarpFace> RevitLightSource = new List<IWarpFace>();
        /// <summary>
        /// Gets or sets the collection of Warp luminaire components associated with this luminaire.
        /// </summary>
        [ProtoMember(17)]
        public List<WarpLuminaireComponent> Components { get; set; } = new List<WarpLuminaireComponent>();

        /// <summary>
        /// Also a field; empty string is the default when no host type is given.
        /// </summary>
        [ProtoMember(18)]
        public string HostType = string.Empty;
        /// <summary>
        /// Gets or sets a list of GUIDs that identify alternative luminaire definitions. Only exposed when building/reading IPM files.
        /// </summary>
        [ProtoMember(19)]
        public List<Guid> AlternateDefinitions { get; set; } = new List<Guid>();
        /// <summary>
        /// The warp geometry which contains the Luminaire Revit Light Sources.
        /// </summary>
        [ProtoMember(20)]
        public WarpGeometries RevitLightSourceGeometry { get; set; } = new WarpGeometries();
    }
}
