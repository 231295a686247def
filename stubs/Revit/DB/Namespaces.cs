// Stand-in for the CAD host's API: the smaller namespaces of Autodesk.Revit.DB (Architecture, Mechanical,
// Lighting, Visual, Analysis, Electrical, Plumbing) and Autodesk.Revit.Exceptions. Analysis results are kept
// per view by their SpatialFieldManager, so that what an import displays can be read back.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double UnboundedHeight { get; set; } = 10;
        public double Volume { get; set; }
        public double BaseOffset { get; set; }
        public double LimitOffset { get; set; }
        public Level UpperLimit { get; set; }
        /// <summary>
        /// The point is tested only against the axis-aligned BoundingBox, so a point in a corner of
        /// the box outside an L-shaped room still counts as inside, and a room without a box gives
        /// false; Revit tests the point against the room's own volume.
        /// </summary>
        public bool IsPointInRoom(XYZ point)
        {
            var box = BoundingBox;
            return box is not null && point.X >= box.Min.X && point.X <= box.Max.X && point.Y >= box.Min.Y && point.Y <= box.Max.Y && point.Z >= box.Min.Z && point.Z <= box.Max.Z;
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        public double UnboundedHeight { get; set; } = 10;
        /// <summary>
        /// Only X and Y are compared against the bounding box, so a point far above or below the
        /// space still counts as inside; Revit tests the point in three dimensions against the
        /// space's volume.
        /// </summary>
        public bool IsPointInSpace(XYZ point) => BoundingBox is { } b && point.X >= b.Min.X && point.X <= b.Max.X && point.Y >= b.Min.Y && point.Y <= b.Max.Y;
    }
}

namespace Autodesk.Revit.DB.Lighting
{
    public enum LightDistributionStyle { Spherical, Hemispherical, Spot, PhotometricWeb }
    public enum LightShapeStyle { Point, Line, Rectangle, Circle }

