/*
 * Draws each path of a calc path as a long-dashed wire in the path's colour, then appends the calc
 * point markers and values from the shared helper. All entities carry the same display id.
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
/// Converts a <see cref="CalcPath"/> drawing entity to a display composite entity.
/// </summary>
internal sealed class CalcPathConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(CalcPath);

    public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity,
        DisplayConversionContext context, int zIndex = 0)
    {
        var cp = (CalcPath)entity;
        var objects = new List<Display.Entities.Entity>();
        var at = new WireAt(Converters.ColorToDisplay(cp.Color), LineStyle.longDash, 1.0);
        foreach (var path in cp.Paths)
        {
            // Only Polyline3 paths are drawn; any other path type is skipped without output.
            if (path is Polyline3 poly)
            {
                var zPath = new PolyLine(id, Converters.XYZToDisplay(poly.Vertices), at);
                objects.Add(zPath);
            }
        }

        // Grid calc points
        objects.AddRange(CalcConversionHelpers.CreateCalcPoints(cp, id));
        // Path wires come before points and labels in the returned list.
        return objects;
    }
}
