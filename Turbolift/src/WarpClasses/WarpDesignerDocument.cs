using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Root of the saved file. Serialize and Deserialize round-trip the whole object graph through
    /// protobuf-net.
    /// </summary>
    [ProtoContract]
    public class WarpDesignerDocument
    {
        /// <summary>
        /// Gets or sets the version of the warp operation.
        /// </summary>
        [ProtoMember(1)] public string Version { get; private set; } = CurrentVersion;
        
        /// <summary>
        /// Gets or sets the collection of photometry definitions.
        /// </summary>
        [ProtoMember(2)] public List<WarpPhotometricData> PhotometryDefinitions { get; set; } = [];
        
        /// <summary>
        /// Gets or sets the collection of luminaire definitions.
        /// </summary>
        [ProtoMember(8)] public List<WarpLuminaireDefinition> LuminaireDefinitions { get; set; } = [];

        /// <summary>
        /// Gets or sets the collection of alternate luminaire definitions.
        /// </summary>
        [ProtoMember(10)] public List<WarpLuminaireDefinition> AlternateLuminaireDefinitions { get; set; } = [];

        /// <summary>
        /// Gets or sets the collection of arrangements.
        /// </summary>
        [ProtoMember(11)] public List<WarpArrangement> Arrangements { get; set; } = [];

        /// <summary>
        /// Gets or sets the collection of luminaire instances.
        /// </summary>
        [ProtoMember(3)] public List<WarpLuminaireInstance> LuminaireInstances { get; set; } = [];

        /// <summary>
        /// Gets or sets the collection of calculation grids.
        /// </summary>
        [ProtoMember(4)] public List<WarpCalcGrid> CalcGrids { get; set; } = [];

        /// <summary>
        /// Gets a blob of extensible data.
        /// </summary>
        [ProtoMember(5)] public byte[] ExtensibleDataBlob { get; set; } = [];

        /// <summary>
        /// Gets the collection of materials in the current model.
        /// </summary>
        [ProtoMember(6)] public List<WarpMaterial> Materials { get; set; } = new();

        /// <summary>
        /// Gets the collection of regions defined within the warp region.
        /// </summary>
        [ProtoMember(12)] public List<WarpRegion> Regions { get; set; } = new();

        /// <summary>
        /// Gets or sets the collection of schedules mapped by key and value.
        /// </summary>
        [ProtoMember(14)] public Dictionary<string, string> Schedules { get; set; } = new();

        /// <summary>
        /// Gets the collection of 3D faces contained within the 3D solid.
        /// </summary>
        [ProtoMember(7)] public List<IWarpFace> Faces { get; set; } = [];

        /// <summary>
        /// Gets the collection of warp scenes.
        /// </summary>
        [ProtoMember(16)] public List<WarpSceneDefinition> SceneDefinitions { get; set; } = new();

        /// <summary>
        /// Gets or sets a legacy dictionary, for deserialization only, not to be used by other code.
        /// </summary>
        [ProtoMember(13)][Obsolete("SurfaceMaterialChanges is deprecated and will be removed in future versions.")] public Dictionary<long, Guid> SurfaceMaterialChanges_OLDFORMAT { get; set; } = new();
        
        /// <summary>
        /// Gets the dictionary representation of surface material changes, mapping from material GUID to surface GUID.
        /// </summary>
        [ProtoMember(18)] public Dictionary<Guid, Guid> SurfaceMaterialChanges { get; set; } = new();

        /// <summary>
        /// Gets or sets the collection of warp settings.
        /// </summary>
        [ProtoMember(9)] public WarpSettings Settings { get; set; } = new();

        /// <summary>
        /// Gets or sets a dictionary that maps each API category GUID to its corresponding override settings for warping calculations.
        /// </summary>
        [ProtoMember(15)] public Dictionary<Guid, WarpCategoryCalcOverride> CategoryCalcOverrides { get; set; } = [];

        /// <summary>
        /// Gets or sets the guid of the active scene.
        /// </summary>
        [ProtoMember(17)] public Guid? ActiveScene { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        [ProtoMember(19)] public Guid ID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Version starts as this constant unless protobuf overwrites it with the value read from
        /// the stream.
        /// </summary>
        public const string CurrentVersion = "3.1.0";
        /// <summary>
        /// Writes the whole document to a new byte array. ToArray copies only the written length,
        /// not the full stream buffer capacity.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] bytes;
            using (MemoryStream stream = new())
            {
                Serializer.Serialize(stream, this);
                bytes = stream.ToArray();
            }
            return bytes;
        }
        
        /// <summary>
        /// Reads a document from bytes produced by Serialize. Fields missing from older data keep
        /// their initializer defaults, and unknown fields are skipped by protobuf-net. Throws
        /// ArgumentNullException on a null buffer, because MemoryStream requires a non-null array.
        /// </summary>
        public static WarpDesignerDocument Deserialize(byte[] streambuffer)
        {
            WarpDesignerDocument document;
            using (MemoryStream stream = new(streambuffer))
            {
                document = Serializer.Deserialize<WarpDesignerDocument>(stream);
            }
            return document;
        }
        
    }
}