    /// <summary>The light source settings of a lighting fixture family.</summary>
    public class LightFamily
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, LightFamily> Families = new();
        public static LightFamily GetLightFamily(Document document) => Families.GetValue(document, _ => new LightFamily());
        public LightDistributionStyle GetLightDistributionStyle() => distribution;
        public void SetLightDistributionStyle(LightDistributionStyle style) => distribution = style;
        private LightDistributionStyle distribution = LightDistributionStyle.Spherical;
        public LightShapeStyle GetLightShapeStyle() => shape;
        public void SetLightShapeStyle(LightShapeStyle style) => shape = style;
        private LightShapeStyle shape = LightShapeStyle.Point;
        /// <summary>
        /// This stub always reports one light type, unlike Revit, where the count follows the types
        /// defined in the lighting fixture family.
        /// </summary>
        public int GetNumberOfLightTypes() => 1;
        /// <summary>
        /// The index is ignored and "Default" comes back for every index; Revit returns the name of
        /// the light type at that index.
        /// </summary>
        public string GetLightTypeName(int index) => "Default";
        public string PhotometricWebFile { get; set; }
        public LightDistribution GetLightDistribution(int index) => new();
        private readonly LightType lightType = new();
        /// <summary>
        /// Every index gives the same shared LightType, so a shape set through one index shows up
        /// at all the others; in Revit each index stands for its own light type.
        /// </summary>
        public LightType GetLightType(int index) => lightType;
    }

    /// <summary>One light type of a lighting family: its shape.</summary>
    public class LightType
    {
        public LightShape GetLightShape() => shape;
        public void SetLightShape(LightShape value) => shape = value;
        private LightShape shape = new PointLightShape();
    }

    public abstract class LightShape { }
    public class PointLightShape : LightShape { }
    public class LineLightShape : LightShape { public double EmitLength { get; set; } }
    public class RectLightShape : LightShape { public double EmitLength { get; set; } public double EmitWidth { get; set; } }
    public class CircleLightShape : LightShape { public double EmitDiameter { get; set; } }

    public class LightDistribution { }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetPropertyType { Unknown, Boolean, Enumeration, Integer, Float, Double1, Double2, Double3, Double4, Double44, String, Time, Distance, Asset, Reference, Longlong, ULonglong, List, Properties }

    public class AssetProperty
    {
        private readonly List<AssetProperty> connected = new();
        public AssetProperty(string name, AssetPropertyType type, object value = null) { Name = name; Type = type; Value = value; }
        public string Name { get; }
        public AssetPropertyType Type { get; }
        public object Value { get; }
        public bool IsReadOnly => true;
        public int NumberOfConnectedProperties => connected.Count;
        public IList<AssetProperty> GetAllConnectedProperties() => connected.ToList();
        public AssetProperty GetConnectedProperty(int index) => connected[index];
        public void AddConnectedAsset(AssetProperty property) => connected.Add(property);
        /// <summary>
        /// The type argument is ignored and typeof(AssetProperty) is always returned; Revit returns
        /// the specific property class for the given kind, such as AssetPropertyString for String.
        /// </summary>
        public static Type GetTypeName(AssetPropertyType type) => typeof(AssetProperty);
    }

    public class AssetPropertyString : AssetProperty { public AssetPropertyString(string name, string value) : base(name, AssetPropertyType.String, value) { } public new string Value => (string)base.Value; }
    public class AssetPropertyBoolean : AssetProperty { public AssetPropertyBoolean(string name, bool value) : base(name, AssetPropertyType.Boolean, value) { } public new bool Value => (bool)base.Value; }
    public class AssetPropertyInteger : AssetProperty { public AssetPropertyInteger(string name, int value) : base(name, AssetPropertyType.Integer, value) { } public new int Value => (int)base.Value; }
    public class AssetPropertyEnum : AssetProperty { public AssetPropertyEnum(string name, int value) : base(name, AssetPropertyType.Enumeration, value) { } public new int Value => (int)base.Value; }
    public class AssetPropertyFloat : AssetProperty { public AssetPropertyFloat(string name, float value) : base(name, AssetPropertyType.Float, value) { } public new float Value => (float)base.Value; }
    public class AssetPropertyDouble : AssetProperty { public AssetPropertyDouble(string name, double value) : base(name, AssetPropertyType.Double1, value) { } public new double Value => (double)base.Value; }
    public class AssetPropertyDistance : AssetProperty { public AssetPropertyDistance(string name, double value) : base(name, AssetPropertyType.Distance, value) { } public new double Value => (double)base.Value; }
    public class AssetPropertyDoubleArray3d : AssetProperty { public AssetPropertyDoubleArray3d(string name, XYZ value) : base(name, AssetPropertyType.Double3, value) { } public XYZ GetValueAsXYZ() => (XYZ)Value; }
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        public AssetPropertyDoubleArray4d(string name, IList<double> value) : base(name, AssetPropertyType.Double4, value) { }
        public IList<double> GetValueAsDoubles() => (IList<double>)Value;
        public Color GetValueAsColor() { var d = GetValueAsDoubles(); return new Color((byte)(d[0] * 255), (byte)(d[1] * 255), (byte)(d[2] * 255)); }
    }

    /// <summary>A rendering asset: a named list of properties.</summary>
    public class Asset : AssetProperty
    {
        private readonly List<AssetProperty> properties = new();
        public Asset() : base("", AssetPropertyType.Asset) { }
        public Asset(string name) : base(name, AssetPropertyType.Asset) { }
        public int Size => properties.Count;
        public AssetProperty Get(int index) => properties[index];
        public AssetProperty this[int index] => properties[index];
        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);
        public void Add(AssetProperty property) => properties.Add(property);
        public string LibraryName { get; set; } = "";
        public string Title { get; set; } = "";
        public AssetType AssetType { get; set; } = AssetType.Appearance;
    }

    public enum AssetType { Appearance, Structural, Thermal, Content }
}

