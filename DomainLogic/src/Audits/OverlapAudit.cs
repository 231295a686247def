/*
 * Finds luminaire inserts whose symbols overlap and reports each connected group as one warning.
 * Each pair of visible inserts with valid bounds passes a cheap bounds test before
 * DoSymbolsOverlap runs a separating-axis test on the world-space polygons. PolyNormal and
 * PolyEdges supply the axes, and IsSeparatedOnAxis compares projections within a tolerance.
 * AddConflict merges overlapping pairs into id groups, and each group becomes one result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DomainData.DrawingEntity;
using DomainData.Entity.Audit;
using DomainData.Project;

using DomainLogic.Services;

namespace DomainLogic.Audits;

internal class OverlapAudit : BaseAuditLogic
{
    public OverlapAudit(IProjectData data) : base(data) { }

    public override string AuditName => "Overlap";
    public override string AuditDescription => "Audits the luminaire inserts for overlapping symbols.";

    // Minimal overlap threshold in project units (tolerance for floating point comparison)
    private const double OverlapTolerance = 0.001;
    /// <summary>
    /// Each unordered pair is compared once, so n inserts need up to n(n-1)/2 checks; for example,
    /// 4 inserts give 6.
    /// </summary>
    public override void ExecuteAudit()
    {
        AuditResults.Clear();
        var locations = ProductSchedule.GetAllCalcableLocations(_projectData);
        // Maps a group index to the ids of inserts that overlap each other directly or through a
        // shared insert.
        var conflicts = new Dictionary<int, List<Guid>>();

        for (int i = 0; i < locations.Length; i++)
        {
            ProductInsert insert1 = locations[i];
            BoundingBox bounds1 = insert1.BoundingBox();

            if (!insert1.IsVisible || bounds1 == null || bounds1.IsValid == false)
            {
                continue;
            }

            for (int j = i + 1; j < locations.Length; j++)
            {
                var insert2 = locations[j];

                if (!insert2.IsVisible)
                {
                    continue;
                }

                BoundingBox bounds2 = insert2.BoundingBox();
                if (bounds2 == null || bounds2.IsValid == false)
                {
                    continue;
                }

                if (bounds1.SpheresOverlap(bounds2))
                {
                    if (DoSymbolsOverlap(insert1, insert2))
                    {
                        conflicts = AddConflict(conflicts, new Guid[] { insert1.Id, insert2.Id });
                    }
                }
            }
        }
        // One result is made per group, and it lists the group's inserts in the order they appear
        // in locations.
        foreach (var conflict in conflicts)
        {
            var confvales = locations.Where(x => conflict.Value.Contains(x.Id)).Cast<IDrawingEntity>().ToList();
            AuditResult result = new(AuditName, "Luminaire symbols are overlapping. Move or Erase conflicts.", AuditSeverity.Warning, confvales, new QuickFix("Remove overlapping", QuickFix.ActionTypes.FixOverlapping));
            AuditResults.Add(result);
        }
    }

    /// <summary>
    /// Adds the pair to the first group that already holds either id, appending only ids not yet
    /// present. Otherwise it starts a group under key conflicts.Count, which is the next free key
    /// because groups are never removed. Example: the pairs (A,B), (C,D) and (B,E) give {0:[A,B,E],
    /// 1:[C,D]}.
    /// </summary>
    private static Dictionary<int, List<Guid>> AddConflict(Dictionary<int, List<Guid>> conflicts, Guid[] ids)
    {
        // if any of the id's already exist in another conflict
        // then that conflict should be updated and the result used.
        bool lFound = false;
        foreach (var c in conflicts)
        {
            if (lFound) { break; }
            foreach (var id in ids)
            {
                if (c.Value.Contains(id))
                {
                    foreach (var entry in ids)
                    {
                        if (!c.Value.Contains(entry))
                        {
                            c.Value.Add(entry);
                        }
                    }
                    lFound = true;
                    break;
                }
            }
        }
        if (!lFound)
        {
            conflicts[conflicts.Count] = new List<Guid>(ids);
        }
        return conflicts;
    }

    /// <summary>
    /// Returns false when either insert has no block definition or yields no polygons, so such
    /// inserts are never reported.
    /// </summary>
    private static bool DoSymbolsOverlap(ProductInsert insert1, ProductInsert insert2)
    {
        var definition1 = insert1.BlockDefinition;
        var definition2 = insert2.BlockDefinition;

        if (definition1 == null || definition2 == null)
        {
            return false;
        }

        var tris1 = GetTransformedPolygons(definition1, insert1.Transform);
        var tris2 = GetTransformedPolygons(definition2, insert2.Transform);

        if (tris1.Count == 0 || tris2.Count == 0)
        {
            return false;
        }

        // Combine all polygon vertices for each insert for proper OBB collision test
        // (SAT on combined bounding axes is more accurate than per-polygon tests for non-convex shapes,
        // but for the typical luminaire symbol the union of projections is exactly what we need)
        var allVerts1 = tris1.SelectMany(p => p).ToArray();
        // Because the vertices are pooled, each insert is tested as the convex hull of all its
        // polygons, so a symbol sitting inside another's concave notch counts as overlapping.
        var allVerts2 = tris2.SelectMany(p => p).ToArray();

        // Collect axes: normal of each polygon AND perpendicular edge crosses
        var axes = new List<XYZ>();
        // Axes are each polygon's unit normal plus the in-plane perpendicular of each edge.
        // Polygons with fewer than three vertices or a near-zero normal contribute no axes.
        foreach (var poly in tris1.Concat(tris2))
        {
            if (poly.Length < 3) continue;
            var polyNormal = PolyNormal(poly);
            if (polyNormal.Magnitude < 1e-10) continue;
            polyNormal = XYZ.Normalize(polyNormal);
            axes.Add(polyNormal);

            // Also add axes perpendicular to this polygon's edges (in plane)
            var edges = PolyEdges(poly);
            foreach (var edge in edges)
            {
                var cross = XYZ.CrossProduct(polyNormal, edge);
                if (cross.Magnitude > 1e-10)
                {
                    axes.Add(XYZ.Normalize(cross));
                }
            }
        }

        // SAT: check all axes
        foreach (var axis in axes)
        {
            // One separating axis proves there is no overlap. If no usable axes exist, the loop
            // finds none and true is returned.
            if (IsSeparatedOnAxis(allVerts1, allVerts2, axis))
            {
                return false; // separating axis found = no overlap
            }
        }

        return true; // no separating axis found = overlap
    }

    /// <summary>
    /// Maps the vertices of each Polygon and PlanerPolygon in the symbol to world space through the
    /// insert's rotation and basepoint. Other entity types are ignored.
    /// </summary>
    private static List<XYZ[]> GetTransformedPolygons(BlockDefinition symbol, Transform transform)
    {
        var result = new List<XYZ[]>();

        foreach (var entity in symbol.Symbol)
        {
            if (entity is Polygon poly)
            {
                var verts = poly.Vertices.Select(v =>
                    transform.Rotation.TransformLocalLocationToWorld(v, transform.Basepoint)
                ).ToArray();
                result.Add(verts);
            }
            else if (entity is PlanerPolygon pp)
            {
                var verts = pp.Get3DVerticies(false).Select(v =>
                    transform.Rotation.TransformLocalLocationToWorld(v, transform.Basepoint)
                ).ToArray();
                result.Add(verts);
            }
        }
        return result;
    }

    /// <summary>
    /// Projects both vertex sets onto the axis and compares the intervals, treating an overlap of
    /// up to OverlapTolerance as separated. Example: [0,1] and [0.9995,2] give 1 &lt;= 0.9995 +
    /// 0.001, so they count as separated.
    /// </summary>
    private static bool IsSeparatedOnAxis(XYZ[] verts1, XYZ[] verts2, XYZ axis)
    {
        double min1 = double.MaxValue, max1 = double.MinValue;
        foreach (var v in verts1)
        {
            var proj = XYZ.DotProduct(v, axis);
            if (proj < min1) min1 = proj;
            if (proj > max1) max1 = proj;
        }

        double min2 = double.MaxValue, max2 = double.MinValue;
        foreach (var v in verts2)
        {
            var proj = XYZ.DotProduct(v, axis);
            if (proj < min2) min2 = proj;
            if (proj > max2) max2 = proj;
        }

        // Degenerate case: both polygons project to same point (coincident)
        if (max1 - min1 < 1e-10 && max2 - min2 < 1e-10)
        {
            // This occurs, for example, on the shared normal of two flat symbols in one plane: the
            // points match, so the other axes decide.
            return Math.Abs(min1 - min2) > OverlapTolerance;
        }

        // Separated if there's a gap between their projections
        return (max2 <= min1 + OverlapTolerance) || (max1 <= min2 + OverlapTolerance);
    }

    /// <summary>
    /// Newell's method sums terms into a normal whose length is twice the polygon area; for the
    /// unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0) it yields (0,0,2). The modulo wraps the last
    /// vertex back to the first.
    /// </summary>
    private static XYZ PolyNormal(XYZ[] poly)
    {
        XYZ normal = new(0, 0, 0);
        for (int i = 0; i < poly.Length; i++)
        {
            var current = poly[i];
            var next = poly[(i + 1) % poly.Length];
            normal = new XYZ(
                normal.X + (current.Y - next.Y) * (current.Z + next.Z),
                normal.Y + (current.Z - next.Z) * (current.X + next.X),
                normal.Z + (current.X - next.X) * (current.Y + next.Y)
            );
        }
        return normal;
    }

    private static XYZ[] PolyEdges(XYZ[] poly)
    {
        var edges = new XYZ[poly.Length];
        for (int i = 0; i < poly.Length; i++)
        {
            edges[i] = poly[(i + 1) % poly.Length] - poly[i];
        }
        return edges;
    }
}
