// Stand-in for the LibTessDotNet polygon tessellator (namespace LibTessDotNet), which is not served.
// Only the members the product calls: Tess.AddContour, Tess.Tessellate, Tess.Vertices, Tess.Elements,
// Tess.ElementCount, ContourVertex and Vec3. Tessellate always uses the even-odd winding rule and
// emits triangles: contours nested at an odd depth are holes. The work is done by ear clipping in the
// plane of the contours, with each hole bridged into the outline that holds it.
namespace LibTessDotNet
{
    /// <summary>
    /// Each added contour is held until Tessellate, which flattens the contours into one vertex
    /// list, takes the plane from the Newell normal of the largest contour, projects onto two axes,
    /// sorts contours into outlines and holes by containment, bridges each hole into its outline,
    /// clips ears and then turns each triangle to face along the normal; the held contours are then
    /// cleared, so a call sees only contours added since the last one. Unlike LibTessDotNet, whose
    /// Tessellate takes a winding rule and an output element type and adds new vertices where edges
    /// cross, this stub's Tessellate takes no arguments and never adds a vertex: Vertices are only
    /// the cleaned input vertices, and crossing contours are clipped as they stand.
    /// </summary>
    public struct Vec3
    {
        public float X, Y, Z;

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public struct ContourVertex
    {
        public Vec3 Position;
        public object Data;

        public ContourVertex(Vec3 position)
        {
            Position = position;
            Data = null;
        }

        public ContourVertex(Vec3 position, object data)
        {
            Position = position;
            Data = data;
        }

        public override string ToString() => $"{Position}, {Data}";
    }

    public class Tess
    {
        private readonly List<ContourVertex[]> _contours = new List<ContourVertex[]>();

        /// <summary>
        /// The vertices of the last tessellation; Elements index into this array.
        /// </summary>
        public ContourVertex[] Vertices { get; private set; } = Array.Empty<ContourVertex>();

        /// <summary>
        /// Three vertex indices per triangle.
        /// </summary>
        public int[] Elements { get; private set; } = Array.Empty<int>();

        /// <summary>
        /// The number of triangles in Elements.
        /// </summary>
        public int ElementCount { get; private set; }

        public void AddContour(ContourVertex[] vertices)
        {
            if (vertices == null) throw new ArgumentNullException(nameof(vertices));
            _contours.Add((ContourVertex[])vertices.Clone());
        }

        public void Tessellate()
        {
            // Clean the contours: repeated neighbours and a closing point equal to the first are dropped.
            var verts = new List<ContourVertex>();
            var loops = new List<List<int>>();
            foreach (var contour in _contours)
            {
                var loop = new List<int>();
                foreach (var v in contour)
                {
                    if (loop.Count > 0 && Same(verts[loop[^1]].Position, v.Position)) continue;
                    verts.Add(v);
                    loop.Add(verts.Count - 1);
                }
                while (loop.Count > 1 && Same(verts[loop[0]].Position, verts[loop[^1]].Position))
                    loop.RemoveAt(loop.Count - 1);
                if (loop.Count >= 3) loops.Add(loop);
            }
            _contours.Clear();

            Vertices = verts.ToArray();
            var elements = new List<int>();
            if (loops.Count > 0)
            {
                var normal = PlaneNormal(loops);
                var pts = Project(normal);
                foreach (var polygon in BuildPolygons(loops, pts))
                    ClipEars(polygon, pts, elements);
                OrientTriangles(elements, normal);
            }
            Elements = elements.ToArray();
            ElementCount = Elements.Length / 3;
        }

        private static bool Same(Vec3 a, Vec3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        /// <summary>
        /// Newell normal of the contour with the largest area.
        /// </summary>
        private (double X, double Y, double Z) PlaneNormal(List<List<int>> loops)
        {
            (double X, double Y, double Z) best = (0, 0, 0);
            double bestLength = -1;
            foreach (var loop in loops)
            {
                double nx = 0, ny = 0, nz = 0;
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = Vertices[loop[i]].Position;
                    var b = Vertices[loop[(i + 1) % loop.Count]].Position;
                    nx += ((double)a.Y - b.Y) * ((double)a.Z + b.Z);
                    ny += ((double)a.Z - b.Z) * ((double)a.X + b.X);
                    nz += ((double)a.X - b.X) * ((double)a.Y + b.Y);
                }
                double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (length > bestLength)
                {
                    bestLength = length;
                    best = (nx, ny, nz);
                }
            }
            return best;
        }

