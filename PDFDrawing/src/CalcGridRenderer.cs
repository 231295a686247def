/*
 * Draws a calculation grid entity on a PDF page in layers: an optional colour heatmap of its point
 * values, the boundary outline, cross markers at calculation points, numeric value labels and a
 * multi-line results summary. Render picks the layers from the grid's flags and calculation state,
 * then draws them in a fixed order so the outline and text sit on top of the fill. For the
 * heatmap, each point is mapped to integer lattice coordinates, and the lattice is padded outward
 * where the boundary reaches past it. Each complete cell is then filled with bilinearly shaded
 * sub-quads; if no complete cell exists, each point gets one flat square. All geometry keeps only
 * world X and Y before the page transform.
 */
using System.Collections.Generic;
using System.Linq;
using ColorMathHSV = DomainData.ColorMath.ColorHSV;
using CalcGrid = DomainData.DrawingEntity.CalcGrid;
using Colour = System.Drawing.Color;
using DrawingEntity = DomainData.DrawingEntity.BaseDrawingEntity;
using PointValue = DomainData.Calc.PointValue;
using XYZ = DomainData.DrawingEntity.XYZ;
using XBrush = PdfSharp.Drawing.XBrush;
using XColor = PdfSharp.Drawing.XColor;
using XFillMode = PdfSharp.Drawing.XFillMode;
using XFont = PdfSharp.Drawing.XFont;
using XGraphics = PdfSharp.Drawing.XGraphics;
using XPen = PdfSharp.Drawing.XPen;
using XPoint = PdfSharp.Drawing.XPoint;
using XSize = PdfSharp.Drawing.XSize;
using XSolidBrush = PdfSharp.Drawing.XSolidBrush;

namespace PDFDrawing;

internal sealed class CalcGridRenderer : IEntityRenderer
{
    /// <summary>
    /// Lower bound for the label font size in points, so a tiny TextSize still yields a usable
    /// font.
    /// </summary>
    private const double MinFontPt = 1.0;
    /// <summary>
    /// How far the grid normal's Z may sit from 1 and still count as horizontal.
    /// </summary>
    private const double HorizontalNormalTolerance = 1e-6;

    /// <summary>
    /// Number of sub-quads along each side of a heatmap cell; 4 gives 16 fills per cell, and values
    /// below 1 are treated as 1.
    /// </summary>
    public int SubdivisionsPerCell { get; set; } = 4;
    /// <summary>
    /// Heatmap fill opacity from 0 to 1; it is scaled to an alpha byte and clamped to 0..255.
    /// </summary>
    public double HeatmapOpacity { get; set; } = 0.7;

    public bool CanRender(DrawingEntity entity) => entity is CalcGrid;

    public void Render(DrawingEntity entity, XGraphics gfx, WorldToPageTransform transform)
    {
        var grid = (CalcGrid)entity;
        Colour gridColor = grid.Color;
        XColor xColor = XColor.FromArgb(gridColor.A, gridColor.R, gridColor.G, gridColor.B);
        XPen pen = new(xColor, 0.5);
        // Values, the summary and the heatmap are drawn only while the grid is Calculated or
        // Updating; in any other state only the outline and, if enabled, the point markers appear.
        bool hasData = grid.State is CalcGrid.CalculationState.Calculated
                                  or CalcGrid.CalculationState.Updating;

        // The heatmap is limited to grids whose normal has Z close to 1, because its geometry uses
        // only X and Y.
        if (grid.ShowHeatmap && hasData && IsHorizontal(grid))
            RenderHeatmap(grid, gfx, transform);

        // The outline is drawn after the heatmap so it stays visible over the fill.
        RenderBoundary(grid, gfx, transform, pen);

        // TextSize is in world units; it is converted to points and kept at least MinFontPt.
        double fontSizePt = System.Math.Max(MinFontPt, transform.WorldUnitsToPoints(grid.TextSize));
        XFont font = new("Arial", fontSizePt);
        XSolidBrush brush = new(xColor);

        if (grid.ShowPoints) RenderPoints(grid, gfx, transform, pen);
        if (grid.ShowValues && hasData) RenderValues(grid, gfx, transform, font, brush, fontSizePt);
        // Results is checked for null here, and RenderSummary relies on that check.
        if (grid.ShowSummary && hasData && grid.Results is not null)
            RenderSummary(grid, gfx, transform, font, brush, fontSizePt);
    }

    // ── Bilinear heatmap ──────────────────────────────────────────────────────