namespace Autodesk.Revit.DB.Analysis
{
    public enum AnalysisDisplayStyleColorSettingsType { GradientColor, SolidColorRanges }
    public enum AnalysisDisplayStyleMarkerType { Square, Triangle, Circle }
    public enum AnalysisDisplayStyleMarkerTextLabelType { ShowAll, ShowTextOnHover, ShowNone }

    public class AnalysisResultSchema
    {
        public AnalysisResultSchema(string name, string description) { Name = name; Description = description; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsVisible { get; set; } = true;
        public ElementId AnalysisDisplayStyleId { get; set; } = ElementId.InvalidElementId;
        public IList<string> UnitNames { get; private set; } = new List<string>();
        public IList<double> UnitMultipliers { get; private set; } = new List<double>();
        public void SetUnits(IList<string> names, IList<double> multipliers) { UnitNames = names.ToList(); UnitMultipliers = multipliers.ToList(); }
        public int CurrentUnits { get; set; }
    }

    public class AnalysisDisplayColoredSurfaceSettings
    {
        public int Transparency { get; set; }
        public bool ShowContourLines { get; set; }
        public bool ShowGridLines { get; set; }
        public ElementId GridLineColor { get; set; }
    }

    public class AnalysisDisplayColorEntry
    {
        public AnalysisDisplayColorEntry(Color color) { Color = color; }
        public AnalysisDisplayColorEntry(Color color, double value) { Color = color; Value = value; }
        public Color Color { get; }
        public double Value { get; }
    }

    public class AnalysisDisplayColorSettings
    {
        private List<AnalysisDisplayColorEntry> intermediate = new();
        public AnalysisDisplayStyleColorSettingsType ColorSettingsType { get; set; }
        public Color MinColor { get; set; } = new(0, 0, 0);
        public Color MaxColor { get; set; } = new(0, 0, 0);
        public void SetIntermediateColors(IList<AnalysisDisplayColorEntry> colors) => intermediate = colors.ToList();
        public IList<AnalysisDisplayColorEntry> GetIntermediateColors() => intermediate.ToList();
    }

    public class AnalysisDisplayMarkersAndTextSettings
    {
        public AnalysisDisplayStyleMarkerType MarkerType { get; set; }
        public double MarkerSize { get; set; }
        public AnalysisDisplayStyleMarkerTextLabelType TextLabelType { get; set; }
        public ElementId TextTypeId { get; set; } = ElementId.InvalidElementId;
        public double Rounding { get; set; }
    }

    public class AnalysisDisplayLegendSettings
    {
        public bool ShowDataName { get; set; } = true;
        public bool ShowDataDescription { get; set; } = true;
        public bool ShowLegend { get; set; } = true;
        public bool ShowUnits { get; set; } = true;
        public ElementId TextTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId HeadingTextTypeId { get; set; } = ElementId.InvalidElementId;
        public int NumberOfSteps { get; set; } = 10;
        public double Rounding { get; set; }
    }

    public class AnalysisDisplayStyle : Element
    {
        public AnalysisDisplayColoredSurfaceSettings ColoredSurfaceSettings { get; private set; }
        public AnalysisDisplayMarkersAndTextSettings MarkersAndTextSettings { get; private set; }
        public AnalysisDisplayColorSettings ColorSettings { get; private set; }
        public AnalysisDisplayLegendSettings LegendSettings { get; private set; }
        public AnalysisDisplayColoredSurfaceSettings GetColoredSurfaceSettings() => ColoredSurfaceSettings;
        public void SetColoredSurfaceSettings(AnalysisDisplayColoredSurfaceSettings s) => ColoredSurfaceSettings = s;
        public AnalysisDisplayMarkersAndTextSettings GetMarkersAndTextSettings() => MarkersAndTextSettings;
        public void SetMarkersAndTextSettings(AnalysisDisplayMarkersAndTextSettings s) => MarkersAndTextSettings = s;
        public AnalysisDisplayColorSettings GetColorSettings() => ColorSettings;
        public void SetColorSettings(AnalysisDisplayColorSettings s) => ColorSettings = s;
        public AnalysisDisplayLegendSettings GetLegendSettings() => LegendSettings;
        public void SetLegendSettings(AnalysisDisplayLegendSettings s) => LegendSettings = s;

