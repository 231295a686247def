using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

/// <summary>
/// Converts a 3D polyline into one display polyline using its own colour, dash pattern and
/// thickness.
/// </summary>
internal sealed class Polyline3Converter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.Polyline3);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var polyline = (DomainData.DrawingEntity.Polyline3)entity;
        var wireAt = new WireAt(Converters.ColorToDisplay(polyline.Color), Converters.LineStyleToDisplay(polyline.Style.Pattern), polyline.Style.Thickness);
        var display = new PolyLine(id, Converters.XYZToDisplay(polyline.Vertices), wireAt);
        return [display];
    }
}