    private void RenderHeatmap(CalcGrid grid, XGraphics gfx, WorldToPageTransform transform)
    {
        PointValue[] pointValues = grid.GetCalcPointsLocationWithValue();
        // With no points there is no colour range and nothing to shade.
        if (pointValues.Length == 0) return;

        // One minimum and maximum over all points fixes the colour scale, so every cell is shaded
        // against the same range.
        float dataMin = pointValues.Min(pv => pv.Value);
        float dataMax = pointValues.Max(pv => pv.Value);
        int alpha = System.Math.Clamp((int)System.Math.Round(HeatmapOpacity * 255.0), 0, 255);

        // The grid's base point and axes convert world locations into lattice coordinates in both
        // BuildGridIndex and ExtendIndexToBoundary.
        var (basepoint, gridX, gridY) = grid.GetGridPlane();

        var index = BuildGridIndex(pointValues, basepoint, gridX, gridY,
                                   grid.ColumnSpacing, grid.RowSpacing);
        if (index.Count == 0) return;
        // Padding adds at most one ring of synthetic points beyond the outermost ones, so cells
        // can cover the area out to the outline.
        ExtendIndexToBoundary(index, grid, basepoint, gridX, gridY, grid.ColumnSpacing, grid.RowSpacing);

        // The bounds are read after padding so the added rows and columns take part in the loops.
        int minIB = index.Keys.Min(k => k.i), maxIB = index.Keys.Max(k => k.i);
        int minJB = index.Keys.Min(k => k.j), maxJB = index.Keys.Max(k => k.j);

        int s = System.Math.Max(1, SubdivisionsPerCell);
        bool renderedAny = false;

        // Each key (i, j) is the first corner of a cell, so the loops stop one short of the
        // maximum because the cell also needs i + 1 and j + 1.
        for (int i = minIB; i < maxIB; i++)
        {
            for (int j = minJB; j < maxJB; j++)
            {
                // A cell is drawn only when all four corners exist, so holes in the lattice leave
                // gaps; p10 is the neighbour along the key's second element, which Bilinear
                // weights with u.
                if (index.TryGetValue((i, j),     out var p00) &&
                    index.TryGetValue((i, j + 1), out var p10) &&
                    index.TryGetValue((i + 1, j), out var p01) &&
                    index.TryGetValue((i + 1, j + 1), out var p11))
                {
                    renderedAny = true;
                    RenderCell(p00, p10, p01, p11, s, gfx, transform, dataMin, dataMax, alpha);
                }
            }
        }

        // For example, a single row of points forms no complete cell, so each point is drawn as
        // its own square instead.
        if (!renderedAny)
            RenderFlatHeatmap(pointValues, grid.ColumnSpacing, grid.RowSpacing, gfx, transform, dataMin, dataMax, alpha);
    }

    /// <summary>
    /// Projects each point onto the grid axes, divides by the spacing and rounds. For example, 2.9
    /// along gridX with column spacing 1 and 1.1 along gridY with row spacing 0.5 give column 3 and
    /// row 2, stored under key (2, 3): the first element is the row offset and the second the
    /// column offset. When two points round to the same key, the later one replaces the earlier.
    /// </summary>
    private static Dictionary<(int i, int j), PointValue> BuildGridIndex(PointValue[] pointValues,
        XYZ basepoint, XYZ gridX, XYZ gridY, double colSpacing, double rowSpacing)
    {
        var index = new Dictionary<(int, int), PointValue>(pointValues.Length);
        foreach (var pv in pointValues)
        {
            XYZ d = pv.Location - basepoint;
            int i = (int)System.Math.Round(d.DotProduct(gridX) / colSpacing);
            int j = (int)System.Math.Round(d.DotProduct(gridY) / rowSpacing);
            index[(j, i)] = pv;
        }
        return index;
    }

