/*
 * Converts a Revit polyline into one display polyline whose look comes from the context's polygon
 * edge style, not from the polyline's own colour or style.
 */
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

internal sealed class RevitPolyline3Converter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.RevitPolyline3);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var polyline = (DomainData.DrawingEntity.RevitPolyline3)entity;
        // Revit polylines use the same style as polygons/edges
        var display = new PolyLine(id, Converters.XYZToDisplay(polyline.Vertices), context.PolygonEdgeStyle);
        return [display];
    }
}
