/*
 * Converts a screen-aligned text into one ScreenText anchored at its converted position, using the
 * same alignment mapping as the Revit text converter. Unlike world-space text it has no plane. The
 * attribute carries the IsLockedSize flag, a zero offset and the font family, and bold, italic and
 * underline are not carried over.
 */
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

internal sealed class ScreenAlignedTextConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.ScreenAlignedText);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var labelPoint = (DomainData.DrawingEntity.ScreenAlignedText)entity;
        var entities = new List<Entity>();
        // Top unless the alignment is Middle or Bottom; the Top branch only restates the default.
        var verticalJustify = VerticalJustify.top;
        if (labelPoint.Properties.VerticalAlignment == DomainData.DrawingEntity.VerticalAlignment.Middle)
        {
            verticalJustify = VerticalJustify.middle;
        }
        else if (labelPoint.Properties.VerticalAlignment == DomainData.DrawingEntity.VerticalAlignment.Bottom)
        {
            verticalJustify = VerticalJustify.bottom;
        }
        else if (labelPoint.Properties.VerticalAlignment == DomainData.DrawingEntity.VerticalAlignment.Top)
        {
            verticalJustify = VerticalJustify.top;
        }
        // Left unless the alignment is Center or Right.
        var horizontalJustify = HorizontalJustify.left;
        if (labelPoint.Properties.HorizontalAlignment == DomainData.DrawingEntity.HorizontalAlignment.Center)
        {
            horizontalJustify = HorizontalJustify.center;
        }
        else if (labelPoint.Properties.HorizontalAlignment == DomainData.DrawingEntity.HorizontalAlignment.Right)
        {
            horizontalJustify = HorizontalJustify.right;
        }
        else if (labelPoint.Properties.HorizontalAlignment == DomainData.DrawingEntity.HorizontalAlignment.Left)
        {
            horizontalJustify = HorizontalJustify.left;
        }

        // IsLockedSize is passed straight through, and the colour is resolved against the display
        // settings as for Revit text.
        var textAt = new ScreenTextAt(
            Converters.ColorToDisplay(Converters.ResolveTextColor(labelPoint.Properties.Color, context.DisplaySettings)),
            labelPoint.Properties.IsLockedSize,
            new Display.Math.Vector2(0, 0),
            labelPoint.Properties.FontFamily,
            verticalJustify,
            horizontalJustify,
            1);

        var text = new ScreenText(
            id, 
            labelPoint.Content,
            Converters.XYZToDisplay(labelPoint.Position), 
            labelPoint.Properties.FontHeight, 
            textAt);

        entities.Add(text);

        return entities;
    }
}
