namespace PDFDrawing;

using PdfSharp.Drawing;
using DomainData.DrawingEntity;

/// <summary>
/// Draws one ProductInsert: the photometric web first, then the block symbol, then the tag. Later
/// draws cover earlier ones, so the tag sits on top.
/// </summary>
internal sealed class ProductInsertRenderer : IEntityRenderer
{
    // Minimum tag font size in points
    private const double MinFontPt = 1.0;

    // Tag text height in world units
    private const double TagTextHeightWorldUnits = 1.0;

    public bool CanRender(BaseDrawingEntity entity)
        => entity is ProductInsert;

    public void Render(
        BaseDrawingEntity entity,
        XGraphics gfx,
        WorldToPageTransform transform)
    {
        // The cast throws for any other entity type, so callers must check CanRender first.
        ProductInsert insert = (ProductInsert)entity;

        // Render photometric web as outline only
        if (insert.ShowPhotometricWeb && insert.PhotometricWeb?.Symbol != null)
            RenderSymbol(insert.PhotometricWeb.Symbol, gfx, insert, transform, forceStrokeOnly: true);

        // Render block symbol (vertex data)
        if (insert.BlockDefinition?.Symbol != null)
            RenderSymbol(insert.BlockDefinition.Symbol, gfx, insert, transform, forceStrokeOnly: false);

        // Render tag
        if (insert.ShowTag && !string.IsNullOrEmpty(insert.Tag))
            RenderTag(insert, gfx, transform);
    }

    private static void RenderSymbol(
        System.Collections.Generic.IEnumerable<BaseDrawingEntity> symbol,
        XGraphics gfx,
        ProductInsert insert,
        WorldToPageTransform transform,
        bool forceStrokeOnly)
    {
        foreach (BaseDrawingEntity ent in symbol)
        {
            // Entity types other than these three are skipped silently.
            switch (ent)
            {
                case Polygon poly:
                    RenderPolygon(poly, gfx, insert, transform, forceStrokeOnly);
                    break;
                case Polyline3 line:
                    RenderPolyline3(line, gfx, insert, transform);
                    break;
                case Mesh mesh:
                    RenderMesh(mesh, gfx, insert, transform);
                    break;
            }
        }
    }

    /// <summary>
    /// Renders a Polygon (face) from a symbol definition.
    /// The insert's scale and orientation are applied to each vertex.
    /// </summary>
    private static void RenderPolygon(
        Polygon poly,
        XGraphics gfx,
        ProductInsert insert,
        WorldToPageTransform transform,
        bool forceStrokeOnly)
    {
        // Fewer than three vertices cannot enclose an area, so nothing is drawn.
        if (poly.Vertices.Length < 3) return;

        XPoint[] pts = poly.Vertices
            .Select(v => TransformSymbolVertex(v, insert, transform))
            .ToArray();

        System.Drawing.Color sysColor = poly.Color;
        XColor xColor = XColor.FromArgb(sysColor.A, sysColor.R, sysColor.G, sysColor.B);
        // The pen width is in page points, so lines keep the same thickness whatever the drawing
        // scale.
        XPen pen = new XPen(xColor, 0.25);

        if (poly.IsFilled && !forceStrokeOnly)
        {
            XSolidBrush brush = new XSolidBrush(xColor);
            // Winding fill paints self-overlapping parts of the face fully instead of leaving
            // holes.
            gfx.DrawPolygon(pen, brush, pts, XFillMode.Winding);
        }
        else
        {
            gfx.DrawPolygon(pen, pts);
        }
    }

    /// <summary>
    /// Renders a Polyline3 (edge) from a symbol definition.
    /// </summary>
    private static void RenderPolyline3(
        Polyline3 line,
        XGraphics gfx,
        ProductInsert insert,
        WorldToPageTransform transform)
    {
        // At least two vertices are needed to form one segment.
        if (line.Vertices.Length < 2) return;

        XPoint[] pts = line.Vertices
            .Select(v => TransformSymbolVertex(v, insert, transform))
            .ToArray();

        System.Drawing.Color sysColor = line.Color;
        XColor xColor = XColor.FromArgb(sysColor.A, sysColor.R, sysColor.G, sysColor.B);
        XPen pen = new XPen(xColor, 0.5);

        // The polyline is left open: the last vertex is never joined back to the first.
        for (int i = 0; i < pts.Length - 1; i++)
            gfx.DrawLine(pen, pts[i], pts[i + 1]);
    }

