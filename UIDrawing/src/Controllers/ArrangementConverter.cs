using System;
using System.Collections.Generic;
using DomainData.DrawingEntity;

namespace UIDrawing.Controllers;

/// <summary>
/// Converts an arrangement by converting each of its generated instances through the context's
/// dispatch (so product and block inserts get their usual handling). Every instance is drawn under
/// the arrangement's display id, so picking any of them picks the arrangement.
/// </summary>
internal sealed class ArrangementConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.Arrangement.Arrangement);

    public List<Display.Entities.Entity> Convert(uint id, IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var arrangement = (DomainData.Arrangement.Arrangement)entity;
        var result = new List<Display.Entities.Entity>();
        foreach (var instance in arrangement.GetInstances())
            result.AddRange(context.Dispatch(id, instance, zIndex));
        return result;
    }
}
