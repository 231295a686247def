/*
 * Turns one domain point into a one-element list holding a display point. The colour and location
 * go through the shared Converters helpers, and a private switch translates the marker style
 * before all three are bundled into the point's attribute object.
 */
using Display.AttributeSystem;
using Display.Entities;

namespace UIDrawing.Controllers;

internal sealed class PointConverter : IDisplayEntityConverter
{
    /// <summary>
    /// Type key that selects this converter for domain Point entities; Convert casts without
    /// checking, so passing any other entity type throws InvalidCastException.
    /// </summary>
    public Type EntityType => typeof(DomainData.DrawingEntity.Point);

    public List<Entity> Convert(uint id, DomainData.DrawingEntity.IDrawingEntity entity, DisplayConversionContext context, int zIndex = 0)
    {
        var point = (DomainData.DrawingEntity.Point)entity;
        // The three numeric arguments after the style are constants, so every point gets the same
        // values whatever its own data.
        var pointAt = new PointAt(Converters.ColorToDisplay(point.Color), GetPointStyle(point), 2, 2, 100);
        var display = new Point(id, Converters.XYZToDisplay(point.Location), pointAt);
        return [display];
    }

    private static PointStyle GetPointStyle(DomainData.DrawingEntity.Point point)
    {
        // Most styles map by name, but X becomes Ex, O becomes Zero, X2 becomes Ex2, and the
        // Plane_ styles lose the underscore. Any value not listed falls back to ZeroPlus instead
        // of throwing.
        return point.Style switch
        {
            DomainData.DrawingEntity.Point.PointStyle.Plus          => PointStyle.Plus,
            DomainData.DrawingEntity.Point.PointStyle.X             => PointStyle.Ex,
            DomainData.DrawingEntity.Point.PointStyle.Asterisk      => PointStyle.Asterisk,
            DomainData.DrawingEntity.Point.PointStyle.Dot           => PointStyle.Dot,
            DomainData.DrawingEntity.Point.PointStyle.O             => PointStyle.Zero,
            DomainData.DrawingEntity.Point.PointStyle.Circle        => PointStyle.Circle,
            DomainData.DrawingEntity.Point.PointStyle.Box           => PointStyle.Box,
            DomainData.DrawingEntity.Point.PointStyle.X2            => PointStyle.Ex2,
            DomainData.DrawingEntity.Point.PointStyle.Plane_X       => PointStyle.PlaneX,
            DomainData.DrawingEntity.Point.PointStyle.Plane_Y       => PointStyle.PlaneY,
            DomainData.DrawingEntity.Point.PointStyle.Plane_Z       => PointStyle.PlaneZ,
            _                                                       => PointStyle.ZeroPlus
        };
    }
}
