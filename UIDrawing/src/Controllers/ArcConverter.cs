using System;
using System.Collections.Generic;
using DomainData.DrawingEntity;

namespace UIDrawing.Controllers;

/// <summary>
/// Converts a drawing arc into a display arc on the plane its transform places it, drawn in its
/// colour, dash pattern and thickness.
/// </summary>
internal sealed class ArcConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.Arc);

    public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var arc = (DomainData.DrawingEntity.Arc)entity;
        var wireAt = new Display.AttributeSystem.WireAt(Converters.ColorToDisplay(arc.Color),
            Converters.LineStyleToDisplay(arc.Style.Pattern), arc.Style.Thickness, zIndex);
        var plane = Converters.PlaneFromCoordAndMatrix(arc.Transform);
        return [new Display.Entities.Arc(id, plane, arc.Radius, arc.StartAngle, arc.EndAngle, wireAt)];
    }
}
