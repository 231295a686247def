/*
 * Supplies the pieces shared by the calc grid and calc path converters: a summary text, point
 * markers with value labels, and a heat-map texture fill. Limits are first resolved to absolute
 * thresholds by ResolveThreshold and then used to recolour points. The heat map is drawn only
 * after HeatMappable confirms that the points spread over at least two axes.
 */
using System;
using System.Collections.Generic;
using Display;
using Math = Display.Math;
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Project;
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

/// <summary>
/// Shared helper methods used by calc converters.
/// </summary>
internal static class CalcConversionHelpers
{
    /// <summary>
    /// Builds the "Min | Avg | Max" summary or "Not Calculated" text entity for a calc grid.
    /// </summary>
    internal static List<Display.Entities.Entity> CreateCalcSummary(CalcGrid grid, uint id)
    {
        var objects = new List<Display.Entities.Entity>();
        // If the summary is hidden the list is empty, so callers can append the result
        // unconditionally.
        if (!grid.ShowSummary)
            return objects;
        var at = new ScreenTextAt(Converters.ColorToDisplay(grid.Color), false,
            default(Math.Vector2), "Arial", VerticalJustify.bottom, HorizontalJustify.right, 1);
        // Falls back to the "Not Calculated" text until results exist.
        var text = "Not Calculated";
        if (grid.Results is not null)
            text = grid.Results.ShortSummary;
        var summaryText = new ScreenText(id, text,
            Converters.XYZToDisplay(grid.SummaryLocationWorld()), grid.TextSize, at);
        objects.Add(summaryText);
        return objects;
    }

    /// <summary>
    /// Resolves a <see cref="CalcLimit"/> to an absolute threshold value using the current grid result.
    /// </summary>
    internal static float? ResolveThreshold(CalcLimit? limit, Result? results, int gridPrecision)
    {
        // A missing limit, or one set to None, means no threshold, so no point takes a limit
        // colour.
        if (limit is null || limit.Mode == CalcLimitMode.None)
            return null;

        // Min and Max follow the current results and yield null when there are none. CustomValue
        // ignores the results: for example, 12.345 at precision 1 becomes 12.3.
        return limit.Mode switch
        {
            CalcLimitMode.Min => results is not null ? MathF.Round(results.@Minimum, gridPrecision) : null,
            CalcLimitMode.Max => results is not null ? MathF.Round(results.@Maximum, gridPrecision) : null,
            CalcLimitMode.CustomValue => (float?)System.Math.Round(limit.CustomValue, gridPrecision),
            _ => null
        };
    }

    /// <summary>
    /// Builds the point display entities (markers and value text) for a calc grid,
    /// applying limit threshold colours where configured.
    /// </summary>
    internal static List<Display.Entities.Entity> CreateCalcPoints(ICalcArea grid, uint id)
    {
        var aggregateItem = new List<Display.Entities.Entity>();
        // The display precision drives the number format; for example, precision 2 gives "N2",
        // which shows two decimals with group separators.
        var sprintFormat = $"N{grid.DisplayPrecision}";
        var calcGrid = grid as CalcGrid;
        // Limits exist only on a CalcGrid; for other calc areas both thresholds are null and every
        // point keeps the grid colour.
        float? lowerThreshold = ResolveThreshold(calcGrid?.LowerLimit, grid.Results, grid.DisplayPrecision);
        float? upperThreshold = ResolveThreshold(calcGrid?.UpperLimit, grid.Results, grid.DisplayPrecision);
        var lowerColor = calcGrid?.LowerLimit?.Color ?? CalcLimit.DefaultLowerColor;
        var upperColor = calcGrid?.UpperLimit?.Color ?? CalcLimit.DefaultUpperColor;

        foreach (var t in grid.GetCalcPointsLocationWithValue())
        {
            // Colouring compares a value rounded to the display precision, so it matches the shown
            // number. For example, 9.96 at precision 1 rounds to 10.0 and meets a lower threshold
            // of 10.
            float rounded = MathF.Round(t.Value, grid.DisplayPrecision);

            System.Drawing.Color pointColor;
            // The lower limit is tested first, so it wins when a value satisfies both limits. Both
            // comparisons include the threshold itself.
            if (lowerThreshold.HasValue && rounded <= lowerThreshold.Value)
                pointColor = lowerColor;
            else if (upperThreshold.HasValue && rounded >= upperThreshold.Value)
                pointColor = upperColor;
            else
                pointColor = grid.Color;

            if (grid.ShowPoints)
            {
                var pointAt = new PointAt(Converters.ColorToDisplay(pointColor), PointStyle.circle);
                var point = new Display.Entities.Point(id, Converters.XYZToDisplay(t.Location), pointAt);
                aggregateItem.Add(point);
            }

            if (grid.ShowValues)
            {
                // Only a successful calculation shows plain values, and an incomplete one shows
                // them wrapped in angle brackets. Any other state shows no text even when values
                // are enabled.
                if (grid.@State == CalcGrid.CalculationState.Success)
                {
                    var okMark = new GridText(id,
                        DomainData.Project.Units.ShowValue(t.Value, DomainData.Project.Units.UnitKind.Illuminance).ToString(sprintFormat),
                        Converters.XYZToDisplay(t.Location),
                        grid.TextSize,
                        new GridTextAt(Converters.ColorToDisplay(pointColor), Converters.XYZToDisplay(grid.Normal), 1));
                    aggregateItem.Add(okMark);
                }
                else if (grid.@State == CalcGrid.CalculationState.Incomplete)
                {
                    var okMark = new GridText(id,
                        "<" + DomainData.Project.Units.ShowValue(t.Value, DomainData.Project.Units.UnitKind.Illuminance).ToString(sprintFormat) + ">",
                        Converters.XYZToDisplay(t.Location),
                        grid.TextSize,
                        new GridTextAt(Converters.ColorToDisplay(pointColor), Converters.XYZToDisplay(grid.Normal), 1));
                    aggregateItem.Add(okMark);
                }
            }
        }

        return aggregateItem;
    }