    /// <summary>
    /// Converts boundary vertices to fractional column and row coordinates the same way as
    /// BuildGridIndex, without rounding. The column range iLo..iHi is compared with the key's
    /// second element and the row range jLo..jHi with the first. The lattice is left unchanged when
    /// it holds fewer than two points or the boundary has no vertices.
    /// </summary>
    private static void ExtendIndexToBoundary(
        Dictionary<(int i, int j), PointValue> index,
        CalcGrid grid,
        XYZ basepoint, XYZ gridX, XYZ gridY,
        double colSpacing, double rowSpacing)
    {
        if (index.Count < 2) return;

        int minI = index.Keys.Min(k => k.i);
        int maxI = index.Keys.Max(k => k.i);
        int minJ = index.Keys.Min(k => k.j);
        int maxJ = index.Keys.Max(k => k.j);

        XYZ[] boundary = grid.Get3DVerticies(repeatStart: false);
        if (boundary.Length == 0) return;

        // These starting values make the first vertex set both ends of each range.
        double iLo = double.MaxValue, iHi = double.MinValue;
        double jLo = double.MaxValue, jHi = double.MinValue;
        foreach (XYZ v in boundary)
        {
            XYZ d = v - basepoint;
            double fi = d.DotProduct(gridX) / colSpacing;
            double fj = d.DotProduct(gridY) / rowSpacing;
            iLo = System.Math.Min(iLo, fi); iHi = System.Math.Max(iHi, fi);
            jLo = System.Math.Min(jLo, fj); jHi = System.Math.Max(jHi, fj);
        }

        // When the boundary lies within the points' range on every side, nothing is added.
        if (iLo >= minJ && iHi <= maxJ && jLo >= minI && jHi <= maxI) return;

        // For example, minimum column 0 with the boundary reaching column -0.5 gives deficit 0.5.
        // Each edge point then gets a partner under column -1, placed half of its step from the
        // inner neighbour further out. Its value is extrapolated along the same slope: edge 10 and
        // inner 8 give 11.
        if (iLo < minJ)
        {
            double deficit = minJ - iLo;
            for (int i = minI; i <= maxI; i++)
            {
                if (!index.TryGetValue((i, minJ), out PointValue edge)) continue;
                XYZ loc; float val;
                if (index.TryGetValue((i, minJ + 1), out PointValue inner))
                {
                    XYZ ab = edge.Location - inner.Location;
                    loc = new XYZ(edge.Location.X + ab.X * deficit,
                                  edge.Location.Y + ab.Y * deficit,
                                  edge.Location.Z + ab.Z * deficit);
                    val = edge.Value + (edge.Value - inner.Value) * (float)deficit;
                }
                else
                {
                    loc = new XYZ(edge.Location.X - gridX.X * colSpacing * deficit,
                                  edge.Location.Y - gridX.Y * colSpacing * deficit,
                                  edge.Location.Z - gridX.Z * colSpacing * deficit);
                    val = edge.Value;
                }
                // TryAdd keeps any entry already stored under that key.
                index.TryAdd((i, minJ - 1), new PointValue { Location = loc, Value = val });
            }
        }

        // Mirrors the low side for columns past the highest one, stepping forward along gridX.
        if (iHi > maxJ)
        {
            double excess = iHi - maxJ;
            for (int i = minI; i <= maxI; i++)
            {
                if (!index.TryGetValue((i, maxJ), out PointValue edge)) continue;
                XYZ loc; float val;
                if (index.TryGetValue((i, maxJ - 1), out PointValue inner))
                {
                    XYZ ab = edge.Location - inner.Location;
                    loc = new XYZ(edge.Location.X + ab.X * excess,
                                  edge.Location.Y + ab.Y * excess,
                                  edge.Location.Z + ab.Z * excess);
                    val = edge.Value + (edge.Value - inner.Value) * (float)excess;
                }
                else
                {
                    loc = new XYZ(edge.Location.X + gridX.X * colSpacing * excess,
                                  edge.Location.Y + gridX.Y * colSpacing * excess,
                                  edge.Location.Z + gridX.Z * colSpacing * excess);
                    val = edge.Value;
                }
                index.TryAdd((i, maxJ + 1), new PointValue { Location = loc, Value = val });
            }
        }

        // The range is recomputed after column padding so the row padding below also covers the
        // new columns, filling the lattice corners.
        int newMinJ = index.Keys.Min(k => k.j);
        int newMaxJ = index.Keys.Max(k => k.j);

        // Adds a row below the lowest one, stepping back along gridY when no inner neighbour
        // exists.
        if (jLo < minI)
        {
            double deficit = minI - jLo;
            for (int j = newMinJ; j <= newMaxJ; j++)
            {
                if (!index.TryGetValue((minI, j), out PointValue edge)) continue;
                XYZ loc; float val;
                if (index.TryGetValue((minI + 1, j), out PointValue inner))
                {
                    XYZ ab = edge.Location - inner.Location;
                    loc = new XYZ(edge.Location.X + ab.X * deficit,
                                  edge.Location.Y + ab.Y * deficit,
                                  edge.Location.Z + ab.Z * deficit);
                    val = edge.Value + (edge.Value - inner.Value) * (float)deficit;
                }
                else
                {
                    loc = new XYZ(edge.Location.X - gridY.X * rowSpacing * deficit,
                                  edge.Location.Y - gridY.Y * rowSpacing * deficit,
                                  edge.Location.Z - gridY.Z * rowSpacing * deficit);
                    val = edge.Value;
                }
                index.TryAdd((minI - 1, j), new PointValue { Location = loc, Value = val });
            }
        }

        // Adds a row above the highest one, stepping forward along gridY when no inner neighbour
        // exists.
        if (jHi > maxI)
        {
            double excess = jHi - maxI;
            for (int j = newMinJ; j <= newMaxJ; j++)
            {
                if (!index.TryGetValue((maxI, j), out PointValue edge)) continue;
                XYZ loc; float val;
                if (index.TryGetValue((maxI - 1, j), out PointValue inner))
                {
                    XYZ ab = edge.Location - inner.Location;
                    loc = new XYZ(edge.Location.X + ab.X * excess,
                                  edge.Location.Y + ab.Y * excess,
                                  edge.Location.Z + ab.Z * excess);
                    val = edge.Value + (edge.Value - inner.Value) * (float)excess;
                }
                else
                {
                    loc = new XYZ(edge.Location.X + gridY.X * rowSpacing * excess,
                                  edge.Location.Y + gridY.Y * rowSpacing * excess,
                                  edge.Location.Z + gridY.Z * rowSpacing * excess);
                    val = edge.Value;
                }
                index.TryAdd((maxI + 1, j), new PointValue { Location = loc, Value = val });
            }
        }
    }

