/*
 * Contract for turning one drawing entity, with a uint id and a conversion context, into a list of
 * display entities.
 */
using Display.Entities;
using DomainData.DrawingEntity;
using System;
using System.Collections.Generic;

namespace UIDrawing.Controllers;

interface IDisplayEntityConverter
{
    Type EntityType { get; }

    List<Entity> Convert(uint id, IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0);
}