        /// <summary>
        /// Drops the axis the normal leans on most; the other two keep a right-handed order.
        /// </summary>
        private (double U, double V)[] Project((double X, double Y, double Z) n)
        {
            double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
            var pts = new (double U, double V)[Vertices.Length];
            for (int i = 0; i < Vertices.Length; i++)
            {
                var p = Vertices[i].Position;
                if (az >= ax && az >= ay) pts[i] = (p.X, p.Y);
                else if (ax >= ay) pts[i] = (p.Y, p.Z);
                else pts[i] = (p.Z, p.X);
            }
            return pts;
        }

        private static double SignedArea(List<int> loop, (double U, double V)[] pts)
        {
            double area = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = pts[loop[i]];
                var b = pts[loop[(i + 1) % loop.Count]];
                area += a.U * b.V - b.U * a.V;
            }
            return area / 2;
        }

        private static bool Contains(List<int> loop, (double U, double V)[] pts, (double U, double V) p)
        {
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                var a = pts[loop[i]];
                var b = pts[loop[j]];
                if ((a.V > p.V) != (b.V > p.V) &&
                    p.U < (b.U - a.U) * (p.V - a.V) / (b.V - a.V) + a.U)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Even-odd rule: a contour inside an even number of others is an outline, inside an odd
        /// number a hole of the smallest outline around it. Each outline comes back with its holes
        /// bridged in, counter-clockwise.
        /// </summary>
        private static List<List<int>> BuildPolygons(List<List<int>> loops, (double U, double V)[] pts)
        {
            int n = loops.Count;
            var depth = new int[n];
            var areas = loops.Select(l => Math.Abs(SignedArea(l, pts))).ToArray();
            var containers = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                containers[i] = new List<int>();
                var probe = pts[loops[i][0]];
                for (int j = 0; j < n; j++)
                {
                    if (i != j && areas[j] >= areas[i] && Contains(loops[j], pts, probe))
                        containers[i].Add(j);
                }
                depth[i] = containers[i].Count;
            }

            var result = new List<List<int>>();
            for (int i = 0; i < n; i++)
            {
                if (depth[i] % 2 != 0 || areas[i] == 0) continue;
                var outline = new List<int>(loops[i]);
                if (SignedArea(outline, pts) < 0) outline.Reverse();

                var holes = new List<List<int>>();
                for (int h = 0; h < n; h++)
                {
                    if (depth[h] == depth[i] + 1 && containers[h].Contains(i) && areas[h] > 0)
                    {
                        var hole = new List<int>(loops[h]);
                        if (SignedArea(hole, pts) > 0) hole.Reverse();
                        holes.Add(hole);
                    }
                }
                // Rightmost hole first, so a later bridge never has to cross an earlier one's hole.
                holes.Sort((a, b) => a.Max(k => pts[k].U).CompareTo(b.Max(k => pts[k].U)) * -1);
                foreach (var hole in holes)
                    Bridge(outline, hole, holes, pts);
                result.Add(outline);
            }
            return result;
        }

        /// <summary>
        /// Joins a hole into the outline by a cut from the hole's rightmost vertex to the nearest
        /// outline vertex the cut can reach without crossing an edge.
        /// </summary>
        private static void Bridge(List<int> outline, List<int> hole, List<List<int>> holes, (double U, double V)[] pts)
        {
            int m = 0;
            for (int i = 1; i < hole.Count; i++)
                if (pts[hole[i]].U > pts[hole[m]].U) m = i;
            var pm = pts[hole[m]];

            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < outline.Count; i++)
            {
                var p = pts[outline[i]];
                double d = (p.U - pm.U) * (p.U - pm.U) + (p.V - pm.V) * (p.V - pm.V);
                if (d >= bestDistance) continue;
                if (CrossesAny(pm, p, outline, pts) || holes.Any(h => CrossesAny(pm, p, h, pts))) continue;
                best = i;
                bestDistance = d;
            }
            if (best < 0)
            {
                // No clear cut found (touching contours): take the nearest vertex.
                for (int i = 0; i < outline.Count; i++)
                {
                    var p = pts[outline[i]];
                    double d = (p.U - pm.U) * (p.U - pm.U) + (p.V - pm.V) * (p.V - pm.V);
                    if (d < bestDistance) { best = i; bestDistance = d; }
                }
            }