        public static bool IsNameUnique(Document document, string name, AnalysisDisplayStyle exclude = null) => !document.Elements.OfType<AnalysisDisplayStyle>().Any(s => s.Name == name && s != exclude);
        public static AnalysisDisplayStyle CreateAnalysisDisplayStyle(Document document, string name, AnalysisDisplayColoredSurfaceSettings surface, AnalysisDisplayColorSettings color, AnalysisDisplayLegendSettings legend)
            => Add(document, new AnalysisDisplayStyle { Name = name, ColoredSurfaceSettings = surface, ColorSettings = color, LegendSettings = legend });
        public static AnalysisDisplayStyle CreateAnalysisDisplayStyle(Document document, string name, AnalysisDisplayMarkersAndTextSettings markers, AnalysisDisplayColorSettings color, AnalysisDisplayLegendSettings legend)
            => Add(document, new AnalysisDisplayStyle { Name = name, MarkersAndTextSettings = markers, ColorSettings = color, LegendSettings = legend });
        private static AnalysisDisplayStyle Add(Document document, AnalysisDisplayStyle style)
        {
            document.CheckModifiable();
            if (!IsNameUnique(document, style.Name)) throw new Exceptions.ArgumentException("The name is already in use for an analysis display style.");
            return document.AddElement(style);
        }
    }

    public abstract class FieldDomainPoints { public abstract int Count { get; } }
    public class FieldDomainPointsByXYZ : FieldDomainPoints { public FieldDomainPointsByXYZ(IList<XYZ> points) { Points = points.ToList(); } public IList<XYZ> Points { get; } public override int Count => Points.Count; }
    public class FieldDomainPointsByUV : FieldDomainPoints { public FieldDomainPointsByUV(IList<UV> points) { Points = points.ToList(); } public IList<UV> Points { get; } public override int Count => Points.Count; }

    public class ValueAtPoint
    {
        public ValueAtPoint(IList<double> values) { ListOfValues = values.ToList(); }
        public IList<double> ListOfValues { get; set; }
        public IList<double> GetValues() => ListOfValues;
    }

    public class FieldValues
    {
        public FieldValues(IList<ValueAtPoint> values) { Values = values.ToList(); }
        public IList<ValueAtPoint> Values { get; }
    }

    /// <summary>A registered result's primitives: points and values.</summary>
    public class SpatialFieldPrimitive
    {
        public int ResultIndex { get; internal set; } = -1;
        public FieldDomainPoints Points { get; internal set; }
        public FieldValues Values { get; internal set; }
        public Reference Reference { get; internal set; }
    }

    /// <summary>The analysis results shown in one view: registered result schemas and their primitives.</summary>
    public class SpatialFieldManager : Element
    {
        private readonly List<AnalysisResultSchema> results = new();
        private readonly Dictionary<int, SpatialFieldPrimitive> primitives = new();
        private int nextPrimitive;
        public int NumberOfMeasurements { get; private set; } = 1;
        public bool LegendShowConfigurationName { get; set; } = true;
        public bool LegendShowDescription { get; set; } = true;
        public IList<AnalysisResultSchema> Results => results;
        public IReadOnlyDictionary<int, SpatialFieldPrimitive> Primitives => primitives;