    /// <summary>
    /// Splits the cell into s × s sub-quads over u and v from 0 to 1. Each sub-quad gets one colour
    /// from the bilinear value at its centre. Its corners come from bilinear interpolation of the
    /// four corner locations, so skewed or padded cells are followed. For example, with s = 4,
    /// sub-quad (1, 0) spans u 0.25..0.5 and v 0..0.25 and is coloured by the value at (0.375,
    /// 0.125).
    /// </summary>
    private static void RenderCell(PointValue p00, PointValue p10, PointValue p01, PointValue p11,
                                   int s, XGraphics gfx, WorldToPageTransform transform,
                                   float dataMin, float dataMax, int alpha)
    {
        for (int si = 0; si < s; si++)
        {
            for (int sj = 0; sj < s; sj++)
            {
                double u0 = (double)si       / s, u1 = (double)(si + 1) / s;
                double v0 = (double)sj       / s, v1 = (double)(sj + 1) / s;

                float  c  = Bilinear((u0 + u1) / 2, (v0 + v1) / 2,
                                     p00.Value, p10.Value, p01.Value, p11.Value);
                XColor fill = HeatmapColor(c, dataMin, dataMax, alpha);

                XPoint[] corners =
                [
                    PagePt(u0, v0, p00, p10, p01, p11, transform),
                    PagePt(u1, v0, p00, p10, p01, p11, transform),
                    PagePt(u1, v1, p00, p10, p01, p11, transform),
                    PagePt(u0, v1, p00, p10, p01, p11, transform),
                ];
                gfx.DrawPolygon(new XSolidBrush(fill), corners, XFillMode.Winding);
            }
        }
    }