    /// <summary>
    /// Builds the heat-map texture fill entity for a calc grid.
    /// </summary>
    internal static List<Display.Entities.Entity> CreateGridHeatMap(CalcGrid grid, uint id)
    {
        // An unset grid has no values to map, so no fill is produced.
        if (grid.@State == CalcGrid.CalculationState.Unset)
            return [];

        (var pts, var vals) = grid.GetSortedValues();

        // The heat map is skipped when the points vary along fewer than two axes, or when it is
        // turned off.
        if (!HeatMappable(pts) || !grid.ShowHeatmap)
            return [];

        var displayGridPoints = Converters.XYZToDisplay(pts);

        (var gridOrigin, var p2, var p3) = grid.GetGridPlane();
        var textureZeroPoint = new Math.Plane(Converters.XYZToDisplay(gridOrigin), Converters.XYZToDisplay(p2), Converters.XYZToDisplay(p3));
        var tessellator = new LibTessDotNet.Tess();
        // The tessellation needs at least three outline vertices. The world masks are passed to it
        // together with the outline.
        if (grid.Get3DVerticies(true).Length < 3)
            return [];
        var gridTesselation = Tessellation.FromPolygon(
            new Polygon(grid.Get3DVerticies(true), grid.DrawingId),
            tessellator,
            grid.GridMasksWorld());
        // The texture is built from the grid values relative to the grid plane. Texture
        // coordinates are then computed for each tessellated vertex so that the image lies on the
        // triangulated outline.
        var displayTexture = Display.Entities.Data.DataGrid.Generate_PixelData(textureZeroPoint, displayGridPoints, vals);
        var textCoords = Display.Entities.Data.DataGrid.Generate_TextureCoords(textureZeroPoint, displayGridPoints, vals,
            gridTesselation.Vertices);

        var textData = new Math.VertexData(gridTesselation.Vertices);
        textData.Add_Normals(gridTesselation.Normals);
        textData.Add_TextureCoords_2D(textCoords);
        textData.Add_Indices(gridTesselation.Indices);
        var att = new TextureFillAt(true, false, 0.6f, 2);
        var pd = new TextureFill(id, textData, displayTexture, att);
        var aggregateItem = new List<Display.Entities.Entity> { pd };

        return aggregateItem;
    }

    /// <summary>
    /// Returns true when the points vary along at least two axes (heatmappable).
    /// </summary>
    internal static bool HeatMappable(XYZ[] pts)
    {
        // Each set collects the distinct coordinates on one axis.
        var xPoints = new HashSet<double>();
        var yPoints = new HashSet<double>();
        var zPoints = new HashSet<double>();
        foreach (var item in pts)
        {
            _ = xPoints.Add(item.X);
            _ = yPoints.Add(item.Y);
            _ = zPoints.Add(item.Z);
        }

        // Returns false only when at most one axis has more than one distinct value. For example,
        // points spread in X and Y at a constant Z return true, while points that differ only in X
        // return false. An empty array also returns false.
        if (xPoints.Count <= 1 || yPoints.Count <= 1)
        {
            if (xPoints.Count <= 1 || zPoints.Count <= 1)
            {
                if (yPoints.Count <= 1 || zPoints.Count <= 1)
                    return false;
            }
        }

        return true;
    }
}