        public static SpatialFieldManager GetSpatialFieldManager(View view) => view?.Document?.Elements.OfType<SpatialFieldManager>().FirstOrDefault(m => m.OwnerViewId == view.Id);
        public static SpatialFieldManager CreateSpatialFieldManager(View view, int numberOfMeasurements)
        {
            if (GetSpatialFieldManager(view) is not null) throw new Exceptions.ArgumentException("The view already has a spatial field manager.");
            view.Document.openTransactions++;
            try { return view.Document.AddElement(new SpatialFieldManager { OwnerViewId = view.Id, NumberOfMeasurements = numberOfMeasurements }); }
            finally { view.Document.openTransactions--; }
        }
        public int RegisterResult(AnalysisResultSchema schema)
        {
            if (results.Any(r => r.Name == schema.Name)) throw new Exceptions.ArgumentException("The result schema name is already registered.");
            results.Add(schema); return results.Count - 1;
        }
        public IList<int> GetRegisteredResults() => Enumerable.Range(0, results.Count).ToList();
        public AnalysisResultSchema GetResultSchema(int index) => results[index];
        public void SetResultSchema(int index, AnalysisResultSchema schema) => results[index] = schema;
        public int AddSpatialFieldPrimitive() { primitives[nextPrimitive] = new SpatialFieldPrimitive(); return nextPrimitive++; }
        public int AddSpatialFieldPrimitive(Reference reference) { primitives[nextPrimitive] = new SpatialFieldPrimitive { Reference = reference }; return nextPrimitive++; }
        /// <summary>
        /// The transform is ignored, and only the face's reference is kept, with null when the face
        /// is null; Revit uses the transform to place the face's results.
        /// </summary>
        public int AddSpatialFieldPrimitive(Face face, Transform transform) { primitives[nextPrimitive] = new SpatialFieldPrimitive { Reference = face?.Reference }; return nextPrimitive++; }
        public void UpdateSpatialFieldPrimitive(int index, FieldDomainPoints points, FieldValues values, int resultIndex)
        {
            if (!primitives.TryGetValue(index, out var p)) throw new Exceptions.ArgumentException("No primitive has this index.");
            if (points.Count != values.Values.Count) throw new Exceptions.ArgumentException("The number of points and values differ.");
            p.Points = points; p.Values = values; p.ResultIndex = resultIndex;
        }
        public void RemoveSpatialFieldPrimitive(int index) => primitives.Remove(index);
        public void Clear() { results.Clear(); primitives.Clear(); }
    }
}

namespace Autodesk.Revit.DB.Electrical { public class ElectricalSystem : Element { } }
namespace Autodesk.Revit.DB.Plumbing { public class Pipe : Element { } }

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
        public ApplicationException(string message, Exception inner) : base(message, inner) { }
        public string FunctionId => TargetSite?.Name ?? "";
    }
    public class ArgumentException : ApplicationException { public ArgumentException() { } public ArgumentException(string message) : base(message) { } public string ParamName { get; set; } }
    public class ArgumentNullException : ArgumentException { public ArgumentNullException(string paramName) : base($"The input argument \"{paramName}\" of function is null.") { ParamName = paramName; } }
    public class ArgumentOutOfRangeException : ArgumentException { public ArgumentOutOfRangeException(string message) : base(message) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string message) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException() { } public InvalidOperationException(string message) : base(message) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string message) : base(message) { } }
    public class ModificationForbiddenException : InvalidOperationException { public ModificationForbiddenException(string message) : base(message) { } }
    public class InvalidObjectException : InvalidOperationException { public InvalidObjectException(string message) : base(message) { } }
    public class ForbiddenForDynamicUpdateException : InvalidOperationException { public ForbiddenForDynamicUpdateException(string message) : base(message) { } }
    public class ExternalApplicationException : ApplicationException { public ExternalApplicationException(string message) : base(message) { } public ExternalApplicationException(string message, Exception inner) : base(message, inner) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message) : base(message) { } }
    public class FileNotFoundException : ApplicationException { public FileNotFoundException(string message) : base(message) { } }
}
