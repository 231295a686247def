/*
 * Converts a screen-space line into one screen-space polyline. Its 2D vertices are lifted to 3D
 * display points, and it keeps its colour while the pattern is fixed to continuous and the width
 * to 2.
 */
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

internal sealed class ScreenSpaceLineConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.ScreenSpaceLine);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var line = (DomainData.DrawingEntity.ScreenSpaceLine)entity;
        var wireAt = new WireAt(Converters.ColorToDisplay(line.Color), LineStyle.continuous, 2);
        var display = new SS_PolyLine(id, Converters.XYToDisplay3D(line.Vertices), wireAt);
        return [display];
    }
}