            var splice = new List<int>(hole.Count + 2);
            for (int k = 0; k <= hole.Count; k++)
                splice.Add(hole[(m + k) % hole.Count]);
            splice.Add(outline[best]);
            outline.InsertRange(best + 1, splice);
        }

        private static bool CrossesAny((double U, double V) a, (double U, double V) b, List<int> loop, (double U, double V)[] pts)
        {
            for (int i = 0; i < loop.Count; i++)
            {
                var c = pts[loop[i]];
                var d = pts[loop[(i + 1) % loop.Count]];
                if (ProperIntersect(a, b, c, d)) return true;
            }
            return false;
        }

        private static double Cross((double U, double V) o, (double U, double V) a, (double U, double V) b) =>
            (a.U - o.U) * (b.V - o.V) - (a.V - o.V) * (b.U - o.U);

        private static bool ProperIntersect((double U, double V) a, (double U, double V) b, (double U, double V) c, (double U, double V) d)
        {
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        private static bool SamePoint((double U, double V) a, (double U, double V) b) => a.U == b.U && a.V == b.V;

        /// <summary>
        /// Ear clipping of a counter-clockwise polygon. Straight and zero-width corners are dropped
        /// without a triangle.
        /// </summary>
        private static void ClipEars(List<int> polygon, (double U, double V)[] pts, List<int> elements)
        {
            var ring = new List<int>(polygon);
            double scale = 0;
            foreach (var i in ring) scale = Math.Max(scale, Math.Max(Math.Abs(pts[i].U), Math.Abs(pts[i].V)));
            double eps = 1e-12 * Math.Max(1, scale * scale);

            int guard = 0;
            int idx = 0;
            while (ring.Count > 3 && guard < ring.Count * 2)
            {
                int n = ring.Count;
                int ip = ring[(idx + n - 1) % n], ic = ring[idx % n], inx = ring[(idx + 1) % n];
                var a = pts[ip];
                var b = pts[ic];
                var c = pts[inx];
                double cross = Cross(a, b, c);
                if (Math.Abs(cross) <= eps)
                {
                    ring.RemoveAt(idx % n);
                    guard = 0;
                    continue;
                }
                if (cross > 0 && IsEar(ring, idx % n, a, b, c, pts))
                {
                    elements.Add(ip);
                    elements.Add(ic);
                    elements.Add(inx);
                    ring.RemoveAt(idx % n);
                    guard = 0;
                    continue;
                }
                idx = (idx + 1) % n;
                guard++;
            }
            if (ring.Count == 3 && Math.Abs(Cross(pts[ring[0]], pts[ring[1]], pts[ring[2]])) > eps)
                elements.AddRange(ring);
        }

        private static bool IsEar(List<int> ring, int at, (double U, double V) a, (double U, double V) b, (double U, double V) c, (double U, double V)[] pts)
        {
            for (int k = 0; k < ring.Count; k++)
            {
                if (k == at || k == (at + 1) % ring.Count || k == (at + ring.Count - 1) % ring.Count) continue;
                var p = pts[ring[k]];
                if (SamePoint(p, a) || SamePoint(p, b) || SamePoint(p, c)) continue;
                if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Turns every triangle to face along the plane normal.
        /// </summary>
        private void OrientTriangles(List<int> elements, (double X, double Y, double Z) n)
        {
            for (int t = 0; t + 2 < elements.Count; t += 3)
            {
                var a = Vertices[elements[t]].Position;
                var b = Vertices[elements[t + 1]].Position;
                var c = Vertices[elements[t + 2]].Position;
                double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
                double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                double dot = (uy * vz - uz * vy) * n.X + (uz * vx - ux * vz) * n.Y + (ux * vy - uy * vx) * n.Z;
                if (dot < 0)
                    (elements[t + 1], elements[t + 2]) = (elements[t + 2], elements[t + 1]);
            }
        }
    }
}
