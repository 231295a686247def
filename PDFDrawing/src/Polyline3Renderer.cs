/*
 * Draws a Polyline3 entity as straight segments between consecutive vertices, in its own colour,
 * using only X and Y; nothing joins the last vertex back to the first.
 */
using System.Linq;
using Polyline3 = DomainData.DrawingEntity.Polyline3;
using XYZ = DomainData.DrawingEntity.XYZ;
using XColor = PdfSharp.Drawing.XColor;
using XGraphics = PdfSharp.Drawing.XGraphics;
using XPen = PdfSharp.Drawing.XPen;

namespace PDFDrawing;

internal sealed class Polyline3Renderer : IEntityRenderer
{
    private const double DefaultLineWidthPt = 0.25;

    public bool CanRender(DomainData.DrawingEntity.BaseDrawingEntity entity) => entity is Polyline3;

    public void Render(DomainData.DrawingEntity.BaseDrawingEntity entity, XGraphics gfx, WorldToPageTransform transform)
    {
        var pl = (Polyline3)entity;
        // With fewer than two vertices there is no segment to draw.
        if (pl.Vertices.Length < 2) return;

        // Thickness multiplies the 0.25 pt base width, so 2 gives 0.5 pt; a zero or negative
        // thickness falls back to 0.25 pt.
        double lineWidthPt = pl.Style.Thickness > 0
            ? pl.Style.Thickness * DefaultLineWidthPt
            : DefaultLineWidthPt;

        var colour = pl.Color;
        var pen = new XPen(XColor.FromArgb(colour.A, colour.R, colour.G, colour.B), lineWidthPt);

        var points = pl.Vertices.Select(v => transform.Transform(v.X, v.Y)).ToArray();
        for (int i = 0; i < points.Length - 1; i++)
            gfx.DrawLine(pen, points[i], points[i + 1]);
    }
}
