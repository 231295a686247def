using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands
{
    internal class PolygonCalcGrid : BaseDesignCmd
    {
        internal readonly List<XYZ> vertices = new List<XYZ>();
        internal DisplayState lastCamera;
        bool surfaceGrid = false;

        /// <summary>
        /// Maximum distance (internal units) any boundary vertex may deviate from the fitted plane
        /// for the single-plane-fit path to be used instead of the per-face group approach.
        /// </summary>
        internal const double PlanarFitTolerance = 0.5;

        /// <summary>
        /// Lift applied to the plane-fit grid when no explicit workplane height is set.
        /// </summary>
        internal const double PlanarFitClearance = 0.01;

        /// <summary>
        /// Minimum |best-fit normal · individual tri normal| for the single-plane-fit path.
        /// Non-coplanar areas (AC units, duct registers, perimeter walls) project off the dominant
        /// plane and drag that plane's variance above this threshold — rejecting the planar-fit path
        /// so they fall through to the per-face group splitter instead.
        /// 1.0 = perfectly flat; smaller = more curvature or undulation was tolerated.
        /// 0.9848 ≈ cos(10°): ~10° max angular variance across the polygon.
        /// </summary>
        internal const double PlanarNormalVarianceDot = 0.9848;

        /// <summary>
        /// Minimum |n1 · n2| for two faces to be considered coplanar for group merging.
        /// Value of 1.0 = exactly parallel; lower values allow small angular noise.
        /// 0.9998 ≈ cos(1.15°), which tolerates imported-mesh rounding but still rejects
        /// perpendicular or otherwise offset faces.
        /// </summary>
        private const double CoplanarAngleDot = 0.9998;

        /// <summary>
        /// Maximum distance (internal units) any vertex of a candidate face may deviate from the
        /// group's anchor plane for that face to join the group. Faces that are angularly aligned
        /// but offset from the anchor (a column bump, an elevator penthouse stub, a wall step) are
        /// kept out of the group so no grid points are placed over them.
        /// 0.0833 internal units = ~1 inch, which tolerates exported-surface noise.
        /// </summary>
        private const double CoplanarVertexDistanceTol = 0.0833;
        
        public PolygonCalcGrid(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "polygoncalcgrid";
            DisplayName = "Polygon Calc Grid";
            Description = "Create a polygon calc grid";
            Summary = "Polygon Calc Grid creates a calculation grid with a custom boundary. " +
                "You can either click a series of points to draw a freeform boundary polygon, " +
                "or select existing surfaces or rooms to use their outlines as the boundary.\n\n" +
                "When drawing a polygon, click each vertex and right-click or click the first point " +
                "to close the shape. Grid point spacing is set in the properties panel.";
            InputMode = InputMode.Basepoint;
            HotKeys = new List<HotKey>
            {
                new HotKey { CommandName = Name, Key = "g" }
            };
            CalcGridNamedProps props = new CalcGridNamedProps(DisplayName);
            DefaultProperties = props;
            CanRightClickRepeat = true;
            SelectableTypes = new List<Type>() { typeof(Polygon), typeof(Mesh) , typeof(Region) };
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            PickPointData snap = GetSnap(point, vertices);
            if (vertices.Count == 0) 
                return new DesignerCommandPreview("Left click to start boundary", GetSnapPreview(snap));

            lastCamera = point.Camera;
            List<XYZ> points = new List<XYZ>();
            points.AddRange(vertices);
            // The preview appends the cursor point and closes back to the first vertex, skipping
            // either point when the snap coincides with it so no zero-length segment is drawn.
            if(snap.Point != vertices.Last())
                points.Add(snap.Point);
            if(snap.Point != vertices[0])
                points.Add(vertices[0]);

            var drawingEntities = new List<IDrawingEntity>();
            if(Polyline3.ValidVerticies(points))
                drawingEntities.Add(new Polyline3(points.ToArray(), drawingId));
            
            AddSnapPreview(ref drawingEntities, snap);

            return new DesignerCommandPreview("Left click to add more verticies to boundary", drawingEntities.ToArray());
        }
        private CalcGrid GetGridForVertexList(IList<XYZ> vertices, ProjectSettings? settings = null)
        {
            CalcGrid grid = CalcGrid.CreateCalcGrid(vertices, drawingId);

            // For drawn polygons, the normal is flipped to face the camera (dot product > 0 means
            // it points away from the viewer). Surface-selected grids keep the winding of their
            // geometry.
            if (!surfaceGrid && lastCamera != null)
            {
                if (lastCamera.CameraDirection != null)
                {
                    double test = XYZ.DotProduct(lastCamera.CameraDirection.Value, grid.Normal);
                    if (test > 0) grid.FlipNormal();
                }
            }

            if (DefaultProperties is CalcGridNamedProps props)
            {
                grid.ColumnSpacing = props.ColumnSpacing;
                grid.RowSpacing = props.RowSpacing;
                // A nonzero workplane offsets the grid along its normal after orientation is
                // settled, so the offset direction follows the flip.
                if (props.Workplane != 0)
                    grid.Move(grid.Normal * props.Workplane);
            }

            ApplyDefaultSettings(grid, settings);
            return grid;
        }

        internal static CalcGrid? GetGridForEntity(Mesh mesh, Guid drawingId, CalcGridProps props, ProjectSettings? settings = null, BoundingBox? clipBox = null)
        {
            var loops = mesh.EdgeSegments
                .Where(loop => loop.Vertices.Length >= 3)
                .Select((loop, index) => new
                {
                    Loop = loop,
                    Index = index,
                    Area = Polygon.PolygonNormalArea(loop.Vertices).Area
                })
                .ToList();

            if (loops.Count == 0)
                return null;

            // The largest-area loop is taken as the outer boundary and every other loop becomes a
            // hole mask. Index refers to the position after filtering out loops with fewer than
            // three vertices, so it is matched against the same filtered list.
            int maskIndex = loops.OrderByDescending(x => x.Area).First().Index;
            XYZ[] polyPointsArray = loops.First(x => x.Index == maskIndex).Loop.Vertices.Distinct().ToArray();
            var normal = ThreeD.ComputeNormal(mesh);
            var boundedPoints = ThreeD.IntersectWithBoundingBox(polyPointsArray, clipBox);
            // The clipped boundary may come back with the opposite winding from the mesh;
            // reversing it keeps the grid normal on the same side as the mesh normal.
            if (ThreeD.ComputeNormal(boundedPoints) != normal)
                boundedPoints = boundedPoints.Reverse().ToArray();

            CalcGrid grid = CalcGrid.CreateCalcGrid(boundedPoints, drawingId);
            grid.ColumnSpacing = props.ColumnSpacing;
            grid.RowSpacing = props.RowSpacing;
            grid.Detail = CalcGrid.GetDetail(grid.Normal, props.Workplane == 0);
            ApplyDefaultSettings(grid, settings);

            // EdgeSegments cannot be empty here because loops is non-empty, so this condition
            // always holds at this point.
            if (mesh.EdgeSegments.Count > 0) // all other loops are masked from this one
            {
                foreach (var loopInfo in loops)
                {
                    // Skip the chosen outer loop — it is NOT a masking boundary.
                    if (loopInfo.Index == maskIndex)
                        continue;

                    XYZ[] maskPoints = loopInfo.Loop.Vertices.Distinct().ToArray();
                    grid.AddMaskingBoundary(maskPoints);
                }
            }

            if (props.Workplane != 0)
                grid.Move(grid.Normal * props.Workplane);

            return grid;
        }

        /// <summary>
        /// Creates a CalcGrid over the floor of a Room region, masking any further floor loops.
        /// Returns null when the room has no floor or the grid has no included points.
        /// </summary>
        internal static CalcGrid? GetGridForEntity(Region space, Guid drawingId, CalcGridProps props, ProjectSettings? settings = null)
        {
            Mesh? floorMesh = space.GetFloor();
            if (floorMesh != null)
            {
                XYZ[] floorVertices = floorMesh.GetEdgeVertices();
                // Reversing the floor edge order flips the winding before the grid is built.
                // Distinct removes the repeated closing vertex and any other duplicate positions,
                // keeping the first occurrence of each.
                floorVertices = floorVertices.Reverse().Distinct().ToArray();

                CalcGrid grid = CalcGrid.CreateCalcGrid(floorVertices, drawingId);
                grid.ColumnSpacing = props.ColumnSpacing;
                grid.RowSpacing = props.RowSpacing;

                if(floorMesh.EdgeSegments.Count > 1)
                {
                    foreach (var segment in floorMesh.EdgeSegments)
                    {
                        var segmentVertices = segment.Vertices.Reverse().Distinct();
                        // The floor's own outline also appears among the segments. Only segments
                        // that differ from it, after the same reverse and Distinct, are added as
                        // masks.
                        if(!segmentVertices.SequenceEqual(floorVertices))
                            grid.AddMaskingBoundary(segmentVertices.ToArray());
                    }
                }

                if (props.Workplane != 0)
                    grid.Move(grid.Normal * props.Workplane);
                
                grid.ParentRegionId = space.Id;
                
                ApplyDefaultSettings(grid, settings);
                // The second argument here is "workplane is set", while the other builders pass
                // "workplane is zero". Detail is assigned after ApplyDefaultSettings, so it is not
                // affected by project settings.
                grid.Detail = CalcGrid.GetDetail(grid.Normal, Math.Abs(props.Workplane) > 0.00001);
                // A room whose masks or boundary leave no included grid points yields null, and
                // the caller skips it.
                if(grid.CalcPoints.Count(x => x.Included) < 1) 
                    return null;
                return grid;
            }
            return null;
        }

        internal static void ApplyDefaultSettings(CalcGrid grid, ProjectSettings? settings)
        {
            if (settings == null)
                return;
            grid.ShowHeatmap = settings.GridShowHeatmap;
            grid.ShowPoints = settings.GridShowPoints;
            grid.ShowSummary = settings.GridShowSummary;
            grid.ShowValues = settings.GridShowValues;
            grid.DisplayPrecision = settings.GridDecimalPlaces;
        }

        internal static IEnumerable<CalcGrid> GetGridsForEntity(Mesh mesh, Guid drawingId, CalcGridProps props, ProjectSettings? settings = null, BoundingBox? clipBox = null)
        {
            // One group means the whole mesh is coplanar within tolerance, so the simpler
            // single-grid path with clipping is used.
            var faceGroups = SplitIntoCoplanarGroups(mesh).ToList();

            if (faceGroups.Count == 1)
            {
                var single = GetGridForEntity(mesh, drawingId, props, settings, clipBox);
                if (single != null) yield return single;
                yield break;
            }

            // Do not skip small groups — small contiguous groups are the overhangs, bulkheads, and recesses
            // that have to be partitioned out.
            if (faceGroups.Count == 0)
                yield break;

            // Before splitting into per-face grids, try one grid on a best-fit plane. If the mesh
            // passes both planarity gates, it gives one grid instead of many fragments.
            var fitGrid = TryGetPlanarFitGrid(mesh, drawingId, props, settings, clipBox);
            if (fitGrid != null)
            {
                yield return fitGrid;
                yield break;
            }

            List<CalcGrid> grids = new();
            foreach (var group in faceGroups)
            {
                var compNormal = group.normal;
                var canonicalVerts = group.canonicalVerts;
                var groupCanonicalIndices = group.canonicalIndices;

                try
                {
                    var allLoops = TraceBoundaryLoops(canonicalVerts, groupCanonicalIndices);
                    if (allLoops.Count == 0) continue;
                    // Within a group, the largest-area loop is the outer boundary and the rest are
                    // holes. Reference inequality works because each loop is a distinct array.
                    var outerLoop = allLoops.OrderByDescending(l => Polygon.PolygonNormalArea(l).Area).First();
                    var maskingLoops = allLoops.Where(l => l != outerLoop).ToList();
                    double planeD = XYZ.DotProduct(compNormal, outerLoop[0]);
                    // Every loop vertex is projected onto the plane through the outer loop's first
                    // vertex along the group normal. For example, with normal (0,0,1) and planeD
                    // 3, vertex (1,2,3.04) becomes (1,2,3).
                    outerLoop = outerLoop.Select(v => v - compNormal * (XYZ.DotProduct(compNormal, v) - planeD)).ToArray();
                    var projectedMasks = maskingLoops
                        .Select(ml => ml.Select(v => v - compNormal * (XYZ.DotProduct(compNormal, v) - planeD)).ToArray())
                        .ToList();
                    // The projected loop's winding must match the group's anchor normal so grids
                    // from the same face orientation face the same way.
                    if (ThreeD.ComputeNormal(outerLoop) != compNormal)
                        outerLoop = outerLoop.Reverse().ToArray();

                    CalcGrid gridForLoop = CalcGrid.CreateCalcGrid(outerLoop, drawingId);
                    gridForLoop.ColumnSpacing = props.ColumnSpacing;
                    gridForLoop.RowSpacing = props.RowSpacing;
                    gridForLoop.Detail = CalcGrid.GetDetail(gridForLoop.Normal, props.Workplane == 0);
                    ApplyDefaultSettings(gridForLoop, settings);
                    foreach (var ml in projectedMasks)
                        gridForLoop.AddMaskingBoundary(ml);
                    if (props.Workplane != 0)
                        gridForLoop.Move(gridForLoop.Normal * props.Workplane);
                    grids.Add(gridForLoop);
                }
                catch { continue; }
            }

            // Face labels are only set when the mesh really produced several grids. The caller
            // overwrites Label afterwards.
            if (grids.Count > 1)
                for (int i = 0; i < grids.Count; i++)
                    grids[i].Label = $"(face {i + 1})";

            foreach (var grid in grids)
                yield return grid;
        }

        /// <summary>
        /// Attempts to project a near-planar mesh onto its best-fit plane (computed from its
        /// outer boundary loop) and return a single CalcGrid boundary from the resulting polygon.
        ///
        /// Two gates protect against false positives on non-coplanar meshes:
        ///   1. Normal variance gate — every face normal must be within
        ///      <see cref="PlanarNormalVarianceDot"/> of the best-fit normal.
        ///   2. Plane-fit tolerance — max vertex excursion from the plane must be under
        ///      <see cref="PlanarFitTolerance"/> internal units.
        ///
        /// Returns null when either gate fails — the caller will fall back to the per-face splitter.
        /// </summary>
        internal static CalcGrid? TryGetPlanarFitGrid(Mesh mesh, Guid drawingId, CalcGridProps props, ProjectSettings? settings = null, BoundingBox? clipBox = null)
        {
            if (mesh.Indices == null || mesh.Indices.Length < 3 || mesh.Vertices == null)
                return null;

            // Step 1: Canonical vertices and triangles by position (shared prerequisite)
            if (!TryGetCanonicalMeshTriangles(mesh, out var canonicalVerts, out var canonicalTriIndices))
                return null;

            // Step 2: boundary loops
            var loops = TraceBoundaryLoops(canonicalVerts, canonicalTriIndices);
            if (loops.Count == 0) return null;
            // Select the loop with the largest polygon area as the boundary loop
            XYZ[] boundaryVerts = loops.OrderByDescending(l => Polygon.PolygonNormalArea(l).Area).First();
            if (boundaryVerts.Length < 3) return null;

            // Step 3: best-fit plane normal from the boundary loop vertices.
            var bestFitNormal = ThreeD.ComputeNormal(boundaryVerts);
            // Two gates follow: triangle normals, then vertex excursion. The first failing gate
            // returns null, which sends the caller to the per-face splitter.
            if (bestFitNormal.Magnitude < 0.00001)
                return null;  // vertices are collinear — no valid plane

            // Step 4: Mesh-wide face normal variance gate. Any non-degenerate triangle whose normal
            // differs from the best-fit normal by more than the tolerance belongs to a non-coplanar
            // feature; rejecting here sends the caller to the per-face splitter.
            for (int i = 0; i < mesh.Indices.Length / 3; i++)
            {
                var v0 = mesh.Vertices[mesh.Indices[i * 3]];
                var v1 = mesh.Vertices[mesh.Indices[i * 3 + 1]];
                var v2 = mesh.Vertices[mesh.Indices[i * 3 + 2]];
                if (ThreeD.TriangleArea(v0, v1, v2) < 0.00001)
                    continue;
                var triNormal = ThreeD.ComputeNormal(new[] { v0, v1, v2 });
                // The absolute dot is used so triangles with reversed winding on the same plane
                // still pass. 0.9848 allows about 10° of deviation.
                if (Math.Abs(XYZ.DotProduct(bestFitNormal, triNormal)) < PlanarNormalVarianceDot)
                    return null;
            }
            var anchorVertex = boundaryVerts[0];

            // Step 5: plane-fit error against the best-fit plane
            double maxError = ThreeD.MaxPlaneExcursion(boundaryVerts, anchorVertex, bestFitNormal);
            // Zero excursion also returns null: a perfectly flat mesh with several face groups is
            // left to the per-face splitter, since this path only handles near-planar meshes.
            if (maxError <= 0.00001 || maxError > PlanarFitTolerance)
                return null;

            // Step 6: project boundary onto the best-fit plane
            double planeD = XYZ.DotProduct(bestFitNormal, anchorVertex);
            var projected = boundaryVerts
                .Select(v => v - bestFitNormal * (XYZ.DotProduct(bestFitNormal, v) - planeD))
                .ToArray();
            // Projection keeps vertex order, but ComputeNormal may point the other way. Reversing
            // aligns the grid with the best-fit normal.
            if (ThreeD.ComputeNormal(projected) != bestFitNormal)
                projected = projected.Reverse().ToArray();

            CalcGrid grid = CalcGrid.CreateCalcGrid(projected, drawingId);
            grid.ColumnSpacing = props.ColumnSpacing;
            grid.RowSpacing = props.RowSpacing;
            grid.Detail = CalcGrid.GetDetail(grid.Normal, props.Workplane == 0);
            ApplyDefaultSettings(grid, settings);

            // Add interior loops as masking boundaries (holes), projected onto the same plane
            // as the outer loop.
            foreach (var loop in loops.Where(l => l != boundaryVerts))
            {
                var projectedLoop = loop
                    .Select(v => v - bestFitNormal * (XYZ.DotProduct(bestFitNormal, v) - planeD))
                    .ToArray();
                grid.AddMaskingBoundary(projectedLoop);
            }

            if (props.Workplane != 0)
                grid.Move(grid.Normal * props.Workplane);
            else
                grid.Move(grid.Normal * PlanarFitClearance);  // lift slightly above surface when no workplane offset is set

            return grid;
        }

        private static bool TryGetCanonicalMeshTriangles(
            Mesh mesh,
            out XYZ[] canonicalVerts,
            out List<int> canonicalTriIndices)
        {
            canonicalVerts = Array.Empty<XYZ>();
            canonicalTriIndices = new List<int>();

            if (mesh.Indices == null || mesh.Indices.Length < 3 ||
                mesh.Vertices == null || mesh.Vertices.Length < 3)
                return false;

            // Deduplicate positions on a fixed 1e-5 internal-unit grid so adjacent triangles
            // that reference slightly different coordinates for the same vertex share an index.
            var posToIdx = new Dictionary<(long, long, long), int>();
            var canonicalList = new List<int>();
            // Maps every raw vertex index to its canonical index. The first raw vertex at each
            // rounded position becomes the representative.
            var rawToCanonical = new int[mesh.Vertices.Length];

            for (int i = 0; i < mesh.Vertices.Length; i++)
            {
                var v = mesh.Vertices[i];
                // Coordinates are scaled by about 1e5 and rounded, so positions within roughly
                // 0.5e-5 share a key. For example, x = 1.000004 and 1.000001 both give key 100000.
                // Very large coordinates could exceed the long range.
                var key = (
                    (long)Math.Round(v.X * 99999.99999999999),
                    (long)Math.Round(v.Y * 99999.99999999999),
                    (long)Math.Round(v.Z * 99999.99999999999));
                if (!posToIdx.TryGetValue(key, out int canonIdx))
                {
                    canonIdx = canonicalList.Count;
                    posToIdx[key] = canonIdx;
                    canonicalList.Add(i);
                }
                rawToCanonical[i] = canonIdx;
            }

            canonicalVerts = canonicalList.Select(ri => mesh.Vertices[ri]).ToArray();

            // Step 2: Skip degenerate triangles AND build canonical triangle index list
            var indices = mesh.Indices;
            // A trailing partial triangle is ignored because the loop requires three remaining
            // indices.
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                int r0 = indices[t], r1 = indices[t + 1], r2 = indices[t + 2];
                // Out-of-range indices are skipped here rather than throwing.
                if (r0 < 0 || r1 < 0 || r2 < 0 ||
                    r0 >= mesh.Vertices.Length || r1 >= mesh.Vertices.Length || r2 >= mesh.Vertices.Length)
                    continue;

                var v0 = mesh.Vertices[r0];
                var v1 = mesh.Vertices[r1];
                var v2 = mesh.Vertices[r2];
                if (ThreeD.TriangleArea(v0, v1, v2) < 0.00001)
                    continue;  // skip degenerate triangles

                // Emit canonical triangle indices for boundary loop tracing
                canonicalTriIndices.Add(rawToCanonical[r0]);
                canonicalTriIndices.Add(rawToCanonical[r1]);
                canonicalTriIndices.Add(rawToCanonical[r2]);
            }

            // Fails when every triangle was degenerate or invalid.
            if (canonicalTriIndices.Count < 3)
                return false;

            return true;
        }

        /// <summary>
        /// Divides a mesh's faces into coplanar groups using a BFS flood-fill over shared edges.
        /// Two adjacent faces are placed in the same group only when:
        ///   (a) their normals are within <see cref="CoplanarAngleDot"/> (angular coplanarity), AND
        ///   (b) every vertex of the candidate face lies within <see cref="CoplanarVertexDistanceTol"/>
        ///       of the group's anchor plane (planarity against the anchor, not just
        ///       against the neighbor that was already accepted into the group).
        ///
        /// Checking each new face against the stored anchor normal/constant — rather than chaining
        /// offsets neighbor-to-neighbor — rejects a neighbor that sits within tolerance of another
        /// neighbor's plane but exceeds the tolerance from the anchor itself.
        /// </summary>
        private static IEnumerable<(XYZ normal, XYZ[] canonicalVerts, IList<int> canonicalIndices)> SplitIntoCoplanarGroups(Mesh mesh)
        {
            if (mesh.Indices == null || mesh.Indices.Length < 3 ||
                mesh.Vertices == null)
                yield break;

            // Step 1: Deduplicate coincident vertices by position on a fixed 1e-5 grid.
            var posToCanonical = new Dictionary<(long, long, long), int>();
            var canonicalToRaw = new List<int>();
            var rawToCanonical = new int[mesh.Vertices.Length];

            for (int r = 0; r < mesh.Vertices.Length; r++)
            {
                var v = mesh.Vertices[r];
                var key = (
                    (long)Math.Round(v.X * 99999.99999999999),
                    (long)Math.Round(v.Y * 99999.99999999999),
                    (long)Math.Round(v.Z * 99999.99999999999));
                if (!posToCanonical.TryGetValue(key, out int cIdx))
                {
                    cIdx = canonicalToRaw.Count;
                    posToCanonical[key] = cIdx;
                    canonicalToRaw.Add(r);
                }
                rawToCanonical[r] = cIdx;
            }

            var canonicalVerts = canonicalToRaw.Select(ri => mesh.Vertices[ri]).ToArray();

            // Step 2: Compute face normals (null for degenerate / zero-area triangles)
            int triCount = mesh.Indices.Length / 3;
            // A null normal marks a degenerate triangle. Such triangles never seed a group, never
            // join one, and add no adjacency edges. Raw indices are not range-checked here.
            var triNormals = new XYZ?[triCount];
            for (int t = 0; t < triCount; t++)
            {
                var p0 = mesh.Vertices[mesh.Indices[t * 3]];
                var p1 = mesh.Vertices[mesh.Indices[t * 3 + 1]];
                var p2 = mesh.Vertices[mesh.Indices[t * 3 + 2]];
                if (ThreeD.TriangleArea(p0, p1, p2) < 0.00001)
                    continue;  // leave as null = degenerate
                triNormals[t] = ThreeD.ComputeNormal(new[] { p0, p1, p2 });
            }

            // Step 3: Build edge → triangle adjacency list using canonical indices
            var edgeToTris = new Dictionary<(int, int), List<int>>();
            for (int t = 0; t < triCount; t++)
            {
                if (triNormals[t] == null) continue;
                int c0 = rawToCanonical[mesh.Indices[t * 3]];
                int c1 = rawToCanonical[mesh.Indices[t * 3 + 1]];
                int c2 = rawToCanonical[mesh.Indices[t * 3 + 2]];
                // Edges are stored as undirected (min,max) pairs, so neighbours sharing an edge
                // are found regardless of each triangle's winding.
                foreach (var edge in new[] {
                    (Math.Min(c0, c1), Math.Max(c0, c1)),
                    (Math.Min(c1, c2), Math.Max(c1, c2)),
                    (Math.Min(c0, c2), Math.Max(c0, c2)) })
                {
                    if (!edgeToTris.TryGetValue(edge, out var list))
                        edgeToTris[edge] = list = new List<int>();
                    list.Add(t);
                }
            }

            // Step 4: BFS flood-fill to assign each triangle to a coplanar group
            var merged = new bool[triCount];
            for (int startTri = 0; startTri < triCount; startTri++)
            {
                if (merged[startTri] || triNormals[startTri] == null)
                    continue;

                // Anchor: normal and plane constant (dot with any vertex on the plane) — both
                // stored so the per-vertex proximity check below compares against the true plane,
                // not a neighbor-propagated approximation of it.
                var refNormal   = triNormals[startTri]!.Value;
                var refVertex   = mesh.Vertices[mesh.Indices[startTri * 3]];
                // The anchor plane is fixed by the seed triangle's first vertex for the whole
                // flood fill, so drift cannot accumulate across a chain of faces.
                var refPlaneD   = XYZ.DotProduct(refNormal, refVertex);

                var group = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(startTri);
                // A triangle is marked when it is enqueued, not when it is dequeued, so it can
                // never be queued twice from different edges.
                merged[startTri] = true;

                while (queue.Count > 0)
                {
                    int cur = queue.Dequeue();
                    group.Add(cur);

                    int c0 = rawToCanonical[mesh.Indices[cur * 3]];
                    int c1 = rawToCanonical[mesh.Indices[cur * 3 + 1]];
                    int c2 = rawToCanonical[mesh.Indices[cur * 3 + 2]];
                    foreach (var edge in new[] {
                        (Math.Min(c0, c1), Math.Max(c0, c1)),
                        (Math.Min(c1, c2), Math.Max(c1, c2)),
                        (Math.Min(c0, c2), Math.Max(c0, c2)) })
                    {
                        if (!edgeToTris.TryGetValue(edge, out var neighbors)) continue;
                        foreach (int nb in neighbors)
                        {
                            if (merged[nb] || triNormals[nb] == null) continue;

                            // Test (a): angular coplanarity (absolute dot — same surface, either winding)
                            if (Math.Abs(XYZ.DotProduct(refNormal, triNormals[nb]!.Value)) < CoplanarAngleDot)
                                continue;

                            // Test (b): every vertex of the candidate face must lie within
                            // CoplanarVertexDistanceTol of the anchor plane. This rejects faces
                            // that are angularly aligned but sit far enough off the anchor plane
                            // (a column bump, elevator penthouse, wall step) that adding them to
                            // the coplanar group would smear grid points over the non-coplanar
                            // feature.
                            // Unsigned plane distance (abs) so faces on either side of the
                            // anchor plane still qualify.
                            bool nearAnchor = true;
                            for (int vi = 0; vi < 3 && nearAnchor; vi++)
                            {
                                var v = mesh.Vertices[mesh.Indices[nb * 3 + vi]];
                                // A vertex is rejected if it lies more than 0.0833 units from the
                                // anchor plane. For example, with refPlaneD 10, a vertex at dot
                                // 10.09 is rejected, while one at 10.05 is accepted.
                                if (Math.Abs(XYZ.DotProduct(refNormal, v) - refPlaneD) > CoplanarVertexDistanceTol)
                                    nearAnchor = false;
                            }
                            if (!nearAnchor)
                                continue;

                            // Assign neighbor to the group; the anchor plane stays fixed.
                            merged[nb] = true;
                            queue.Enqueue(nb);
                        }
                    }
                }

                // Map group triangle indices to canonical indices for boundary tracing
                var groupCanonicalIndices = new List<int>(group.Count * 3);
                foreach (int ti in group)
                {
                    groupCanonicalIndices.Add(rawToCanonical[mesh.Indices[ti * 3]]);
                    groupCanonicalIndices.Add(rawToCanonical[mesh.Indices[ti * 3 + 1]]);
                    groupCanonicalIndices.Add(rawToCanonical[mesh.Indices[ti * 3 + 2]]);
                }

                // Every group shares the same canonicalVerts array. Only the index list differs
                // per group.
                yield return (refNormal, canonicalVerts, groupCanonicalIndices);
            }
        }

        /// <summary>
        /// Traces all boundary loops of a triangle group. A directed edge is a boundary edge
        /// if its reverse does not appear in any triangle of the group. Loops with fewer than
        /// three vertices are dropped.
        /// </summary>
        private static IList<XYZ[]> TraceBoundaryLoops(XYZ[] canonicalVerts, IList<int> canonicalIndices)
        {
            var edgeCount = new Dictionary<(int, int), int>();
            for (int t = 0; t + 2 < canonicalIndices.Count; t += 3)
            {
                int i0 = canonicalIndices[t];
                int i1 = canonicalIndices[t + 1];
                int i2 = canonicalIndices[t + 2];
                foreach (var e in new[] { (i0, i1), (i1, i2), (i2, i0) })
                {
                    var key = (e.Item1, e.Item2);
                    // Directed edges are counted with their winding. An interior edge appears as
                    // (a,b) in one triangle and (b,a) in its neighbour.
                    edgeCount[key] = edgeCount.TryGetValue(key, out int c) ? c + 1 : 1;
                }
            }

            var nextMap = new Dictionary<int, int>();
            foreach (var kvp in edgeCount)
            {
                var (a, b) = kvp.Key;
                // A directed edge whose reverse is absent is a boundary edge. If several boundary
                // edges leave the same vertex, the last one written wins, which can merge or cut
                // loops at pinch points.
                if (!edgeCount.ContainsKey((b, a)))
                    nextMap[a] = b;
            }

            var loops = new List<XYZ[]>();
            var visited = new HashSet<int>();

            foreach (int start in nextMap.Keys)
            {
                if (visited.Contains(start)) continue;
                var loopVerts = new List<int>();
                int cur = start;
                // Safety bounds the walk to the number of boundary edges, so a malformed next map
                // cannot loop forever.
                int safety = nextMap.Count + 1;
                while (nextMap.TryGetValue(cur, out int next) && safety-- > 0)
                {
                    visited.Add(cur);
                    loopVerts.Add(cur);
                    cur = next;
                    if (cur == start) break;
                }
                // Open chains that never return to start are still kept if they have at least
                // three vertices.
                if (loopVerts.Count >= 3)
                    loops.Add(loopVerts.Select(vi => canonicalVerts[vi]).ToArray());
            }

            return loops;
        }

        internal void Execute()
        {
            if (vertices.Count > 2)
            {
                EntityChange etc = new EntityChange();
                etc.Label = "Calc grid created";
                try
                {
                    string userLabel = "";
                    string userDetail = "";
                    if (DefaultProperties is CalcGridNamedProps props)
                    {
                        if (!string.IsNullOrWhiteSpace(props.Detail))
                            userDetail = props.Detail;
                        if (!String.IsNullOrWhiteSpace(props.Label))
                            userLabel = props.Label;
                        // Detail is cleared on the shared properties so the next grid from this
                        // command does not inherit this one's detail text.
                        props.Detail = "";
                    }

                    ProjectSettings? settings = project.GetEntityType<ProjectSettings>().FirstOrDefault();
                    var grid = GetGridForVertexList(vertices, settings);
                    grid.Label = GetUniqueGridName(project, drawingId, userLabel);
                    grid.Detail = string.IsNullOrEmpty(userDetail) ? CalcGrid.GetDetailSurface(grid.Normal) : userDetail;
                    etc.TrackAdded(grid);
                    var result = project.CommitChange(etc);
                    OnEnded(new DesignerCommandResult() { Status = "Calc grid created", Success = true, Entities = result });
                }
                catch(Exception ex)
                {
                    OnEnded(new DesignerCommandResult() { Status = "Invalid grid boundary", Success = false, Entities = null, Exception = ex });
                }
            }
            else
                OnEnded(new DesignerCommandResult() { Status = "Not enough points to create boundary", Success = false, Entities = null });
        }

        internal static string GetUniqueGridName(IProjectData data, Guid drawingId, string? userName, string defaultName = "Grid")
        {
            return GetUniqueGridName(data.GetDrawingEntityType<CalcGrid>(drawingId).ToList(), drawingId, userName, defaultName);
        }

        internal static string GetUniqueGridName(List<CalcGrid> grids, Guid drawingId, string? userName, string defaultName = "Grid")
        {
            var existingGridNames = grids.Select(x => x.Label).ToList();
            // A name is used as given only when it is non-empty and not already taken. Otherwise a
            // numbered suffix is added to it or to the default.
            bool isUnique = !(string.IsNullOrEmpty(userName) || existingGridNames.Any(g => g == userName));
            if (isUnique)
                return userName!;
            else if (!string.IsNullOrEmpty(userName))
                return GetUniqueName(userName!, existingGridNames);
            else
                return GetUniqueName(defaultName, existingGridNames);
        }

        private static string GetUniqueName(string baseName, IEnumerable<string> existingNames)
        {
            if (!existingNames.Contains(baseName))
                return baseName!;
            int suffix = 1;
            string candidateName;
            do
            {
                // The first free suffix starting at 1 is used. For example, with "Grid" and "Grid
                // 1" taken, the result is "Grid 2".
                candidateName = $"{baseName} {suffix}";
                suffix++;
            } while (existingNames.Contains(candidateName));
            return candidateName;
        }

        private void Execute(List<BaseDrawingEntity> loops)
        {
            CalcGridProps props = new CalcGridProps(DisplayName);
            string userLabel = "";
            if (DefaultProperties is CalcGridNamedProps namedProps)
            {
                props = namedProps;
                userLabel = namedProps.Label;
                namedProps.Detail = "";
            }
            EntityChange etc = new EntityChange();
            etc.Label = "Calc grids created";
            var existingGrids = project.GetDrawingEntityType<CalcGrid>(drawingId).ToList();
            // The starting suffix is based on the existing grid count, so surface grid numbers
            // continue after earlier grids. GetUniqueGridName still resolves any collision.
            int suffix = existingGrids.Count + 1;
            ProjectSettings? settings = project.GetEntityType<ProjectSettings>().FirstOrDefault();
            foreach (var loop in loops)
            {
                if (loop is Region region)
                {
                    try
                    {
                        var grid = GetGridForEntity(region, drawingId, props, settings);
                        if (grid == null) continue;
                        grid.Label = GetUniqueGridName(existingGrids, drawingId, region.Label, "Room Grid");
                        existingGrids.Add(grid);  // track so the next sibling gets a distinct name
                        etc.TrackAdded(grid);
                    }
                    catch { continue; }
                }
                else if (loop is Mesh m)
                {
                    try
                    {
                        var grids = GetGridsForEntity(m, drawingId, props, settings, ClipBoundary).ToList();
                        foreach (var grid in grids)
                        {
                            string name = string.IsNullOrEmpty(userLabel) ? "Surface Grid" : userLabel;
                            if (grids.Count > 1)
                                grid.Label = $"{name} {m.Id.ToString().Substring(0, 4)} {suffix++}";
                            else
                                grid.Label = $"{name} {suffix++}";
                            grid.Label = GetUniqueGridName(existingGrids, drawingId, grid.Label, "Surface Grid");
                            existingGrids.Add(grid);  // track so the next grid gets a distinct name
                            etc.TrackAdded(grid);
                        }
                    }
                    catch { continue;}
                }
                else if (loop is Polygon polyLoop)
                {
                    // Polygon loops get no project settings and no try/catch, so an exception here
                    // propagates out of Execute.
                    var grid = GetGridForVertexList(polyLoop.Vertices);
                    grid.Label = GetUniqueGridName(existingGrids, drawingId, userLabel);
                    existingGrids.Add(grid);
                    etc.TrackAdded(grid);
                }
            }

            if (etc.GetAdded().Count > 0)
            {
                var result = project.CommitChange(etc);
                OnEnded(new DesignerCommandResult() { Status = "Calc grids created", Success = true, Entities = result });
            }
            else
                OnEnded(new DesignerCommandResult() { Status = "Invalid boundaries", Success = false, Entities = null });
        }

        public override void Start()
        {
            vertices.Clear();
            if(SelectedEntities != null && SelectedEntities.Count > 0)
            {
                List<BaseDrawingEntity> loops = new List<BaseDrawingEntity>();
                foreach (var item in SelectedEntities)
                {
                    if (item is Polygon polygon)
                        loops.Add(polygon);
                    else if (item is Mesh mesh)
                        loops.Add(mesh);
                    else if (item is Region r)
                    {
                        loops.Add(r);
                    }
                }
                // This must be set before Execute so selection-based polygon grids skip the
                // camera-facing flip.
                surfaceGrid = true;
                Execute(loops);
            }
            else
                OnStatusChanged(new DesignerCommandStatus("Left click to start Calc Grid boundary"));
        }

        public override bool PointSelected(RawPickData point)
        {
            PickPointData snap = GetSnap(point, vertices);
            if(vertices.Count > 0)
            {
                // Clicking the first vertex closes the boundary and runs Execute. The click then
                // falls through, and the point is added only if it differs from the last vertex.
                if (snap.Point == vertices[0])
                    Execute();
                if (snap.Point != vertices.Last())
                {
                    vertices.Add(snap.Point);
                    UpdateStatus();
                    return true;
                }
            }
            else
            {
                vertices.Add(snap.Point);
                UpdateStatus();
                return true;
            }
            return false;
        }

        private void UpdateStatus()
        {
            if (vertices.Count > 1)
                OnStatusChanged(new DesignerCommandStatus($"Boundary has {vertices.Count} verticies, left click to add more or right click to complete.", HasUndoableSteps(), "remove last vertex"));
            else
                OnStatusChanged(new DesignerCommandStatus($"Left click to add another vertex", HasUndoableSteps(), "remove last vertex"));
        }

        public override bool StepComplete()
        {
            Execute();
            return true;
        }

        public override bool HasUndoableSteps()
        {
            // Each placed vertex is one undoable step. UndoStep removes them from the end.
            return vertices.Count > 0;
        }

        public override void UndoStep()
        {
            if (vertices.Count > 0)
                vertices.RemoveAt(vertices.Count - 1);
            UpdateStatus();
        }
    }
}
