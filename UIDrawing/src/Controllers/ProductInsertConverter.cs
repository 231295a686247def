/*
 * Builds the display entities for a product insert from up to three optional parts: a tag label, a
 * warning image near its bounds, and an assembly instance of its photometric web placed by the
 * insert's transform. Shared resources live on the context: the warning icon is loaded into it
 * when first needed, and web blocks are looked up by web id and prepared if missing. If a web
 * cannot be prepared, a red dot marks the base point and the method returns early.
 */
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

internal sealed class ProductInsertConverter : IDisplayEntityConverter
{
    public Type EntityType => typeof(DomainData.DrawingEntity.ProductInsert);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var insert = (DomainData.DrawingEntity.ProductInsert)entity;
        var entities = new List<Entity>();

        // --- Tag Label ---
        if (insert.ShowTag && !string.IsNullOrEmpty(insert.Tag))
        {
            // The tag colour comes from indices 0 to 2 of the settings' edge colour, truncated to
            // int, so it follows the edge colour and not the insert's own colour.
            var tagColor = new Display.Math.ColorRGBA(
                (int)context.DisplaySettings.EdgeColor[0],
                (int)context.DisplaySettings.EdgeColor[1],
                (int)context.DisplaySettings.EdgeColor[2]);
            var tagAt = new ScreenTextAt(
                tagColor,
                false,
                new Display.Math.Vector2(0, 0),
                "Arial",
                VerticalJustify.middle,
                HorizontalJustify.center,
                1);
            var label = new Label(
                id,
                Converters.XYZToDisplay(insert.Basepoint),
                insert.Tag,
                Converters.XYZToDisplay(insert.Basepoint + insert.TagOffset),
                context.DisplaySettings.LuminaireLabelHeight,
                tagAt);
            entities.Add(label);
        }
        // The icon is loaded lazily. If loading still leaves it null, the warning block below is
        // skipped without error.
        if (context.WarningIcon == null && insert.ShowAuditWarning)
        {
            BlockConversionHelpers.LoadWarningPixelData(context);
        }
        // --- Audit Warning Symbol ---
        if (insert.ShowAuditWarning && context.WarningIcon != null)
        {
            var bounds = insert.BoundingBox();
            var iconPos = Converters.XYZToDisplay(insert.Basepoint);
            // With valid bounds, the icon sits at the maximum X and Y corner at the minimum Z.
            // Otherwise it stays at the base point.
            if (bounds != null && bounds.IsValid)
                iconPos = Converters.XYZToDisplay(new DomainData.DrawingEntity.XYZ(bounds.Max.X, bounds.Max.Y, bounds.Min.Z));

            var warningSymbol = new ImageSymbol(id, context.WarningIcon, iconPos, 0.025);
            entities.Add(warningSymbol);
        }

        var polyPlane = Converters.PlaneFromCoordAndMatrix(insert.Transform);

        // --- Photometric Web ---
        if (insert.ShowPhotometricWeb && insert.PhotometricWeb != null)
        {
            // A miss triggers one preparation attempt. A second miss adds the red error dot and
            // returns, keeping the tag and warning entities already added.
            if (!context.WebLookup.TryGetValue(insert.PhotometricWeb.Id, out var webBlock))
            {
                BlockConversionHelpers.PrepareWebReference(insert, context);
                if (!context.WebLookup.TryGetValue(insert.PhotometricWeb.Id, out webBlock))
                {
                    var errorPoint = new Point(id, Converters.XYZToDisplay(insert.Basepoint), new PointAt(new Display.Math.ColorRGBA(255, 0, 0), PointStyle.Dot));
                    entities.Add(errorPoint);
                    return entities;
                }
            }
            entities.Add(new AssemblyInstance(id, polyPlane, webBlock));
        }

        return entities;
    }
}