    /// <summary>
    /// Renders a Mesh from a symbol definition as the outline of its vertices.
    /// </summary>
    private static void RenderMesh(
        Mesh mesh,
        XGraphics gfx,
        ProductInsert insert,
        WorldToPageTransform transform)
    {
        if (mesh.Vertices.Length < 3) return;

        // Build a convex hull of mesh vertices for a simple outline
        XPoint[] pts = ConvexHull(mesh.Vertices
            .Select(v => TransformSymbolVertex(v, insert, transform))
            .ToArray());

        // The hull can shrink below three points when the vertices are collinear.
        if (pts.Length < 3) return;

        System.Drawing.Color sysColor = mesh.Color;
        XColor xColor = XColor.FromArgb(sysColor.A, sysColor.R, sysColor.G, sysColor.B);
        XPen pen = new XPen(xColor, 0.25);

        gfx.DrawPolygon(pen, pts);
    }

    private static void RenderTag(
        ProductInsert insert,
        XGraphics gfx,
        WorldToPageTransform transform)
    {
        // The tag is one world unit tall. At 0.4 pt per unit that is 0.4 pt, which the next line
        // raises to 1 pt so the tag stays visible.
        double tagSizePt = transform.WorldUnitsToPoints(TagTextHeightWorldUnits);
        tagSizePt = Math.Max(tagSizePt, MinFontPt);

        XFont font = new XFont("Arial", tagSizePt);
        XSolidBrush brush = XBrushes.Black;

        // Position the tag at the insert basepoint plus its tag offset
        XYZ tagPosition = insert.Basepoint + insert.TagOffset;
        // Only the basepoint and offset move the tag. The insert's scale and orientation are not
        // applied to it.
        XPoint pageTagPos = transform.Transform(tagPosition.X, tagPosition.Y);

        gfx.DrawString(insert.Tag, font, brush, pageTagPos);
    }

    // -----------------------------------------------------------------------
    // Geometry helpers
    // -----------------------------------------------------------------------

    private static XPoint TransformSymbolVertex(
        XYZ localVert,
        ProductInsert insert,
        WorldToPageTransform transform)
    {
        // Step 1: Apply symbol-definition scale XYZ
        XYZ scale = insert.Transform.Scale;
        // Scale is applied in the symbol's local axes before rotation. Reversing the order would
        // stretch the symbol along the world axes instead.
        var scaled = new XYZ(
            localVert.X * scale.X,
            localVert.Y * scale.Y,
            localVert.Z * scale.Z);

        // Step 2: Apply insert's 3x3 orientation matrix
        XYZ worldPoint = insert.OrientationMatrix.TransformLocalLocationToWorld(scaled, insert.Basepoint);

        // Step 3: Project 3D (X, Y) to 2D page (top-down orthographic).
        return transform.Transform(worldPoint.X, worldPoint.Y);
    }

    /// <summary>
    /// Gift-wrapping convex hull — returns the outline of a point set.
    /// Used to approximate mesh triangle-soup into a simple polygon outline.
    /// </summary>
    private static XPoint[] ConvexHull(XPoint[] pts)
    {
        // Three or fewer points are returned unchanged and in their original order.
        if (pts.Length <= 3) return pts;

        var hull = new List<XPoint>();

        // Find leftmost point
        int start = 0;
        for (int i = 1; i < pts.Length; i++)
        {
            // The leftmost point is always on the hull. On ties the lowest index wins.
            if (pts[i].X < pts[start].X) start = i;
        }

        int current = start;
        do
        {
            hull.Add(pts[current]);
            // Any point other than current works as the first candidate. The scan below replaces
            // it.
            int next = (current + 1) % pts.Length;

            for (int i = 0; i < pts.Length; i++)
            {
                double cross = CrossProduct(pts[current], pts[next], pts[i]);
                // A negative cross product means pts[i] lies further round than the current
                // candidate, so it becomes the new candidate. Collinear points (cross == 0) never
                // replace it.
                if (cross < 0) next = i;
            }

            current = next;
        } while (current != start && hull.Count <= pts.Length);

        return hull.ToArray();
    }

    /// <summary>
    /// Positive when o→a→b turns counter-clockwise in Y-up axes, zero when the points are
    /// collinear.
    /// </summary>
    private static double CrossProduct(XPoint o, XPoint a, XPoint b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
}
