/*
 * Defines the protobuf-net message contracts for a command envelope and the calculation, geometry,
 * edge, face, level and category records nested inside it. Each class is a plain property bag, and
 * the serializer identifies every member by its ProtoMember tag number, so the tags alone define
 * the wire layout. Property names and declaration order do not. Every List property is get-only
 * and created at construction, so deserialization appends into an existing list and callers never
 * see a null list. Each list's element count also travels as a separate integer field. Every class
 * keeps an extension slot, so fields with tags it does not declare survive a read followed by a
 * rewrite. CommandMessage and Edge store their alternatives in a discriminated union, so setting
 * one alternative discards whichever was held before.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace SydeRa.Interop
{
    //===============================================================
    // Class: CalcGrid
    //===============================================================
	[ProtoContract()]
    public class CalcGrid : global::ProtoBuf.IExtensible
    {
		/// <summary>
		/// Holds fields read from the wire whose tags this class does not declare, so they are
		/// written back unchanged when the object is serialized again. GetExtensionObject below
		/// creates the store lazily only when createIfMissing is true.
		/// </summary>
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// The Name argument only sets the member's schema name; on the binary wire the field is
		/// identified by tag 1 alone, so renaming the property is harmless but renumbering breaks
		/// existing data.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, Name = "uuid")]
		public Uuid Uuid { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public CalcGridCalcType calculationType { get; set; }

		[global::ProtoBuf.ProtoMember(3, Name = "normal")]
		public ThreeD Normal { get; set; }

		[global::ProtoBuf.ProtoMember(4)]
		public CalcGridBoundaryType boundaryType { get; set; }

		/// <summary>
		/// A separate integer written alongside boundaryVerts; nothing in this class keeps it equal
		/// to the list's Count, so whoever fills the list must set it too.
		/// </summary>
		[global::ProtoBuf.ProtoMember(5)]
		public int numBoundaryVerts { get; set; }

		/// <summary>
		/// Declared before tag 6 but numbered 7; the tag number, not source position, fixes the
		/// field's identity, so moving declarations around does not change the format.
		/// </summary>
		[global::ProtoBuf.ProtoMember(7)]
		public int numCalcPts { get; set; }

		/// <summary>
		/// Get-only with an initializer: the deserializer adds each repeated entry to this existing
		/// list, and a message with no entries leaves it empty rather than null.
		/// </summary>
		[global::ProtoBuf.ProtoMember(6)]
		public List<ThreeD> boundaryVerts { get; } = new List<ThreeD>();

		[global::ProtoBuf.ProtoMember(8)]
		public List<ThreeD> calcPoints { get; } = new List<ThreeD>();
	}

    //===============================================================
    // Class: CalcGridList
    //===============================================================
	[ProtoContract()]
    public class CalcGridList : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Like the other num* fields, an independent value; a reader should not assume it matches
		/// calcGrids.Count without checking.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public int numCalcGrids { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public List<CalcGrid> calcGrids { get; } = new List<CalcGrid>();
	}

    //===============================================================
    // Class: CalcGridResult
    //===============================================================
	[ProtoContract()]
    public class CalcGridResult : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Uses the same Uuid message type as CalcGrid.Uuid, so a result can be matched to its grid
		/// by comparing the two values.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public Uuid calcGridUUID { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public CalcGridCalcType calculationType { get; set; }

		[global::ProtoBuf.ProtoMember(3)]
		public CalcGridCalcSubType calcSubType { get; set; }

		[global::ProtoBuf.ProtoMember(4, Name = "normal")]
		public ThreeD Normal { get; set; }

		[global::ProtoBuf.ProtoMember(5)]
		public int numValues { get; set; }

		/// <summary>
		/// Packed encoding writes all floats as one length-delimited block of 4-byte values; for 3
		/// values that is 12 payload bytes plus one tag and one length byte. Unlike the lists, this
		/// array has no initializer, so it stays null when the message carries no values.
		/// </summary>
		[global::ProtoBuf.ProtoMember(6, Name = "value", IsPacked = true)]
		public float[] Values { get; set; }
	}

    //===============================================================
    // Class: CalcResults
    //===============================================================
	[ProtoContract()]
    public class CalcResults : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Stored independently of calcGridResults; set it when filling the list, since the
		/// serializer does not derive it.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public int numCalcGridResults { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public List<CalcGridResult> calcGridResults { get; } = new List<CalcGridResult>();
	}

    //===============================================================
    // Class: CalculationScenario
    //===============================================================
	[ProtoContract()]
    public class CalculationScenario : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Each of the five members is a separate nested message or value; an unset reference
		/// property stays null and is simply not written.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public CalcMode calcMode { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public LuminaireDefinitionList luminaireDefinitions { get; set; }

		[global::ProtoBuf.ProtoMember(3, Name = "luminaires")]
		public LuminaireList Luminaires { get; set; }

		[global::ProtoBuf.ProtoMember(4)]
		public CalcGridList calcGrids { get; set; }

		[global::ProtoBuf.ProtoMember(5)]
		public SpatialElementList localCalcRegion { get; set; }
	}

    //===============================================================
    // Class: Category
    //===============================================================
	[ProtoContract()]
    public class Category : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// ZigZag maps signed values to unsigned ones before varint encoding (0→0, -1→1, 1→2,
		/// -2→3), so small negative ids take one byte instead of the ten a plain negative varint
		/// needs. Changing DataFormat changes how existing bytes decode.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, Name = "id", DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long Id { get; set; }

		/// <summary>
		/// The DefaultValue attribute and the initializer agree, so a name equal to the default is
		/// not written and a reader that finds no name field keeps the initializer's value.
		/// </summary>
		[global::ProtoBuf.ProtoMember(2, Name = "name")]
		[global::System.ComponentModel.DefaultValue("")]
		public string Name { get; set; } = "";
	}

    //===============================================================
    // Class: CategoryList
    //===============================================================
	[ProtoContract()]
    public class CategoryList : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Count written as its own field beside Categories; nothing here ties the two together.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public int numCategories { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "categories")]
		public List<Category> Categories { get; } = new List<Category>();
	}

    //===============================================================
    // Class: CommandMessage
    //===============================================================
	[ProtoContract()]
    public class CommandMessage : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Lies outside the payload union, so it is written alongside whichever payload alternative
		/// is set.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public int CommandCode { get; set; }

		/// <summary>
		/// One of eight payload alternatives (tags 2 to 9) sharing the single __pbn__messagePayload
		/// field; at most one can be held at a time.
		/// </summary>
		[global::ProtoBuf.ProtoMember(2, Name = "project")]
		public ProjectContainer Project
		{
			// Returns the stored object only when the union's discriminator is tag 2; with any
			// other alternative held, this reads as null.
			get => __pbn__messagePayload.Is(2) ? ((ProjectContainer)__pbn__messagePayload.Object) : default;
			// Assigning replaces the whole union, so setting Project discards any calcScenario,
			// results or other payload held before, even when the assigned value is null.
			set => __pbn__messagePayload = new global::ProtoBuf.DiscriminatedUnion32Object(2, value);
		}
		/// <summary>
		/// protobuf-net consults this method to decide whether to write tag 2, so only the
		/// currently held alternative is emitted.
		/// </summary>
		public bool ShouldSerializeProject() => __pbn__messagePayload.Is(2);
		/// <summary>
		/// Clears the union only if it currently holds tag 2; if another alternative is held, this
		/// call leaves it untouched.
		/// </summary>
		public void ResetProject() => global::ProtoBuf.DiscriminatedUnion32Object.Reset(ref __pbn__messagePayload, 2);

		[global::ProtoBuf.ProtoMember(3)]
		public CalculationScenario calcScenario
		{
			get => __pbn__messagePayload.Is(3) ? ((CalculationScenario)__pbn__messagePayload.Object) : default;
			set => __pbn__messagePayload = new global::ProtoBuf.DiscriminatedUnion32Object(3, value);
		}
		public bool ShouldSerializecalcScenario() => __pbn__messagePayload.Is(3);
		public void ResetcalcScenario() => global::ProtoBuf.DiscriminatedUnion32Object.Reset(ref __pbn__messagePayload, 3);

		[global::ProtoBuf.ProtoMember(4)]
		public CalcResults calcResults
		{
			get => __pbn__messagePayload.Is(4) ? ((CalcResults)__pbn__messagePayload.Object) : default;
			set => __pbn__messagePayload = new global::ProtoBuf.DiscriminatedUnion32Object(4, value);
		}
		public bool ShouldSerializecalcResults() => __pbn__messagePayload.Is(4);
		public void ResetcalcResults() => global::ProtoBuf.DiscriminatedUnion32Object.Reset(ref __pbn__messagePayload, 4);

		/// <summary>
		/// The only non-object alternative: the value sits in the union's 32-bit slot, which
		/// DiscriminatedUnion32Object provides in addition to its object slot.
		/// </summary>
		[global::ProtoBuf.ProtoMember(5)]
		public int commandValue
		{
			// Returns 0 whenever another alternative is held, which is indistinguishable from a
			// stored 0; call ShouldSerializecommandValue to tell the two apart.
			get => __pbn__messagePayload.Is(5) ? ((int)__pbn__messagePayload.Int32) : default;
			set => __pbn__messagePayload = new global::ProtoBuf.DiscriminatedUnion32Object(5, value);
		}
		public bool ShouldSerializecommandValue() => __pbn__messagePayload.Is(5);
		public void ResetcommandValue() => global::ProtoBuf.DiscriminatedUnion32Object.Reset(ref __pbn__messagePayload, 5);

		[global::ProtoBuf.ProtoMember(6)]
		public RenderingOutput renderingOutput
		{
			get => __pbn__messagePayload.Is(6) ? ((RenderingOutput)__pbn__messagePayload.Object) : default;
			set => __pbn__messagePayload = new global::ProtoBuf.DiscriminatedUnion32Object(6, value);
		}
		public bool ShouldSerializerenderingOutput() => __pbn__messagePayload.Is(6);
		public void ResetrenderingOutput() => global::ProtoBuf.DiscriminatedUnion32Object.Reset(ref __pbn__messagePayload, 6);

		[global::ProtoBuf.ProtoMember(7)]
		public MaterialList materialList
		{
			get => __pbn__messagePayload.Is(7) ? ((MaterialList)__pbn__messagePayload.Object) : default;
			set => __pbn__messagePayload = new global::ProtoBuf.DiscriminatedUnion32Object(7, value);
		}
		public bool ShouldSerializematerialList() => __pbn__messagePayload.Is(7);
		public void ResetmaterialList() => global::ProtoBuf.DiscriminatedUnion32Object.Reset(ref __pbn__messagePayload, 7);

		[global::ProtoBuf.ProtoMember(8)]
		public EngineSpatialElementList spatialElements
		{
			get => __pbn__messagePayload.Is(8) ? ((EngineSpatialElementList)__pbn__messagePayload.Object) : default;
			set => __pbn__messagePayload = new global::ProtoBuf.DiscriminatedUnion32Object(8, value);
		}
		public bool ShouldSerializespatialElements() => __pbn__messagePayload.Is(8);
		public void ResetspatialElements() => global::ProtoBuf.DiscriminatedUnion32Object.Reset(ref __pbn__messagePayload, 8);

		[global::ProtoBuf.ProtoMember(9)]
		public SurfaceMapList surfaceMapList
		{
			get => __pbn__messagePayload.Is(9) ? ((SurfaceMapList)__pbn__messagePayload.Object) : default;
			set => __pbn__messagePayload = new global::ProtoBuf.DiscriminatedUnion32Object(9, value);
		}
		public bool ShouldSerializesurfaceMapList() => __pbn__messagePayload.Is(9);
		public void ResetsurfaceMapList() => global::ProtoBuf.DiscriminatedUnion32Object.Reset(ref __pbn__messagePayload, 9);

		/// <summary>
		/// Backing store for all eight payload alternatives; its discriminator records which tag
		/// was set last, and every getter, ShouldSerialize and Reset method above checks it.
		/// </summary>
		private global::ProtoBuf.DiscriminatedUnion32Object __pbn__messagePayload;
	}

    //===============================================================
    // Class: EdgeStartEnd
    //===============================================================
	[ProtoContract()]
    public class EdgeStartEnd : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Both endpoints are nested ThreeD messages; when an endpoint is unset it stays null
		/// rather than defaulting to a zero point.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, Name = "start")]
		public ThreeD Start { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "end")]
		public ThreeD End { get; set; }
	}

    //===============================================================
    // Class: EdgeArc
    //===============================================================
	[ProtoContract()]
    public class EdgeArc : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Reuses the line record for the arc's endpoints, so an arc carries its start and end plus
		/// the center, radius and normal fields that follow.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public EdgeStartEnd startEnd { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "center")]
		public ThreeD Center { get; set; }

		/// <summary>
		/// Written as a 32-bit float; a value of 0 is the default and may be omitted from the wire,
		/// reading back as 0.
		/// </summary>
		[global::ProtoBuf.ProtoMember(3, Name = "radius")]
		public float Radius { get; set; }

		[global::ProtoBuf.ProtoMember(4, Name = "normal")]
		public ThreeD Normal { get; set; }
	}

    //===============================================================
    // Class: EdgeEllipse
    //===============================================================
	[ProtoContract()]
    public class EdgeEllipse : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		[global::ProtoBuf.ProtoMember(1)]
		public EdgeStartEnd startEnd { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "center")]
		public ThreeD Center { get; set; }

		[global::ProtoBuf.ProtoMember(3, Name = "normal")]
		public ThreeD Normal { get; set; }

		[global::ProtoBuf.ProtoMember(4)]
		public ThreeD xDirVector { get; set; }

		[global::ProtoBuf.ProtoMember(5)]
		public ThreeD yDirVector { get; set; }

		/// <summary>
		/// The two radii are independent floats paired with xDirVector and yDirVector; no code here
		/// checks them against each other or against the vectors.
		/// </summary>
		[global::ProtoBuf.ProtoMember(6)]
		public float radiusX { get; set; }

		[global::ProtoBuf.ProtoMember(7)]
		public float radiusY { get; set; }
	}

    //===============================================================
    // Class: Edge
    //===============================================================
	[ProtoContract()]
    public class Edge : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Set independently of the union below; nothing in this class checks that edgeType agrees
		/// with which of edgeTypeLine, edgeTypeArc or edgeTypeEllipse is held.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public EdgeType edgeType { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public bool isBound { get; set; }
		/// <summary>
		/// One of three geometry alternatives (tags 3 to 5) sharing __pbn__edge_types; assigning
		/// any of them discards the other two.
		/// </summary>
		[global::ProtoBuf.ProtoMember(3)]
		public EdgeStartEnd edgeTypeLine
		{
			get => __pbn__edge_types.Is(3) ? ((EdgeStartEnd)__pbn__edge_types.Object) : default;
			set => __pbn__edge_types = new global::ProtoBuf.DiscriminatedUnionObject(3, value);
		}
		public bool ShouldSerializeedgeTypeLine() => __pbn__edge_types.Is(3);
		public void ResetedgeTypeLine() => global::ProtoBuf.DiscriminatedUnionObject.Reset(ref __pbn__edge_types, 3);

		[global::ProtoBuf.ProtoMember(4)]
		public EdgeArc edgeTypeArc
		{
			get => __pbn__edge_types.Is(4) ? ((EdgeArc)__pbn__edge_types.Object) : default;
			set => __pbn__edge_types = new global::ProtoBuf.DiscriminatedUnionObject(4, value);
		}
		public bool ShouldSerializeedgeTypeArc() => __pbn__edge_types.Is(4);
		public void ResetedgeTypeArc() => global::ProtoBuf.DiscriminatedUnionObject.Reset(ref __pbn__edge_types, 4);

		[global::ProtoBuf.ProtoMember(5)]
		public EdgeEllipse edgeTypeEllipse
		{
			get => __pbn__edge_types.Is(5) ? ((EdgeEllipse)__pbn__edge_types.Object) : default;
			set => __pbn__edge_types = new global::ProtoBuf.DiscriminatedUnionObject(5, value);
		}
		public bool ShouldSerializeedgeTypeEllipse() => __pbn__edge_types.Is(5);
		public void ResetedgeTypeEllipse() => global::ProtoBuf.DiscriminatedUnionObject.Reset(ref __pbn__edge_types, 5);

		/// <summary>
		/// Uses DiscriminatedUnionObject, which has only an object slot, because all three
		/// alternatives are message types; the getters return null for any tag not currently held.
		/// </summary>
		private global::ProtoBuf.DiscriminatedUnionObject __pbn__edge_types;
	}

    //===============================================================
    // Class: EdgeLoop
    //===============================================================
	[ProtoContract()]
    public class EdgeLoop : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Independent of Edges.Count; callers must keep the two consistent themselves.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public int numEdges { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "edges")]
		public List<Edge> Edges { get; } = new List<Edge>();
	}

    //===============================================================
    // Class: ElementInstance
    //===============================================================
	[ProtoContract()]
    public class ElementInstance : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Encoded with ZigZag like Element.Id, so both fields carry the same signed long encoding.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long elementDefinitionID { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public TransformationMatrix transformationMatrix { get; set; }
	}

    //===============================================================
    // Class: Element
    //===============================================================
	[ProtoContract()]
    public class Element : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// ZigZag keeps negative ids compact; Element objects appear both in
		/// Geometry.elementDefinitions and in Geometry.Elements with this same layout.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, Name = "id", DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long Id { get; set; }

		[global::ProtoBuf.ProtoMember(2, DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long levelID { get; set; }

		/// <summary>
		/// numSolids, numInstances and numMesh use tags 3, 5 and 7, interleaved with their lists at
		/// tags 4, 6 and 8; each count is written separately from its list.
		/// </summary>
		[global::ProtoBuf.ProtoMember(3)]
		public int numSolids { get; set; }

		[global::ProtoBuf.ProtoMember(5)]
		public int numInstances { get; set; }

		[global::ProtoBuf.ProtoMember(7)]
		public int numMesh { get; set; }

		[global::ProtoBuf.ProtoMember(9)]
		public bool isRoomBounding { get; set; }

		[global::ProtoBuf.ProtoMember(10, DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long categoryID { get; set; }

		/// <summary>
		/// The declared tag, not source order, decides where each list appears in the encoding, so
		/// grouping the lists after the scalars changes nothing on the wire.
		/// </summary>
		[global::ProtoBuf.ProtoMember(4, Name = "solids")]
		public List<Solid> Solids { get; } = new List<Solid>();

		[global::ProtoBuf.ProtoMember(6, Name = "instances")]
		public List<ElementInstance> Instances { get; } = new List<ElementInstance>();

		[global::ProtoBuf.ProtoMember(8, Name = "meshes")]
		public List<Mesh> Meshes { get; } = new List<Mesh>();
	}

    //===============================================================
    // Class: EngineSpatialElement
    //===============================================================
	[ProtoContract()]
    public class EngineSpatialElement : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		[global::ProtoBuf.ProtoMember(1, Name = "id", DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long Id { get; set; }

		[global::ProtoBuf.ProtoMember(2, DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long levelID { get; set; }

		/// <summary>
		/// Two independent flags; a false value is the default and reads back as false when absent.
		/// </summary>
		[global::ProtoBuf.ProtoMember(3)]
		public bool isBaseClosed { get; set; }

		[global::ProtoBuf.ProtoMember(4)]
		public bool isTopClosed { get; set; }

		/// <summary>
		/// A single float height, while Verts holds full 3D points; no code here relates zTop to
		/// the vertices' coordinates.
		/// </summary>
		[global::ProtoBuf.ProtoMember(5)]
		public float zTop { get; set; }

		[global::ProtoBuf.ProtoMember(6)]
		public int numVerts { get; set; }

		/// <summary>
		/// Appended to during deserialization; numVerts above is a separate field and not checked
		/// against this list's Count.
		/// </summary>
		[global::ProtoBuf.ProtoMember(7, Name = "verts")]
		public List<ThreeD> Verts { get; } = new List<ThreeD>();
	}

    //===============================================================
    // Class: EngineSpatialElementList
    //===============================================================
	[ProtoContract()]
    public class EngineSpatialElementList : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		[global::ProtoBuf.ProtoMember(1)]
		public int numSpatialElements { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public List<EngineSpatialElement> engineSpatialElements { get; } = new List<EngineSpatialElement>();
	}

    //===============================================================
    // Class: TriangleIndex
    //===============================================================
	[ProtoContract()]
    public class TriangleIndex : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Plain int32 varints rather than ZigZag, so each non-negative value costs one to five
		/// bytes, while a negative value would take ten.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, Name = "v1")]
		public int V1 { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "v2")]
		public int V2 { get; set; }

		[global::ProtoBuf.ProtoMember(3, Name = "v3")]
		public int V3 { get; set; }
	}

    //===============================================================
    // Class: MeshFace
    //===============================================================
	[ProtoContract()]
    public class MeshFace : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// numVerts and numTriangles sit at tags 1 and 3, with their lists at tags 2 and 4; each
		/// count is written separately from its list.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public int numVerts { get; set; }

		[global::ProtoBuf.ProtoMember(3)]
		public int numTriangles { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "verts")]
		public List<ThreeD> Verts { get; } = new List<ThreeD>();

		[global::ProtoBuf.ProtoMember(4, Name = "triangles")]
		public List<TriangleIndex> Triangles { get; } = new List<TriangleIndex>();
	}

    //===============================================================
    // Class: NonMeshFace
    //===============================================================
	[ProtoContract()]
    public class NonMeshFace : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		[global::ProtoBuf.ProtoMember(1, Name = "normal")]
		public ThreeD Normal { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public int numEdgeLoops { get; set; }

		[global::ProtoBuf.ProtoMember(3)]
		public List<EdgeLoop> edgeLoops { get; } = new List<EdgeLoop>();
	}

    //===============================================================
    // Class: Face
    //===============================================================
	[ProtoContract()]
    public class Face : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// ZigZag-encoded like the other long ids in this file.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long materialID { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public FaceType faceType { get; set; }

		/// <summary>
		/// nonMeshFace and meshFace are two ordinary fields rather than a union, so both may be set
		/// or both null at once; faceType is likewise not checked against them here.
		/// </summary>
		[global::ProtoBuf.ProtoMember(3)]
		public NonMeshFace nonMeshFace { get; set; }

		[global::ProtoBuf.ProtoMember(4)]
		public MeshFace meshFace { get; set; }

		[global::ProtoBuf.ProtoMember(5, DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long internalID { get; set; }
	}

    //===============================================================
    // Class: Extents
    //===============================================================
	[ProtoContract()]
    public class Extents : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Two nested points; either may be null when absent.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, Name = "min")]
		public ThreeD Min { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "max")]
		public ThreeD Max { get; set; }
	}

    //===============================================================
    // Class: Geometry
    //===============================================================
	[ProtoContract()]
    public class Geometry : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// An enum stored as a varint; when the field is absent, reading leaves the enum's zero
		/// value.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, Name = "units")]
		public UnitsOfLength Units { get; set; }

		[global::ProtoBuf.ProtoMember(2)]
		public Extents modelExtents { get; set; }

		[global::ProtoBuf.ProtoMember(3)]
		public int numDefinitions { get; set; }

		[global::ProtoBuf.ProtoMember(5)]
		public int numElements { get; set; }

		/// <summary>
		/// Both this list and Elements hold the same Element type under different tags (4 and 6),
		/// so the tag is what separates them on the wire.
		/// </summary>
		[global::ProtoBuf.ProtoMember(4)]
		public List<Element> elementDefinitions { get; } = new List<Element>();

		[global::ProtoBuf.ProtoMember(6, Name = "elements")]
		public List<Element> Elements { get; } = new List<Element>();
	}

    //===============================================================
    // Class: Level
    //===============================================================
	[ProtoContract()]
    public class Level : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// ZigZag-encoded so a negative level id stays compact; it uses the same encoding as
		/// Element.levelID and EngineSpatialElement.levelID.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1, Name = "id", DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
		public long Id { get; set; }

		/// <summary>
		/// A single float; a value of 0 is the default and may be omitted when written.
		/// </summary>
		[global::ProtoBuf.ProtoMember(2, Name = "elevation")]
		public float Elevation { get; set; }
	}

    //===============================================================
    // Class: LevelList
    //===============================================================
	[ProtoContract()]
    public class LevelList : global::ProtoBuf.IExtensible
    {
		private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Written as its own field and not derived from Levels.Count.
		/// </summary>
		[global::ProtoBuf.ProtoMember(1)]
		public int numLevels { get; set; }

		[global::ProtoBuf.ProtoMember(2, Name = "levels")]
		public List<Level> Levels { get; } = new List<Level>();
	}

}
