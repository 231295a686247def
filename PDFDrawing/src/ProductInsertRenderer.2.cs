/*
 * Draws a product insert onto a PDF page in three layers: an optional stroke-only photometric web,
 * then the block symbol, then an optional text tag, so later layers paint over earlier ones. Each
 * symbol vertex is scaled per axis, placed in the world by the insert's orientation and base
 * point, then mapped to the page by the shared WorldToPageTransform. Polygons, 3D polylines and
 * meshes are drawn; any other symbol entity is skipped. Meshes are reduced to the outline of their
 * projected convex hull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;
using PdfSharp.Drawing;

namespace PDFDrawing
{
    /// <summary>
    /// Renders a <see cref="ProductInsert"/> entity.
    /// The photometric web is drawn (stroke only) only when <see cref="ProductInsert.ShowPhotometricWeb"/> is <c>true</c>.
    /// </summary>
    internal sealed class ProductInsertRenderer : IEntityRenderer
    {
        /// <summary>
        /// Lower bound on the tag font size, so a small drawing scale cannot shrink it toward zero.
        /// </summary>
        private const double MinFontPt = 1.0;
        /// <summary>
        /// The tag's text height is fixed in world units, so it scales with the drawing.
        /// </summary>
        private const double TagTextHeightWorldUnits = 1.0;

        public bool CanRender(BaseDrawingEntity entity) => entity is ProductInsert;

        public void Render(BaseDrawingEntity entity, XGraphics gfx, WorldToPageTransform transform)
        {
            // A direct cast, so a non-ProductInsert entity throws here; callers are expected to
            // check CanRender first.
            var insert = (ProductInsert)entity;

            if (insert.ShowPhotometricWeb)
            {
                if (insert.PhotometricWeb?.Symbol != null)
                {
                    // Forcing stroke-only keeps the web from hiding the block symbol drawn over
                    // it.
                    RenderSymbol(insert.PhotometricWeb.Symbol, gfx, insert, transform, forceStrokeOnly: true);
                }
            }

            if (insert.BlockDefinition?.Symbol != null)
            {
                RenderSymbol(insert.BlockDefinition.Symbol, gfx, insert, transform, forceStrokeOnly: false);
            }

            if (insert.ShowTag && !string.IsNullOrEmpty(insert.Tag))
            {
                RenderTag(insert, gfx, transform);
            }
        }

        private static void RenderSymbol(IEnumerable<BaseDrawingEntity> symbol,
            XGraphics gfx, ProductInsert insert, WorldToPageTransform transform, bool forceStrokeOnly)
        {
            foreach (var sym in symbol)
            {
                if (sym is Polygon poly)
                {
                    RenderPolygon(poly, gfx, insert, transform, forceStrokeOnly);
                }
                else if (sym is Polyline3 line3)
                {
                    RenderPolyline3(line3, gfx, insert, transform);
                }
                else if (sym is Mesh mesh)
                {
                    RenderMesh(mesh, gfx, insert, transform);
                }
            }
        }

        /// <summary>
        /// Pen widths here are page points and do not follow the drawing scale.
        /// </summary>
        private static void RenderPolygon(Polygon poly, XGraphics gfx,
            ProductInsert insert, WorldToPageTransform transform, bool forceStrokeOnly)
        {
            // Fewer than three vertices cannot enclose an area, so the polygon is skipped.
            if (poly.Vertices.Length < 3)
            {
                return;
            }

            var pagePoints = poly.Vertices
                .Select(v => TransformSymbolVertex(v, insert, transform))
                .ToArray();

            var col = poly.Color;
            var xColor = XColor.FromArgb(col.A, col.R, col.G, col.B);
            var pen = new XPen(xColor, 0.25);

            // Winding fill also fills self-overlapping regions, which even-odd fill would leave
            // empty.
            if (poly.IsFilled && !forceStrokeOnly)
            {
                var brush = new XSolidBrush(xColor);
                gfx.DrawPolygon(pen, brush, pagePoints, XFillMode.Winding);
            }
            else
            {
                gfx.DrawPolygon(pen, pagePoints);
            }
        }

        private static void RenderPolyline3(Polyline3 line, XGraphics gfx,
            ProductInsert insert, WorldToPageTransform transform)
        {
            if (line.Vertices.Length < 2)
            {
                return;
            }

            var pagePoints = line.Vertices
                .Select(v => TransformSymbolVertex(v, insert, transform))
                .ToArray();

            var col = line.Color;
            var pen = new XPen(XColor.FromArgb(col.A, col.R, col.G, col.B), 0.5);
            // Draws consecutive segments from the first vertex to the last without closing the
            // path, so n vertices give n−1 lines.
            for (var i = 0; i < pagePoints.Length - 1; i++)
            {
                gfx.DrawLine(pen, pagePoints[i], pagePoints[i + 1]);
            }
        }

        private static void RenderMesh(Mesh mesh, XGraphics gfx,
            ProductInsert insert, WorldToPageTransform transform)
        {
            if (mesh.Vertices.Length < 3)
            {
                return;
            }

            // The hull is found in page coordinates, after projection; the mesh's own faces are
            // not used.
            var pts = mesh.Vertices.Select(v => TransformSymbolVertex(v, insert, transform)).ToArray();
            var hull = ConvexHull(pts);
            if (hull.Length < 3)
            {
                return;
            }

            var col = mesh.Color;
            var pen = new XPen(XColor.FromArgb(col.A, col.R, col.G, col.B), 0.25);
            gfx.DrawPolygon(pen, hull);
        }

        /// <summary>Convex hull via Gift Wrapping — caller guarantees <c>pts.Length &gt;= 3</c>.</summary>
        private static XPoint[] ConvexHull(XPoint[] pts)
        {
            // Three or fewer points are returned unchanged, in their input order.
            if (pts.Length <= 3)
            {
                return pts;
            }

            var hull = new List<XPoint>();

            var leftmost = 0;
            for (var i = 1; i < pts.Length; i++)
            {
                // Strict less-than keeps the first point on a tie, so the leftmost point is a hull
                // vertex and the loop can stop when it returns there.
                if (pts[i].X < pts[leftmost].X)
                {
                    leftmost = i;
                }
            }

            var current = leftmost;
            do
            {
                hull.Add(pts[current]);
                var next = (current + 1) % pts.Length;
                for (var i = 0; i < pts.Length; i++)
                {
                    // A negative cross product means pts[i] lies right of current→next, so it
                    // replaces next; after the scan no point lies right of the chosen edge.
                    // Collinear points (zero) do not replace the candidate.
                    if (CrossProduct(pts[current], pts[next], pts[i]) < 0)
                    {
                        next = i;
                    }
                }

                current = next;
            }
            while (current != leftmost && hull.Count <= pts.Length);

            return hull.ToArray();
        }

        private static double CrossProduct(XPoint o, XPoint a, XPoint b)
        {
            // Z component of (a−o)×(b−o); e.g. o(0,0), a(1,0), b(0,1) gives 1·1 − 0·0 = 1.
            return ((a.X - o.X) * (b.Y - o.Y)) - ((a.Y - o.Y) * (b.X - o.X));
        }

        private static void RenderTag(ProductInsert insert, XGraphics gfx, WorldToPageTransform transform)
        {
            // Recompute point size from the same scale the transform uses (world units → points).
            // Transform() returns only page coordinates, so we cannot read a scale factor from it.
            var fontSizePt = Math.Max(MinFontPt, transform.WorldUnitsToPoints(TagTextHeightWorldUnits));
            // E.g. a scale of 0.5 gives 0.5 pt, which Math.Max raises to MinFontPt, 1 pt.
            var font = new XFont("Arial", fontSizePt);
            var brush = XBrushes.Black;
            // The tag offset is added in world space and is not scaled or rotated by the insert's
            // transform.
            var tagWorldPos = insert.Basepoint + insert.TagOffset;
            var pagePos = transform.Transform(tagWorldPos.X, tagWorldPos.Y);
            gfx.DrawString(insert.Tag, font, brush, pagePos);
        }

        private static XPoint TransformSymbolVertex(XYZ localVert, ProductInsert insert, WorldToPageTransform transform)
        {
            var scale = insert.Transform.Scale;
            // Per-axis scale is applied in local space before orientation; e.g. local (2,1,0) with
            // scale (3,3,1) becomes (6,3,0).
            var scaled = new XYZ(localVert.X * scale.X, localVert.Y * scale.Y, localVert.Z * scale.Z);
            var world = insert.OrientationMatrix.TransformLocalLocationToWorld(scaled, insert.Basepoint);
            // Z is dropped here; only world X and Y reach the page.
            return transform.Transform(world.X, world.Y);
        }
    }
}
