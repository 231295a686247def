// Stand-in for the CAD host's API (Autodesk.Revit.DB): points, transforms, boxes, curves and the geometry tree.
// Plain vector arithmetic; geometry objects hold what they were made from.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new(0, 0, 0);
        public static readonly XYZ BasisX = new(1, 0, 0);
        public static readonly XYZ BasisY = new(0, 1, 0);
        public static readonly XYZ BasisZ = new(0, 0, 1);
        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i switch { 0 => X, 1 => Y, _ => Z };
        public XYZ Add(XYZ o) => new(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new(X / f, Y / f, Z / f);
        public XYZ Negate() => new(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public XYZ Normalize() { var l = GetLength(); return l == 0 ? Zero : Divide(l); }
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
        public double AngleTo(XYZ o) { var d = Normalize().DotProduct(o.Normalize()); return Math.Acos(Math.Clamp(d, -1, 1)); }
        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);
        public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Distance { get; set; }
        public double Parameter { get; set; }
    }

    public class UV
    {
        public static readonly UV Zero = new(0, 0);
        public UV() : this(0, 0) { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        private Transform() { }
        public static Transform Identity => new() { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };
        public static Transform CreateTranslation(XYZ v) { var t = Identity; t.Origin = v; return t; }
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            var a = axis.Normalize(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            XYZ Rot(XYZ v) => v * c + a.CrossProduct(v) * s + a * (a.DotProduct(v) * t);
            var r = new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ), Origin = XYZ.Zero };
            r.Origin = point - r.OfVector(point);
            return r;
        }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public double Scale => BasisX.GetLength();
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Multiply(Transform right) => new()
        {
            BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ), Origin = OfPoint(right.Origin),
        };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        public Transform Inverse
        {
            get
            {
                // Orthogonal bases (as the host's instance transforms are): the inverse is the transpose over the squared scale.
                double s2 = BasisX.DotProduct(BasisX);
                var ix = new XYZ(BasisX.X, BasisY.X, BasisZ.X) / s2;
                var iy = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y) / s2;
                var iz = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z) / s2;
                var inv = new Transform { BasisX = ix, BasisY = iy, BasisZ = iz, Origin = XYZ.Zero };
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
        public bool AlmostEqual(Transform o) => Origin.IsAlmostEqualTo(o.Origin) && BasisX.IsAlmostEqualTo(o.BasisX) && BasisY.IsAlmostEqualTo(o.BasisY) && BasisZ.IsAlmostEqualTo(o.BasisZ);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        public bool get_MinEnabled(int dimension) => true;
        public bool get_MaxEnabled(int dimension) => true;
        public bool IsSet => true;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public bool Contains(XYZ p, double tolerance) =>
            p.X >= MinimumPoint.X - tolerance && p.X <= MaximumPoint.X + tolerance &&
            p.Y >= MinimumPoint.Y - tolerance && p.Y <= MaximumPoint.Y + tolerance &&
            p.Z >= MinimumPoint.Z - tolerance && p.Z <= MaximumPoint.Z + tolerance;
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public Visibility Visibility { get; set; } = Visibility.Visible;
        public bool IsElementGeometry => true;
        public int Id { get; set; }
    }

    public enum Visibility { Invisible, Visible, VisibilityMask }

    public abstract class Curve : GeometryObject
    {
        public bool IsBound { get; protected set; } = true;
        public bool IsClosed => !IsBound;
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public abstract XYZ GetEndPoint(int index);
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        public abstract Curve CreateTransformed(Transform transform);
        public Curve Clone() => CreateTransformed(Transform.Identity);
        public Reference Reference { get; set; }
    }

    public class Line : Curve
    {
        private XYZ p0, p1;
        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.IsAlmostEqualTo(b, 1e-6)) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line { p0 = a, p1 = b };
        }
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new() { p0 = origin, p1 = origin + direction, IsBound = false };
        public XYZ Origin => p0;
        public XYZ Direction => (p1 - p0).Normalize();
        public override double Length => p0.DistanceTo(p1);
        public override XYZ GetEndPoint(int index) => index == 0 ? p0 : p1;
        public override XYZ Evaluate(double t, bool normalized) => p0 + (p1 - p0) * (normalized ? t : t / Length);
        public override Curve CreateTransformed(Transform t) => new Line { p0 = t.OfPoint(p0), p1 = t.OfPoint(p1), IsBound = IsBound };
    }

    public class Arc : Curve
    {
        private XYZ center, xAxis, yAxis; private double radius, start, end;
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
            => new() { center = center, radius = radius, start = startAngle, end = endAngle, xAxis = xAxis.Normalize(), yAxis = yAxis.Normalize() };
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // The circle through three points, in their plane.
            var a = end0; var b = end1; var c = pointOnArc;
            var ab = b - a; var ac = c - a; var n = ab.CrossProduct(ac);
            var centre = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            var r = centre.DistanceTo(a);
            var x = (a - centre).Normalize(); var y = n.Normalize().CrossProduct(x);
            double Ang(XYZ p) { var v = p - centre; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            double tb = Ang(b), tc = Ang(c);
            if (tc > tb) { y = -y; tb = Ang(b); }
            return new Arc { center = centre, radius = r, start = 0, end = tb, xAxis = x, yAxis = y };
        }
        public XYZ Center => center;
        public double Radius => radius;
        public XYZ XDirection => xAxis;
        public XYZ YDirection => yAxis;
        public XYZ Normal => xAxis.CrossProduct(yAxis);
        public override double Length => radius * Math.Abs(end - start);
        private XYZ At(double angle) => center + xAxis * (radius * Math.Cos(angle)) + yAxis * (radius * Math.Sin(angle));
        public override XYZ GetEndPoint(int index) => At(index == 0 ? start : end);
        public override XYZ Evaluate(double t, bool normalized) => At(normalized ? start + (end - start) * t : start + t / radius);
        public override IList<XYZ> Tessellate() => Enumerable.Range(0, 17).Select(i => At(start + (end - start) * i / 16.0)).ToList();
        public override Curve CreateTransformed(Transform t) => new Arc { center = t.OfPoint(center), xAxis = t.OfVector(xAxis), yAxis = t.OfVector(yAxis), radius = radius * t.Scale, start = start, end = end };
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new();
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); l.curves.AddRange(curves); return l; }
        public void Append(Curve curve) => curves.Add(curve);
        public int NumberOfCurves() => curves.Count;
        public double GetExactLength() => curves.Sum(c => c.Length);
        public bool IsOpen() => curves.Count == 0 || !curves[0].GetEndPoint(0).IsAlmostEqualTo(curves[^1].GetEndPoint(1), 1e-6);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new();
        public void Append(Curve c) => curves.Add(c);
        public int Size => curves.Count;
        public bool IsEmpty => curves.Count == 0;
        public Curve get_Item(int i) => curves[i];
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Plane : Surface
    {
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new() { Normal = normal.Normalize(), Origin = origin };
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
    }

    public abstract class Surface { }

    public class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        private readonly List<MeshTriangle> triangles = new();
        public int NumTriangles => triangles.Count;
        public MeshTriangle get_Triangle(int i) => triangles[i];
        public void AddTriangle(int a, int b, int c) => triangles.Add(new MeshTriangle(this, a, b, c));
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
    }

    public class MeshTriangle
    {
        private readonly Mesh mesh; private readonly int[] idx;
        internal MeshTriangle(Mesh mesh, int a, int b, int c) { this.mesh = mesh; idx = new[] { a, b, c }; }
        public XYZ get_Vertex(int i) => mesh.Vertices[idx[i]];
        public int get_Index(int i) => idx[i];
    }

    public abstract class Face : GeometryObject
    {
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public double Area { get; set; }
        public Reference Reference { get; set; }
        public Mesh Triangulate() => TriangulatedMesh ?? new Mesh();
        public Mesh Triangulate(double levelOfDetail) => Triangulate();
        public Mesh TriangulatedMesh { get; set; }
        public bool IsTwoSided { get; set; }
        public XYZ ComputeNormal(UV point) => Normal;
        public XYZ Normal { get; set; } = XYZ.BasisZ;
        public IList<CurveLoop> GetEdgesAsCurveLoops() => EdgeLoops.Select(a => CurveLoop.Create(a.Select(e => e.AsCurve()).ToList())).ToList();
        public EdgeArrayArray EdgeLoops { get; } = new();
        /// <summary>The point at (u, v) in the face's own plane: origin plus u along X and v along Y.</summary>
        public XYZ Evaluate(UV point) => Origin + XDirection * point.U + YDirection * point.V;
        /// <summary>The nearest point of the face's plane, with its (u, v) and distance.</summary>
        public IntersectionResult Project(XYZ point)
        {
            var d = point - Origin;
            var uv = new UV(d.DotProduct(XDirection), d.DotProduct(YDirection));
            var onFace = Evaluate(uv);
            return new IntersectionResult { XYZPoint = onFace, UVPoint = uv, Distance = onFace.DistanceTo(point) };
        }
        /// <summary>Whether (u, v) lies within the face's outer edge loop (or anywhere, for a face without loops).</summary>
        public bool IsInside(UV point)
        {
            var loop = EdgeLoops.FirstOrDefault();
            if (loop is null) return true;
            var poly = loop.SelectMany(e => e.TessellateOnFace(this)).ToList();
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > point.V) != (poly[j].V > point.V) && point.U < (poly[j].U - poly[i].U) * (point.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            return inside;
        }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ XDirection { get; set; } = XYZ.BasisX;
        public XYZ YDirection { get; set; } = XYZ.BasisY;
    }

    public class PlanarFace : Face
    {
        public XYZ FaceNormal => Normal;
        public XYZ XVector => XDirection;
        public XYZ YVector => YDirection;
    }

    /// <summary>An edge of a face: its curve, and its points in the face's (u, v).</summary>
    public class Edge : GeometryObject
    {
        private readonly Curve curve;
        public Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() => curve;
        public IList<XYZ> Tessellate() => curve.Tessellate();
        public IList<UV> TessellateOnFace(Face face) => curve.Tessellate().Select(p => { var d = p - face.Origin; return new UV(d.DotProduct(face.XDirection), d.DotProduct(face.YDirection)); }).ToList();
        public double ApproximateLength => curve.Length;
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> items = new();
        public void Append(Edge e) => items.Add(e);
        public int Size => items.Count;
        public IEnumerator<Edge> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> items = new();
        public void Append(EdgeArray a) => items.Add(a);
        public int Size => items.Count;
        public IEnumerator<EdgeArray> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An ellipse or elliptical arc in the plane of its two axes.</summary>
    public class Ellipse : Curve
    {
        private XYZ center, xAxis, yAxis; private double rx, ry, start, end;
        public static Curve CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double param0, double param1)
            => new Ellipse { center = center, rx = xRadius, ry = yRadius, xAxis = xAxis.Normalize(), yAxis = yAxis.Normalize(), start = param0, end = param1 };
        public XYZ Center => center;
        public double RadiusX => rx;
        public double RadiusY => ry;
        private XYZ At(double t) => center + xAxis * (rx * Math.Cos(t)) + yAxis * (ry * Math.Sin(t));
        public override double Length => Enumerable.Range(0, 64).Sum(i => At(start + (end - start) * i / 64.0).DistanceTo(At(start + (end - start) * (i + 1) / 64.0)));
        public override XYZ GetEndPoint(int index) => At(index == 0 ? start : end);
        public override XYZ Evaluate(double t, bool normalized) => At(normalized ? start + (end - start) * t : t);
        public override IList<XYZ> Tessellate() => Enumerable.Range(0, 33).Select(i => At(start + (end - start) * i / 32.0)).ToList();
        public override Curve CreateTransformed(Transform t) => new Ellipse { center = t.OfPoint(center), xAxis = t.OfVector(xAxis), yAxis = t.OfVector(yAxis), rx = rx * t.Scale, ry = ry * t.Scale, start = start, end = end };
    }

    public class Solid : GeometryObject
    {
        public List<Face> FaceList { get; } = new();
        public FaceArray Faces => new(FaceList);
        public double Volume { get; set; }
        public double SurfaceArea => FaceList.Sum(f => f.Area);
        public BoundingBoxXYZ GetBoundingBox() => Box ?? new BoundingBoxXYZ();
        public BoundingBoxXYZ Box { get; set; }
        public XYZ ComputeCentroid() => Box is null ? XYZ.Zero : (Box.Min + Box.Max) / 2;
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> faces;
        public FaceArray(List<Face> faces) { this.faces = faces; }
        public Face this[int index] => faces[index];
        public int Size => faces.Count;
        public bool IsEmpty => faces.Count == 0;
        public IEnumerator<Face> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>A prism over the loop's bounding rectangle: its box and volume (enough for the stand-in's callers).</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ direction, double distance)
        {
            var pts = profile.SelectMany(l => l).SelectMany(c => c.Tessellate()).ToList();
            var min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
            var max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) + direction.Normalize() * distance;
            var area = Math.Abs(ShoelaceArea(profile[0].SelectMany(c => new[] { c.GetEndPoint(0) }).ToList()));
            return new Solid { Box = new BoundingBoxXYZ { Min = min, Max = max }, Volume = area * distance };
        }
        private static double ShoelaceArea(List<XYZ> p) { double a = 0; for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].X * q.Y - q.X * p[i].Y; } return a / 2; }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects = new();
        public GeometryElement() { }
        public GeometryElement(IEnumerable<GeometryObject> objects) { this.objects.AddRange(objects); }
        public void Add(GeometryObject o) => objects.Add(o);
        public GeometryElement GetTransformed(Transform transform) => new(objects);
        public BoundingBoxXYZ GetBoundingBox() => new();
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
        public GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry() => SymbolGeometry;
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public Element Symbol { get; set; }
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
        public string ConvertToStableRepresentation(Document document) => document.GetElement(ElementId)?.UniqueId ?? "";
    }

    public abstract class Location : APIObject
    {
        public virtual bool Move(XYZ translation) => false;
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
        public override bool Move(XYZ translation) { Point += translation; return true; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        public override bool Move(XYZ translation) { Curve = Curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId id, XYZ translation)
        {
            document.CheckModifiable();
            var e = document.GetElement(id);
            e?.Location?.Move(translation);
            if (e?.BoundingBox is { } b) e.BoundingBox = new BoundingBoxXYZ { Min = b.Min + translation, Max = b.Max + translation, Transform = b.Transform };
        }
        public static void MoveElements(Document document, ICollection<ElementId> ids, XYZ translation) { foreach (var id in ids) MoveElement(document, id, translation); }
        public static void RotateElement(Document document, ElementId id, Line axis, double angle)
        {
            document.CheckModifiable();
            if (document.GetElement(id)?.Location is LocationPoint lp)
            {
                var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
                lp.Point = t.OfPoint(lp.Point); lp.Rotation += angle;
            }
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid => true;
        public static Color InvalidColorValue => new(0, 0, 0);
    }
}
