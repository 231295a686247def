/*
 * Converts a region into polylines for the edge segments of each face, drawn in the context's
 * shared region edge style. If enabled, it adds a screen-space label at the region's label
 * position.
 */
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

internal sealed class RegionConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.Region);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var region = (DomainData.DrawingEntity.Region)entity;
        var display = new List<Entity>();

        // Convert region edges
        foreach (var mesh in region.Faces)
        {
            foreach (var edge in mesh.EdgeSegments)
            {
                // Only segments whose Length exceeds 2 become polylines; the rest are skipped.
                if (edge.Length > 2)
                {
                    var polyline = new PolyLine(id, Converters.XYZToDisplay(edge.Vertices), context.RegionEdgeStyle);
                    display.Add(polyline);
                }
            }
        }

        // Convert region label
        if (region.ShowLabel && !string.IsNullOrEmpty(region.Label))
        {
            // The label colour follows the settings' region colour, and its height reuses the
            // luminaire label height.
            var labelColor = new Display.Math.ColorRGBA(
                (int)context.DisplaySettings.RegionColor[0],
                (int)context.DisplaySettings.RegionColor[1],
                (int)context.DisplaySettings.RegionColor[2]);
            var textAt = new ScreenTextAt(
                labelColor,
                false,
                new Display.Math.Vector2(0, 0),
                "Arial",
                VerticalJustify.top,
                HorizontalJustify.left,
                1);
            var text = new ScreenText(id, region.Label, Converters.XYZToDisplay(region.GetLabelPosition()), context.DisplaySettings.LuminaireLabelHeight, textAt);
            display.Add(text);
        }

        return display;
    }
}
