using System.Collections.Generic;
using System.Linq;
using Display.Entities;
using Display.Geometry;
using Display.Math;
using Display.UI;

namespace Display.Picking
{
    /// <summary>
    /// Finds the model entities of the active view's scene under a window pixel or inside a
    /// window rectangle, by projecting what was added through the active camera. Ids come back
    /// once each, in the order the entities were added, or nearest first where depth sorted.
    /// </summary>
    public class Picking
    {
        /// <summary>How far from a line or point, in pixels, a pick still hits it.</summary>
        internal const double Tolerance = 4.0;

        private readonly DisplayContext context;

        internal Picking(DisplayContext context)
        {
            this.context = context;
        }

        public List<uint> GetEntityIds(int x, int y) =>
            Hits(context.ActiveScene.Model, new Vector2(x, y)).Select(h => h.Id).Distinct().ToList();

        public List<uint> GetEntityIds_DepthSorted(int x, int y) =>
            Hits(context.ActiveScene.Model, new Vector2(x, y)).OrderBy(h => h.Depth).Select(h => h.Id).Distinct().ToList();

        /// <summary>The ids of the items, inside the block instance(s) with instanceId, under the pixel, nearest first.</summary>
        public List<uint> From_Instance_DepthSorted(uint instanceId, int x, int y)
        {
            IEnumerable<Entity> items = context.ActiveScene.Model.Where(e => e.Id == instanceId).SelectMany(e => e.Children());
            return Hits(items, new Vector2(x, y)).OrderBy(h => h.Depth).Select(h => h.Id).Distinct().ToList();
        }

        /// <summary>The ids inside the window from start to end (window pixels), as the mode takes them.</summary>
        public List<uint> GetEntityIds_Window_2(Vector2 start, Vector2 end, WindowMode mode)
        {
            double x0 = System.Math.Min(start.X, end.X), x1 = System.Math.Max(start.X, end.X);
            double y0 = System.Math.Min(start.Y, end.Y), y1 = System.Math.Max(start.Y, end.Y);
            var ids = new List<uint>();
            foreach (Entity entity in context.ActiveScene.Model.Where(e => e.Pickable))
            {
                List<Vector2> points = ProjectedPoints(entity, out _);
                if (points.Count == 0)
                    continue;
                bool inside(Vector2 p) => p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1;
                bool take = mode == WindowMode.Left
                    ? points.All(inside)
                    : points.Any(inside) || Segments(entity, points).Any(s => Plane2D.SegmentCrossesBox(s.A, s.B, x0, y0, x1, y1));
                if (take && !ids.Contains(entity.Id))
                    ids.Add(entity.Id);
            }
            return ids;
        }

        private IEnumerable<(uint Id, double Depth)> Hits(IEnumerable<Entity> entities, Vector2 pixel)
        {
            foreach (Entity entity in entities.Where(e => e.Pickable))
                if (Hit(entity, pixel, out double depth))
                    yield return (entity.Id, depth);
        }

        /// <summary>A block or instance is hit where one of its items is.</summary>
        private bool Hit(Entity entity, Vector2 pixel, out double depth)
        {
            depth = double.MaxValue;
            List<Entity> children = entity.Children().ToList();
            if (children.Count > 0)
            {
                bool hit = false;
                foreach (Entity child in children.Where(c => c.Pickable))
                    if (Hit(child, pixel, out double d))
                    {
                        hit = true;
                        depth = System.Math.Min(depth, d);
                    }
                return hit;
            }
            List<Vector2> points = ProjectedPoints(entity, out depth);
            if (points.Count == 0)
                return false;
            if (points.Any(p => (p - pixel).Length <= Tolerance))
                return true;
            if (Segments(entity, points).Any(s => Plane2D.DistanceToSegment(pixel, s.A, s.B) <= Tolerance))
                return true;
            return entity.IsArea && Inside(entity, points, pixel);
        }

        /// <summary>
        /// The entity's points in window pixels, leaving out those the view's clipping cuts away
        /// or that cannot be projected; depth is that of the nearest point.
        /// </summary>
        private List<Vector2> ProjectedPoints(Entity entity, out double depth)
        {
            depth = double.MaxValue;
            var points = new List<Vector2>();
            ViewData view = context.ActiveView;
            foreach (Vector3 p in entity.ModelPoints())
            {
                if (entity.InScreenSpace)
                {
                    points.Add(new Vector2(p.X, p.Y));
                    depth = 0.0;
                    continue;
                }
                if (!view.Keeps(p) || !context.Project(p, out Vector2 pixel, out double d))
                    continue;
                points.Add(pixel);
                depth = System.Math.Min(depth, d);
            }
            return points;
        }

        private static IEnumerable<(Vector2 A, Vector2 B)> Segments(Entity entity, List<Vector2> points)
        {
            if (entity is VertexDataEntity && ((VertexDataEntity)entity).VertexData.Indices.Length >= 3)
            {
                int[] indices = ((VertexDataEntity)entity).VertexData.Indices;
                for (int i = 0; i + 2 < indices.Length; i += 3)
                    if (indices[i] < points.Count && indices[i + 1] < points.Count && indices[i + 2] < points.Count)
                    {
                        yield return (points[indices[i]], points[indices[i + 1]]);
                        yield return (points[indices[i + 1]], points[indices[i + 2]]);
                        yield return (points[indices[i + 2]], points[indices[i]]);
                    }
                yield break;
            }
            for (int i = 0; i + 1 < points.Count; i++)
                yield return (points[i], points[i + 1]);
            if (entity.Closed && points.Count > 2)
                yield return (points[points.Count - 1], points[0]);
        }

        /// <summary>Inside any of the triangles where the vertex data is indexed, else inside the outline.</summary>
        private static bool Inside(Entity entity, List<Vector2> points, Vector2 pixel)
        {
            if (entity is VertexDataEntity && ((VertexDataEntity)entity).VertexData.Indices.Length >= 3)
            {
                int[] indices = ((VertexDataEntity)entity).VertexData.Indices;
                for (int i = 0; i + 2 < indices.Length; i += 3)
                    if (indices[i] < points.Count && indices[i + 1] < points.Count && indices[i + 2] < points.Count
                        && Plane2D.InPolygon(new[] { points[indices[i]], points[indices[i + 1]], points[indices[i + 2]] }, pixel))
                        return true;
                return false;
            }
            return Plane2D.InPolygon(points, pixel);
        }
    }
}
