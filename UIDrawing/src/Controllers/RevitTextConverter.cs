/*
 * Converts Revit text into one world-space Text entity that lies in a plane built from its
 * position and its base and up directions. The domain alignments are mapped to display
 * justifications, and the colour is resolved against the display settings. Font family, height,
 * bold, italic and underline are copied across.
 */
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

internal sealed class RevitTextConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.RevitText);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var revitText = (DomainData.DrawingEntity.RevitText)entity;
        var entities = new List<Entity>();
        // Starts at top, and every vertical alignment other than Middle or Bottom keeps it, so the
        // explicit Top branch changes nothing.
        var verticalJustify = VerticalJustify.top;
        if (revitText.Properties.VerticalAlignment == DomainData.DrawingEntity.VerticalAlignment.Middle)
        {
            verticalJustify = VerticalJustify.middle;
        }
        else if (revitText.Properties.VerticalAlignment == DomainData.DrawingEntity.VerticalAlignment.Bottom)
        {
            verticalJustify = VerticalJustify.bottom;
        }
        else if (revitText.Properties.VerticalAlignment == DomainData.DrawingEntity.VerticalAlignment.Top)
        {
            verticalJustify = VerticalJustify.top;
        }

        // Defaults to left and changes only for Center or Right.
        var horizontalJustify = HorizontalJustify.left;
        if (revitText.Properties.HorizontalAlignment == DomainData.DrawingEntity.HorizontalAlignment.Center)
        {
            horizontalJustify = HorizontalJustify.center;
        }
        else if (revitText.Properties.HorizontalAlignment == DomainData.DrawingEntity.HorizontalAlignment.Right)
        {
            horizontalJustify = HorizontalJustify.right;
        }
        else if (revitText.Properties.HorizontalAlignment == DomainData.DrawingEntity.HorizontalAlignment.Left)
        {
            horizontalJustify = HorizontalJustify.left;
        }

        // The stored colour is first resolved against the current display settings through
        // ResolveTextColor, then converted to a display colour.
        var textAt = new TextAt(
            Converters.ColorToDisplay(Converters.ResolveTextColor(revitText.Properties.Color, context.DisplaySettings)),
            revitText.Properties.FontFamily,
            verticalJustify,
            horizontalJustify,
            revitText.Properties.IsBold,
            revitText.Properties.IsItalic,
            false,
            revitText.Properties.IsUnderlined,
            1);

        var textPlane = Converters.PlaneFromBaseAndDirections(revitText.Position, revitText.Properties.BaseDirection, revitText.Properties.UpDirection);

        var text = new Text(id, revitText.Content, textPlane, 0f, revitText.Properties.FontHeight, textAt);
        entities.Add(text);

        return entities;
    }
}
