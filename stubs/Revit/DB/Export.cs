// Stand-in for the CAD host's API (Autodesk.Revit.DB custom export): CustomExporter walks a view's visible
// elements and their geometry (solids' faces as triangle meshes, curves, nested instances) and hands each
// node to an IExportContext, as the host's exporter does; nothing is rendered.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates the host's custom export. CustomExporter.Export calls Start, then for each view
    /// OnViewBegin, and for each non-type element a begin/end pair. Solids' faces are sent as a
    /// material plus a triangle mesh, and nested instances and curves are walked recursively.
    /// OnViewEnd and Finish close the export. A 2D context on a view that is not a View3D gets
    /// OnElementBegin2D/OnElementEnd2D and text and curve calls instead of the 3D element, instance
    /// and light calls.
    /// </summary>
    public enum RenderNodeAction { Proceed, Skip }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    /// <summary>The context of a rendering export: an export context that the exporter also asks for lights and materials.</summary>
    public interface IPhotoRenderContext : IExportContext { }

    public interface IModelExportContext : IExportContext
    {
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        RenderNodeAction OnPoint(PointNode node);
        void OnText(TextNode node);
    }

    public interface IExportContext2D : IExportContext
    {
        RenderNodeAction OnElementBegin2D(ElementNode node);
        void OnElementEnd2D(ElementNode node);
        RenderNodeAction OnFaceEdge2D(FaceEdgeNode node);
        RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node);
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
    }

    public abstract class RenderNode
    {
        public string NodeName { get; set; } = "";
    }

    public class ViewNode : RenderNode
    {
        internal ViewNode(ElementId viewId, View view) { ViewId = viewId; this.view = view; }
        private readonly View view;
        public ElementId ViewId { get; }
        public LevelOfDetail LevelOfDetail { get; set; } = 8;
        public CameraInfo GetCameraInfo() => new();
        public ViewDisplaySketchyLines GetSketchyLines() => null;
    }

    public class LevelOfDetail { private readonly int value; private LevelOfDetail(int v) { value = v; } public static implicit operator LevelOfDetail(int v) => new(v); }
    public class CameraInfo { public bool IsPerspective { get; set; } }
    public class ViewDisplaySketchyLines { }

    public class InstanceNode : RenderNode
    {
        private readonly Transform transform; private readonly ElementId symbolId; private readonly Document document;
        internal InstanceNode(Document document, ElementId symbolId, Transform transform) { this.document = document; this.symbolId = symbolId; this.transform = transform; }
        public Transform GetTransform() => transform;
        public ElementId GetSymbolId() => symbolId;
        public SymbolGeometryId GetSymbolGeometryId() => new(symbolId);
        public Document GetDocument() => document;
    }

    public class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId) { SymbolId = symbolId; }
        public ElementId SymbolId { get; }
        public string AsUniqueIdentifier() => SymbolId.ToString();
    }

    public class LinkNode : RenderNode
    {
        private readonly Document document; private readonly Transform transform; private readonly ElementId symbolId;
        internal LinkNode(Document document, ElementId symbolId, Transform transform) { this.document = document; this.symbolId = symbolId; this.transform = transform; }
        public Document GetDocument() => document;
        public Transform GetTransform() => transform;
        public ElementId GetSymbolId() => symbolId;
        public LinkInstanceId LinkInstanceId => new();
    }

    public class LinkInstanceId { }

    public class FaceNode : RenderNode
    {
        private readonly Face face;
        internal FaceNode(Face face) { this.face = face; }
        public Face GetFace() => face;
    }

    public class MaterialNode : RenderNode
    {
        internal MaterialNode(ElementId materialId, Material material)
        {
            MaterialId = materialId;
            Color = material?.Color ?? new Color(128, 128, 128);
            Transparency = (material?.Transparency ?? 0) / 100.0;
            Smoothness = material?.Smoothness ?? 0;
            Glossiness = material?.Shininess ?? 0;
        }
        public ElementId MaterialId { get; }
        public Color Color { get; }
        public double Transparency { get; }
        public int Smoothness { get; }
        public int Glossiness { get; }
        public bool HasOverriddenAppearance => false;
        /// <summary>
        /// GetAppearance returns an empty Asset and HasOverriddenAppearance is fixed at false,
        /// unlike Revit, where the node carries the material's appearance asset.
        /// </summary>
        public Visual.Asset GetAppearance() => new();
    }

    public class LightNode : RenderNode
    {
        private readonly Transform transform; private readonly ElementId symbolId;
        internal LightNode(ElementId symbolId, Transform transform) { this.symbolId = symbolId; this.transform = transform; }
        public Transform GetTransform() => transform;
        public ElementId GetSymbolId() => symbolId;
    }

    public class RPCNode : RenderNode
    {
        public Transform GetTransform() => Transform.Identity;
        public Visual.Asset GetAsset() => new();
    }

    public class PolymeshTopology
    {
        private readonly List<XYZ> points; private readonly List<PolymeshFacet> facets; private readonly List<XYZ> normals;
        internal PolymeshTopology(Mesh mesh, XYZ normal)
        {
            points = mesh.Vertices.ToList();
            facets = Enumerable.Range(0, mesh.NumTriangles).Select(i => mesh.get_Triangle(i)).Select(t => new PolymeshFacet(t.get_Index(0), t.get_Index(1), t.get_Index(2))).ToList();
            normals = new() { normal };
        }
        public int NumberOfPoints => points.Count;
        public int NumberOfFacets => facets.Count;
        public int NumberOfNormals => normals.Count;
        public int NumberOfUVs => 0;
        /// <summary>
        /// Stub meshes report a single normal and no UVs, so GetNormal returns that one normal for
        /// any index. Revit polymeshes can carry normals at each point or on each facet, together
        /// with UV coordinates.
        /// </summary>
        public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.OnePerFace;
        public IList<XYZ> GetPoints() => points;
        public IList<PolymeshFacet> GetFacets() => facets;
        public IList<XYZ> GetNormals() => normals;
        public IList<UV> GetUVs() => new List<UV>();
        public XYZ GetPoint(int i) => points[i];
        public PolymeshFacet GetFacet(int i) => facets[i];
        public XYZ GetNormal(int i) => normals[Math.Min(i, normals.Count - 1)];
    }

    public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }

    public class PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
        public IList<int> GetVertices() => new List<int> { V1, V2, V3 };
    }

    public class ElementNode : RenderNode
    {
        internal ElementNode(ElementId id, Document document) { ElementId = id; this.document = document; }
        private readonly Document document;
        public ElementId ElementId { get; }
        public Document GetDocument() => document;
    }

    public class LineProperties
    {
        public Color Color { get; set; } = new(0, 0, 0);
        public int Transparency { get; set; }
        public ElementId PatternId { get; set; } = ElementId.InvalidElementId;
        public double LineWidth { get; set; } = 1;
        public ElementId LinePatternId { get; set; } = ElementId.InvalidElementId;
        public int LineWeight { get; set; } = 1;
        public bool Halftone { get; set; }
    }

    public class CurveNode : RenderNode
    {
        private readonly Curve curve;
        internal CurveNode(Curve curve) { this.curve = curve; }
        public Curve GetCurve() => curve;
        public LineProperties LineProperties { get; } = new();
    }

    public class PolylineNode : RenderNode
    {
        private readonly PolyLine polyline;
        internal PolylineNode(PolyLine polyline) { this.polyline = polyline; }
        public PolyLine GetPolyline() => polyline;
        public LineProperties LineProperties { get; } = new();
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> points;
        public static PolyLine Create(IList<XYZ> points) => new(points);
        private PolyLine(IList<XYZ> points) { this.points = points.ToList(); }
        public IList<XYZ> GetCoordinates() => points;
        public int NumberOfCoordinates => points.Count;
        public XYZ GetCoordinate(int i) => points[i];
    }

    public class LineSegment
    {
        internal LineSegment(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
        public XYZ StartPoint { get; }
        public XYZ EndPoint { get; }
        public double LineWidth => 1;
    }

    public class PolylineSegments
    {
        private readonly List<XYZ> points;
        internal PolylineSegments(IList<XYZ> points) { this.points = points.ToList(); }
        public IList<XYZ> GetVertices() => points;
        public double LineWidth => 1;
        public bool IsFilled => false;
        public double StartParameter => 0;
        public double EndParameter => 1;
    }

    public class PointNode : RenderNode
    {
        internal PointNode(XYZ point) { Point = point; }
        public XYZ Point { get; }
        public Color Color { get; } = new(0, 0, 0);
    }

    public enum HorizontalAlignmentStyle { Left, Center, Right }
    public enum VerticalAlignmentStyle { Top, Middle, Bottom }

    public class TextNode : RenderNode
    {
        internal TextNode(TextElement text)
        {
            Text = text.Text; Position = text.Coord;
        }
        public string Text { get; }
        public XYZ Position { get; }
        public XYZ BaseDirection { get; } = XYZ.BasisX;
        public XYZ UpDirection { get; } = XYZ.BasisY;
        public Color Color { get; } = new(0, 0, 0);
        public string FontName { get; } = "Arial";
        /// <summary>
        /// All text styling here is fixed, and only Text and Position come from the element,
        /// whereas Revit fills these from the text's type and formatting.
        /// </summary>
        public double FontHeight { get; } = 3.0 / 32 / 12;
        public double Width { get; } = 0;
        public double Height { get; } = 0;
        public double WidthScale { get; } = 1;
        public double TabSize { get; } = 0;
        public bool IsBold => false;
        public bool IsItalic => false;
        public bool IsUnderlined => false;
        public bool IsTransparent => true;
        public HorizontalAlignmentStyle HorizontalAlignment => HorizontalAlignmentStyle.Left;
        public VerticalAlignmentStyle VerticalAlignment => VerticalAlignmentStyle.Bottom;
    }

    public class FaceEdgeNode : RenderNode
    {
        private readonly Curve curve;
        internal FaceEdgeNode(Curve curve) { this.curve = curve; }
        public Curve GetFaceEdge() => curve;
        public LineProperties LineProperties { get; } = new();
    }

    public class FaceSilhouetteNode : RenderNode
    {
        private readonly Face face;
        internal FaceSilhouetteNode(Face face) { this.face = face; }
        public Face GetFace() => face;
        public LineProperties LineProperties { get; } = new();
    }

    /// <summary>Walks views' elements and geometry and calls the context for each node.</summary>
    public class CustomExporter : IDisposable
    {
        private readonly Document document; private readonly IExportContext context;
        public CustomExporter(Document document, IExportContext context) { this.document = document; this.context = context; }
        /// <summary>
        /// Nothing in this stub reads this flag or ShouldStopOnError: faces and curves are sent
        /// either way. In Revit, IncludeGeometricObjects decides whether such geometric objects are
        /// output.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; }
        public bool Export2DIncludingAnnotationObjects { get; set; }
        public bool Export2DGeometricObjectsIncludingPatternLines { get; set; }
        public bool Export2DForceDisplayStyle { get; set; }
        /// <summary>
        /// Returns true with no check of the machine, unlike Revit, where it reports whether
        /// rendering is available.
        /// </summary>
        public static bool IsRenderingSupported() => true;

        public void Export(View view) => Export(new List<ElementId> { view.Id });

        public void Export(IList<ElementId> viewIds)
        {
            if (!context.Start()) return;
            foreach (var viewId in viewIds)
            {
                if (context.IsCanceled()) break;
                var view = document.GetElement(viewId) as View;
                if (context.OnViewBegin(new ViewNode(viewId, view)) == RenderNodeAction.Skip) continue;
                foreach (var element in new FilteredElementCollector(document, viewId).WhereElementIsNotElementType().ToElements())
                {
                    if (context.IsCanceled()) break;
                    if (element is View || element is Material) continue;
                    if (context is IExportContext2D c2 && view is not View3D)
                    {
                        var node = new ElementNode(element.Id, document);
                        if (c2.OnElementBegin2D(node) == RenderNodeAction.Proceed)
                        {
                            WalkGeometry(element, element.Geometry, view);
                            if (element is TextElement text) c2.OnText(new TextNode(text));
                            if (element is CurveElement ce && ce.GeometryCurve is not null) WalkCurve(ce.GeometryCurve);
                        }
                        c2.OnElementEnd2D(node);
                        continue;
                    }
                    if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                    {
                        if (element is FamilyInstance fi && fi.Category?.BuiltInCategory == BuiltInCategory.OST_LightingFixtures)
                            context.OnLight(new LightNode(fi.GetTypeId(), fi.GetTotalTransform()));
                        if (element is FamilyInstance inst && inst.Symbol is not null)
                        {
                            var n = new InstanceNode(document, inst.Symbol.Id, inst.GetTotalTransform());
                            if (context.OnInstanceBegin(n) == RenderNodeAction.Proceed) WalkGeometry(element, inst.Symbol.Geometry ?? element.Geometry, view);
                            context.OnInstanceEnd(n);
                        }
                        else if (element is RevitLinkInstance link && link.GetLinkDocument() is { } linked)
                        {
                            // For a link this stub calls only OnLinkEnd, without OnLinkBegin and
                            // without walking the linked document's elements. In Revit the
                            // exporter brackets the linked model's content between OnLinkBegin and
                            // OnLinkEnd.
                            var n = new LinkNode(linked, link.GetTypeId(), link.GetTotalTransform());
                            context.OnLinkEnd(n);
                        }
                        else WalkGeometry(element, element.Geometry, view);
                    }
                    context.OnElementEnd(element.Id);
                }
                context.OnViewEnd(viewId);
            }
            context.Finish();
        }

        private void WalkGeometry(Element element, GeometryElement geometry, View view)
        {
            if (geometry is null) return;
            foreach (var g in geometry)
            {
                switch (g)
                {
                    case Solid solid:
                        foreach (var face in solid.FaceList)
                        {
                            var node = new FaceNode(face);
                            if (context.OnFaceBegin(node) == RenderNodeAction.Proceed)
                            {
                                var materialId = face.MaterialElementId;
                                context.OnMaterial(new MaterialNode(materialId, document.GetElement(materialId) as Material));
                                context.OnPolymesh(new PolymeshTopology(face.Triangulate(), face.Normal));
                            }
                            context.OnFaceEnd(node);
                        }
                        break;
                    case Mesh mesh:
                        context.OnMaterial(new MaterialNode(mesh.MaterialElementId, document.GetElement(mesh.MaterialElementId) as Material));
                        context.OnPolymesh(new PolymeshTopology(mesh, XYZ.BasisZ));
                        break;
                    case GeometryInstance gi:
                        var inode = new InstanceNode(document, gi.Symbol?.Id ?? ElementId.InvalidElementId, gi.Transform);
                        if (context.OnInstanceBegin(inode) == RenderNodeAction.Proceed) WalkGeometry(element, gi.SymbolGeometry, view);
                        context.OnInstanceEnd(inode);
                        break;
                    case Curve curve:
                        WalkCurve(curve);
                        break;
                }
            }
        }

        private void WalkCurve(Curve curve)
        {
            switch (context)
            {
                case IExportContext2D c2:
                    if (c2.OnCurve(new CurveNode(curve)) == RenderNodeAction.Proceed) c2.OnLineSegment(new LineSegment(curve.GetEndPoint(0), curve.GetEndPoint(1)));
                    break;
                case IModelExportContext m:
                    if (m.OnCurve(new CurveNode(curve)) == RenderNodeAction.Proceed) m.OnLineSegment(new LineSegment(curve.GetEndPoint(0), curve.GetEndPoint(1)));
                    break;
            }
        }

        /// <summary>
        /// Releases nothing here, whereas Revit's CustomExporter wraps a native object that Dispose
        /// frees.
        /// </summary>
        public void Dispose() { }
    }
}
