/*
 * Holds one Revit document's exported model as a protobuf tree: metadata, element definitions and
 * instances, levels, materials, lighting data, scenes and settings, with linked documents nested
 * as further WarpRevitDocument objects. Serialize and the two Deserialize overloads convert the
 * whole tree to and from protobuf bytes through protobuf-net, so every member with a ProtoMember
 * number travels with it. SymbolIds and SymbolIdsWithNoDefinition read only this document's own
 * Elements and ElementDefinitions, never those inside LinkDocuments.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Represents the root level Warp data for a Revit document.
    /// This class is serialized to send model data to Fact.
    /// </summary>
    [ProtoContract]
    public class WarpRevitDocument
    {
        // Core Metadata
        [ProtoMember(1)]
        public WarpRevitDocumentMetadata Metadata { get; set; } = new WarpRevitDocumentMetadata();

        // Definitions
        [ProtoMember(2)]
        public List<WarpElement> ElementDefinitions { get; set; } = new List<WarpElement>();

        // Instances
        [ProtoMember(3)]
        public List<WarpElement> Elements { get; set; } = new List<WarpElement>();

        /// <summary>
        /// The ProtoMember numbers, not the property names, identify each member in stored bytes,
        /// so changing a number makes earlier serialized data land in the wrong member or be
        /// skipped.
        /// </summary>
        [ProtoMember(4)]
        public List<WarpSpatialElement> SpatialElements { get; set; } = new List<WarpSpatialElement>();

        // Level / Material Info
        [ProtoMember(5)]
        public List<WarpLevel> Levels { get; set; } = new List<WarpLevel>();

        [ProtoMember(6)]
        public List<WarpMaterial> Materials { get; set; } = new List<WarpMaterial>();

        // Link Docs (recursively structured)
        [ProtoMember(7)]
        public List<WarpRevitDocument> LinkDocuments { get; set; } = new List<WarpRevitDocument>();

        // Optional category metadata
        [ProtoMember(8)]
        public List<WarpCategory> Categories { get; set; } = new List<WarpCategory>();

        // Optional ViewPort information
        [ProtoMember(9)]
        public List<WarpView> Views { get; set; } = new List<WarpView>();

        // The currently open view
        [ProtoMember(10)]
        public long CurrentViewId { get; set; } = -1;

        // Extensible Storage data associated with the Revit Document
        [ProtoMember(11)]
        public byte[] RevitExtensibleDataBlob { get; set; } = Array.Empty<byte>();

        [ProtoMember(13)]
        public List<WarpCalcGrid> CalcGrids { get; set; } = new List<WarpCalcGrid>();

        [ProtoMember(14)]
        public List<WarpPhotometricData> PhotometryDefinitions { get; set; } = new List<WarpPhotometricData>();

        [ProtoMember(15)]
        public List<WarpLuminaireDefinition> LuminaireDefinitions { get; set; } = new List<WarpLuminaireDefinition>();

        [ProtoMember(16)]
        public List<WarpLuminaireInstance> LuminaireInstances { get; set; } = new List<WarpLuminaireInstance>();

        [ProtoMember(17)]
        public WarpSettings Settings { get; set; } = new WarpSettings();

        [ProtoMember(18)]
        public List<WarpEngineSpatialElement> EngineSpatialElements { get; set; } = new List<WarpEngineSpatialElement>();

        [ProtoMember(19)]
        public List<WarpLuminaireDefinition> AlternateLuminaireDefinitions { get; set; } = new List<WarpLuminaireDefinition>();

        [ProtoMember(20)]
        public List<WarpArrangement> Arrangements { get; set; } = new List<WarpArrangement>();

        [ProtoMember(21)]
        public List<WarpRegion> Regions { get; set; } = new List<WarpRegion>();

        [ProtoMember(22)] 
        public List<WarpSceneDefinition> SceneDefinitions { get; set; } = new List<WarpSceneDefinition>();

        [ProtoMember(23)]
        public Guid? ActiveScene { get; set; }
        [ProtoMember(24)]
        public Guid? DesignerDocLastUpdate { get; set; }

        [ProtoMember(25)]
        public Dictionary<Guid, WarpCategoryCalcOverride> CategoryCalcOverrides { get; set; } = new Dictionary<Guid, WarpCategoryCalcOverride>();




        /// <summary>
        /// Serializes this WarpRevitDocument instance to a byte array.
        /// </summary>
        /// <returns>A byte array containing the serialized document.</returns>
        public byte[] Serialize()
        {
            // ToArray copies the written bytes out, so the returned array stays valid after the
            // using block disposes the stream.
            using (var stream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(stream, this);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Deserializes a byte array into a WarpRevitDocument instance.
        /// </summary>
        /// <param name="streambuffer">The byte array containing the serialized document.</param>
        /// <returns>The deserialized WarpRevitDocument instance.</returns>
        public static WarpRevitDocument Deserialize(byte[] streambuffer)
        {
            // The stream wraps the caller's array directly, and deserialization reads all of it as
            // one message.
            using (var stream = new MemoryStream(streambuffer))
            {
                return ProtoBuf.Serializer.Deserialize<WarpRevitDocument>(stream);
            }
        }

        /// <summary>
        /// Reads from the stream's current position to its end; the stream is not disposed here, so
        /// the caller keeps ownership.
        /// </summary>
        public static WarpRevitDocument? Deserialize(Stream stream)
        {
            return ProtoBuf.Serializer.Deserialize<WarpRevitDocument>(stream);
        }
        /// <summary>
        /// Returns the distinct symbol ids referenced by geometry instances that match no
        /// ElementDefinitions Id. For example, instances pointing at symbols 5, 7 and 7, with
        /// definitions whose Ids are 5 and 9, give [7].
        /// </summary>
        public List<long> SymbolIdsWithNoDefinition()
        {
            return SymbolIds().Except(ElementDefinitions.Select(e => e.Id)).Distinct().ToList();
        }

        /// <summary>
        /// Gathers the SymbolId of every geometry instance under both Elements and
        /// ElementDefinitions, so definitions that themselves reference other symbols are counted
        /// too.
        /// </summary>
        public List<long> SymbolIds()
        {
            // From instance of ElementDefinitions and Elements instances
            var symbolReferencesFromInstances = Elements
                .SelectMany(element => element.Geometries.Instances)
                .Select(instance => instance.SymbolId);

            var symbolReferencesFromDefinitions = ElementDefinitions
                .SelectMany(element => element.Geometries.Instances)
                .Select(instance => instance.SymbolId);

            // Duplicates are removed, with ids from Elements first in order of first appearance;
            // empty lists give an empty result.
            return symbolReferencesFromInstances.Concat(symbolReferencesFromDefinitions).Distinct().ToList();
        }
    }
}
