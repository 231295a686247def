/*
 * Models a 3D space bounded by mesh faces and answers containment, floor and ceiling, area,
 * overlap and label-placement queries from those faces. The bounding box and a flattened triangle
 * list are cached lazily, and AddFace and ClearFaces drop both caches. IsPointInside tests the
 * full volume by casting axis-aligned rays, while IsPointInside2D, Area and GetLabelPosition work
 * from the floor face found by GetFloor. The static CreateTestRegion factories build regions
 * either from a box or from a floor outline with two heights.
 */
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DomainData.DrawingEntity
{
    public class Region : BaseDrawingEntity
    {
        /// <summary>
        /// Cached triangles; AddFace and ClearFaces reset this cache and the bounds.
        /// </summary>
        private XYZ[][] boundaryMesh;

        [Browsable(false)]
        public Guid Level { get; set; }

        public string Label { get; set; } = string.Empty;

        [Browsable(false)]
        public long RevitSpatialElementId { get; set; } = -1;

        public List<Mesh> Faces { get; private set; } = [];


        public Region(string label, Guid drawingId) : base(drawingId)
        {
            this.Label = label;
            // The labelled constructor makes the region visible; the parameterless one leaves
            // IsVisible at its default.
            this.IsVisible = true;
        }

        public Region() { }

        [Browsable(false)]
        public bool ShowLabel { get; set; }

        public void AddFace(Mesh mesh)
        {
            Faces.Add(mesh);
            _bounds = null;
            boundaryMesh = null;
        }

        internal void ClearFaces()
        {
            Faces.Clear();
            _bounds = null;
            boundaryMesh = null;
        }

        public override BoundingBox BoundingBox()
        {

            if (_bounds != null) return _bounds;

            _bounds = new BoundingBox();

            // The box is the union of every face's own box; with no faces it stays an empty
            // BoundingBox.
            foreach (Mesh mesh in Faces)
            {
                _bounds.Add(mesh.BoundingBox());
            }

            return _bounds;
        }

        public Mesh GetFloor()
        {
            var min = this.BoundingBox().Min.Z;

            foreach (Mesh face in Faces)
            {
                if (face.Normals == null || face.Normals.Length == 0)
                    continue;

                // Check if normal is vertical
                if (face.Normals[0] != new XYZ(0, 0, 1) && face.Normals[0] != new XYZ(0, 0, -1))
                    continue;

                // The first qualifying face in Faces order whose first vertex lies within 0.00001
                // of the lowest Z wins; null means no such face exists.
                if (Math.Abs(face.Vertices[0].Z - min) < 0.00001) return face;
            }

            return null;
        }

        public Mesh GetCeiling()
        {
            var max = this.BoundingBox().Max.Z;

            foreach (Mesh face in Faces)
            {
                if (face.Normals == null || face.Normals.Length == 0)
                    continue;

                // Check if normal is vertical
                if (face.Normals[0] != new XYZ(0, 0, 1) && face.Normals[0] != new XYZ(0, 0, -1))
                    continue;

                // Mirrors GetFloor, matching against the highest Z.
                if (Math.Abs(face.Vertices[0].Z - max) < 0.00001) return face;
            }

            return null;
        }

        private XYZ[][] GetTriangles()
        {
            var tris = new List<XYZ[]>();

            foreach (var face in Faces)
            {
                // Indices are read in triples, and each triple gives the three vertex positions of
                // one triangle.
                for (int i = 0; i < face.Indices.Length; i += 3)
                {
                    var triangle = new XYZ[3];
                    triangle[0] = face.Vertices[face.Indices[i]];
                    triangle[1] = face.Vertices[face.Indices[i + 1]];
                    triangle[2] = face.Vertices[face.Indices[i + 2]];
                    tris.Add(triangle);
                }
            }

            return tris.ToArray();
        }

        private static bool IsPointInsideMeshVolume(XYZ point, XYZ[][] triangles)
        {
            // Six axis-aligned rays each vote, and the point is inside when at least four of the
            // six see an odd number of crossings, so a single ray that grazes an edge cannot
            // decide the result alone.
            var rayDirections = new[]
            {
                new XYZ( 1,  0,  0),
                new XYZ(-1,  0,  0),
                new XYZ( 0,  1,  0),
                new XYZ( 0, -1,  0),
                new XYZ( 0,  0,  1),
                new XYZ( 0,  0, -1),
            };

            int votsInside = 0;
            foreach (var direction in rayDirections)
            {
                int hits = 0;
                var hitPoints = new List<XYZ>();

                foreach (var tri in triangles)
                {
                    if (ThreeD.RayIntersectsTriangle(point, direction, tri[0], tri[1], tri[2], out var hit))
                    {
                        hits++;
                        bool isDuplicate = false;
                        // Hits within 0.00001 of an earlier hit on the same ray count once, so a
                        // ray through an edge shared by two triangles is not counted twice.
                        foreach (var h in hitPoints)
                        {
                            if (XYZ.Distance(hit, h) < 0.00001)
                            {
                                hits--;
                                isDuplicate = true;
                                break;
                            }
                        }

                        if(!isDuplicate) hitPoints.Add(hit);
                    }

                    // A point lying on any triangle, within 1e-6, counts as inside at once.
                    if (ThreeD.IsPointOnTriangle(point, tri[0], tri[1], tri[2], 1e-06f))
                        return true;
                }

                if (Math.Abs(hits % 2) == 1)
                    votsInside++;
            }
            // Example: at the centre of a closed box each ray crosses one face, giving six odd
            // counts; from outside, rays cross zero or two faces.
            return votsInside > rayDirections.Length / 2;
        }

        public bool IsPointInside(XYZ point)
        {
            // The triangle list is built on first use and reused until AddFace or ClearFaces drops
            // it.
            boundaryMesh ??= GetTriangles();

            // The bounding-box check runs first and short-circuits the ray test.
            return BoundingBox().IsPointInside(point)
                && IsPointInsideMeshVolume(point, boundaryMesh);
        }

        public bool IsPointInside2D(XYZ pt)
        {
            var floor = GetFloor();
            if (floor != null)
            {
                // Only the top has a tolerance: a point below the lowest Z is outside, while one
                // up to 0.00001 above the highest Z still counts.
                if (pt.Z < BoundingBox().Min.Z || pt.Z > (BoundingBox().Max.Z + 0.00001)) return false;
                var vertices = floor.GetEdgeVertices().Select(x => new XY(x.X, x.Y)).ToArray();
                // A repeated closing vertex is dropped so the outline lists each corner once.
                if(vertices[0] == vertices[^1])
                    vertices = [.. vertices.Take(vertices.Length - 1)];

                return TwoD.IsPointInPolygon(vertices, new XY(pt.X, pt.Y));
            }

            return false;
        }

        public double Area()
        {
            Mesh mesh = GetFloor();
            // Without a recognised floor the area is 0.
            if (mesh == null)
                return 0;

            return mesh.Area();
        }

        public bool Overlaps(Region other)
        {
            // Only the other region's floor vertices are tested against this volume, so the result
            // can change when the two regions are swapped.
            if (this.BoundingBox().Overlaps(other.BoundingBox()))
            {
                Mesh mesh = other.GetFloor();
                if (mesh == null) return false;

                foreach (XYZ pt in mesh.Vertices)
                {
                    if (IsPointInside(pt))
                        return true;
                }
            }
            return false;
        }

        public XYZ GetLabelPosition()
        {
            Mesh outline = GetFloor();
            BoundingBox bb = BoundingBox();

            if (outline == null)
                return new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Center.Z);

            var vertices = outline.GetEdgeVertices()
                .Select(x => new XY(x.X, x.Y))
                .ToArray();
            if (vertices.Length != 0 && vertices[0] == vertices[^1])
                vertices = [.. vertices.Take(vertices.Length - 1)];

            var centroid = CalculatePolygonCentroid(vertices);

            // Ensure point is inside the polygon
            if (!TwoD.IsPointInPolygon(vertices, centroid))
            {
                centroid = FindInteriorPoint(vertices, centroid);
            }

            // Return point with Z coordinate
            return new XYZ(centroid.X, centroid.Y, bb.Center.Z);
        }

        private static XY CalculatePolygonCentroid(XY[] vertices)
        {
            double area = 0;
            double centroidX = 0;
            double centroidY = 0;
            int count = vertices.Length;

            // Calculate area and centroid of polygon
            for (int i = 0; i < count; i++)
            {
                int j = (i + 1) % count;
                // These are shoelace sums, and the signed area divides out, so either winding
                // works. For the square (0,0),(2,0),(2,2),(0,2) the sum is 8 and the area 4, both
                // centroid sums are 24, and 24 / 24 gives (1,1).
                double crossProduct = vertices[i].X * vertices[j].Y - vertices[j].X * vertices[i].Y;
                area += crossProduct;
                centroidX += (vertices[i].X + vertices[j].X) * crossProduct;
                centroidY += (vertices[i].Y + vertices[j].Y) * crossProduct;
            }

            area *= 0.5;
            // A near-zero area would make the division blow up, so the plain vertex average is
            // used instead.
            if (Math.Abs(area) < 0.00001)
            {
                // In case of degenerate polygon, return average of vertices
                return new XY(vertices.Average(v => v.X), vertices.Average(v => v.Y));
            }

            centroidX /= (6 * area);
            centroidY /= (6 * area);

            return new XY(centroidX, centroidY);
        }

        private static XY FindInteriorPoint(XY[] outline, XY centroid)
        {
            double minimumDistance = double.MaxValue;
            XY bestPoint = new(outline[0].X, outline[0].Y);

            for (int i = 0; i < outline.Length; i++)
            {
                int nextIndex = (i + 1) % outline.Length;

                // Candidates are edge midpoints, and the passing midpoint nearest the centroid
                // wins. Whether a midpoint passes depends on how TwoD.IsPointInPolygon treats
                // boundary points; if none passes, the first vertex is returned.
                XY testPoint = new((outline[i].X + outline[nextIndex].X) / 2, (outline[i].Y + outline[nextIndex].Y) / 2);

                if (TwoD.IsPointInPolygon(outline, testPoint))
                {
                    double distance = Math.Sqrt(Math.Pow(testPoint.X - centroid.X, 2) +
                                                Math.Pow(testPoint.Y - centroid.Y, 2));
                    if (distance < minimumDistance)
                    {
                        minimumDistance = distance;
                        bestPoint = testPoint;
                    }
                }
            }

            return bestPoint;
        }

        public OrientedBoundingBox OrientedBoundingBox()
        {
            List<XYZ> vertices = [.. Faces.SelectMany(f => f.Vertices)];
            // Returns null when there are no faces or the faces carry no vertices.
            if (vertices.Count == 0) return null;

            return DomainData.DrawingEntity.OrientedBoundingBox.FromPoints([.. vertices]);
        }

        public static Region CreateTestRegion(BoundingBox box, Guid drawingId)
        {
            // A null or invalid box gives null rather than an empty region.
            if (box == null || !box.IsValid) return null;

            var region = new Region("Test", drawingId);
            foreach (var pts in box.GetPolygons())
            {
                var points = pts.ToList();
                // Each box polygon is reversed before it becomes a face, which flips the winding
                // passed to Mesh.CreateTestMesh.
                points.Reverse();
                region.AddFace(Mesh.CreateTestMesh(region.DrawingId, [.. points]));
            }

            return region;
        }

        public static Region CreateTestRegion(XY[] floorCorners, double floorZ, double ceilingZ, Guid drawingId)
        {
            if (floorCorners == null || floorCorners.Length < 3) return null;

            var region = new Region("Test", drawingId);

            // Only a floor face and a ceiling face are built, both from the same outline, with no
            // side faces.
            var floorPts = floorCorners.Select(p => new XYZ(p.X, p.Y, floorZ)).ToArray();
            region.AddFace(Mesh.CreateTestMesh(drawingId, floorPts));

            var ceilPts = floorCorners.Select(p => new XYZ(p.X, p.Y, ceilingZ)).ToArray();
            region.AddFace(Mesh.CreateTestMesh(drawingId, ceilPts));

            return region;
        }
    }
}
