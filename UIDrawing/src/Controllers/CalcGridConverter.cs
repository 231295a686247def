/*
 * Builds a calc grid's display composite in a fixed order: a solid outline, the calc point markers
 * and values, a normal arrow at the grid centre, dotted mask outlines, the summary text, and
 * finally the heat-map fill. All parts carry the same display id. The summary and heat map may add
 * nothing, depending on the grid's flags and calculation state.
 */
using System;
using System.Collections.Generic;
using Display;
using Math = Display.Math;
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Project;
using Display.AttributeSystem;
using LineStyle = Display.AttributeSystem.LineStyle;
using Display.Entities;

namespace UIDrawing.Controllers;

/// <summary>
/// Converts a <see cref="CalcGrid"/> drawing entity to a display composite entity.
/// </summary>
internal sealed class CalcGridConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(CalcGrid);

    public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity,
        DisplayConversionContext context, int zIndex = 0)
    {
        var grid = (CalcGrid)entity;
        var objects = new List<Display.Entities.Entity>();

        // Outline
        var at = new WireAt(Converters.ColorToDisplay(grid.Color), LineStyle.solid, 1.0);
        // The outline uses the same vertex list that the heat map later tessellates.
        var gridOutline = new PolyLine(id, Converters.XYZToDisplay(grid.Get3DVerticies(true)), at);
        objects.Add(gridOutline);

        // Grid calc points
        objects.AddRange(CalcConversionHelpers.CreateCalcPoints(grid, id));

        // Arrow
        var arrowAt = new ArrowAt(Converters.ColorToDisplay(grid.Color), ArrowStyle.line, 1.0, false);
        var arrow = new Display.Entities.Arrow(id, Converters.XYZToDisplay(grid.GridCenterWorld()),
            Converters.XYZToDisplay(grid.Normal), arrowAt);
        objects.Add(arrow);

        // Masks
        var maskAt = new WireAt(Converters.ColorToDisplay(grid.Color), LineStyle.dot, 1.0);
        // Each mask polygon becomes its own dotted polyline, converted with the repeat-start
        // variant rather than the plain conversion used for the outline.
        foreach (var item in grid.GridMasksWorld())
        {
            var mask = new PolyLine(id, Converters.XYZToDisplayRepeatStart(item), maskAt);
            objects.Add(mask);
        }

        // Summary
        objects.AddRange(CalcConversionHelpers.CreateCalcSummary(grid, id));

        // Heat map
        objects.AddRange(CalcConversionHelpers.CreateGridHeatMap(grid, id));

        // Later entries in the list are the summary and heat map, which come after the wires and
        // points.
        return objects;
    }
}
