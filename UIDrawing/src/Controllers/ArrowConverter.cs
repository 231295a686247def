/*
 * Turns a domain arrow into one display arrow at the same location and direction, coloured from
 * the arrow and drawn in line style. The second component of the attribute's vector is taken from
 * the direction's length.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Display;
using DomainData.DrawingEntity;
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

/// <summary>
/// Converts an <see cref="DomainData.DrawingEntity.Arrow"/> drawing entity to a display <see cref="Display.Entities.Arrow"/>.
/// </summary>
internal sealed class ArrowConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.Arrow);

    public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity,
        DisplayConversionContext context, int zIndex = 0)
    {
        // The cast throws when the entity is not a domain Arrow, so this method relies on callers
        // routing only the EntityType above to it.
        var arrow = (DomainData.DrawingEntity.Arrow)entity;
        var att = new ArrowAt(
            Converters.ColorToDisplay(arrow.Color),
            Display.AttributeSystem.ArrowStyle.line,
            new Display.Math.Vector2(1.0, arrow.Direction.Magnitude),
            false,
            false,
            5);
        var arrowEntity = new Display.Entities.Arrow(id,
            Converters.XYZToDisplay(arrow.Location),
            Converters.XYZToDisplay(arrow.Direction),
            att);
        // Returns a one-element list to satisfy the list-returning converter contract.
        return [arrowEntity];
    }
}