    /// <summary>
    /// Draws a square one column spacing wide and one row spacing tall centred on each point,
    /// aligned to world X and Y regardless of the grid axes.
    /// </summary>
    private static void RenderFlatHeatmap(PointValue[] pointValues,
        double colSpacing, double rowSpacing,
        XGraphics gfx, WorldToPageTransform transform,
        float dataMin, float dataMax, int alpha)
    {
        foreach (PointValue pv in pointValues)
        {
            XColor fill = HeatmapColor(pv.Value, dataMin, dataMax, alpha);
            double hx = colSpacing / 2, hy = rowSpacing / 2;
            double cx = pv.Location.X,  cy = pv.Location.Y;
            XPoint[] corners =
            [
                transform.Transform(cx - hx, cy - hy),
                transform.Transform(cx + hx, cy - hy),
                transform.Transform(cx + hx, cy + hy),
                transform.Transform(cx - hx, cy + hy),
            ];
            gfx.DrawPolygon(new XSolidBrush(fill), corners, XFillMode.Winding);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static bool IsHorizontal(CalcGrid grid)
        => System.Math.Abs(grid.Normal.Z - 1.0) < HorizontalNormalTolerance;

    /// <summary>
    /// Normalises the value to t in 0..1 over the data range and uses hue (1 − t) × 2/3 at full
    /// saturation and value, so the minimum gets hue 2/3 and the maximum 0. For example, range
    /// 100..300 and value 250 give t = 0.75 and hue ≈ 0.167. When min equals max, every value gets
    /// t = 0.
    /// </summary>
    private static XColor HeatmapColor(float value, float dataMin, float dataMax, int alpha)
    {
        float t = dataMax > dataMin
            ? System.Math.Clamp((value - dataMin) / (dataMax - dataMin), 0f, 1f)
            : 0f;
        Colour rgb = ColorMathHSV.ToRGBColor(new ColorMathHSV((1f - t) * (2f / 3f), 1f, 1f));
        return XColor.FromArgb(alpha, rgb.R, rgb.G, rgb.B);
    }

    /// <summary>
    /// Finds the world X and Y of (u, v) inside the cell by bilinear interpolation of the corner
    /// locations, then maps them to the page; Z is dropped and the coordinates pass through float.
    /// </summary>
    private static XPoint PagePt(double u, double v,
         PointValue p00, PointValue p10, PointValue p01, PointValue p11,
         WorldToPageTransform transform)
    {
        float wx = Bilinear(u, v, p00.Location.X, p10.Location.X, p01.Location.X, p11.Location.X);
        float wy = Bilinear(u, v, p00.Location.Y, p10.Location.Y, p01.Location.Y, p11.Location.Y);
        return transform.Transform(wx, wy);
    }

    /// <summary>
    /// At (0,0) this returns q00, at (1,0) q10, at (0,1) q01 and at (1,1) q11. For example, q
    /// values 0, 10, 20, 30 at (0.5, 0.5) give 15, the mean of all four.
    /// </summary>
    private static float Bilinear(double u, double v, double q00, double q10, double q01, double q11)
        => (float)((1 - u) * (1 - v) * q00 + u * (1 - v) * q10 +
                   (1 - u) * v * q01 + u * v * q11);

    // ── Boundary / points / labels ────────────────────────────────────────────

    private static void RenderBoundary(CalcGrid grid, XGraphics gfx, WorldToPageTransform transform, XPen pen)
    {
        // repeatStart is false because DrawPolygon closes the outline itself; fewer than two
        // vertices draw nothing.
        XYZ[] verts = grid.Get3DVerticies(repeatStart: false);
        if (verts.Length < 2) return;

        XPoint[] points = verts.Select(v => transform.Transform(v.X, v.Y)).ToArray();
        gfx.DrawPolygon(pen, points);
    }

    private static void RenderPoints(CalcGrid grid, XGraphics gfx, WorldToPageTransform transform, XPen pen)
    {
        // Each arm of the cross is half the text height in points, at least 1 point, so markers
        // scale with the labels.
        double size = System.Math.Max(1.0, transform.WorldUnitsToPoints(grid.TextSize) / 2);
        foreach (XYZ loc in grid.GetCalcPointLocations())
        {
            XPoint pt = transform.Transform(loc.X, loc.Y);
            gfx.DrawLine(pen, new XPoint(pt.X - size, pt.Y), new XPoint(pt.X + size, pt.Y));
            gfx.DrawLine(pen, new XPoint(pt.X, pt.Y - size), new XPoint(pt.X, pt.Y + size));
        }
    }

    private static void RenderValues(CalcGrid grid, XGraphics gfx, WorldToPageTransform transform,
                                     XFont font, XBrush brush, double fontPt)
    {
        // For example, DisplayPrecision 2 gives "F2", which formats 3.5 as "3.50".
        string format = $"F{grid.DisplayPrecision}";
        // The label is centred horizontally on its point and raised 0.6 font sizes, since page Y
        // grows downward.
        double yOffset = fontPt * 0.6;
        foreach (PointValue pv in grid.GetCalcPointsLocationWithValue())
        {
            XPoint centre = transform.Transform(pv.Location.X, pv.Location.Y);
            string text = pv.Value.ToString(format);
            XSize size = gfx.MeasureString(text, font);
            gfx.DrawString(text, font, brush,
                new XPoint(centre.X - size.Width / 2, centre.Y - yOffset));
        }
    }

    private static void RenderSummary(CalcGrid grid, XGraphics gfx, WorldToPageTransform transform,
                                      XFont font, XBrush brush, double fontPt)
    {
        XYZ center = grid.GridCenterWorld();
        XPoint centre = transform.Transform(center.X, center.Y);
        // Summary lines are spaced at 1.4 times the font size, starting at the grid centre and
        // left-aligned there.
        double lineHeight = fontPt * 1.4;
        // Trimming also strips carriage returns from "\r\n" text; blank lines are skipped but keep
        // their slot, because the offset uses i.
        string[] lines = grid.Results!.Summary.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;
            gfx.DrawString(line, font, brush,
                new XPoint(centre.X, centre.Y + i * lineHeight));
        }
    }
}
