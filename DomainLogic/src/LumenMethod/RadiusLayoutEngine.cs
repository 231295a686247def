/*
 * Places individual luminaire inserts on a square lattice inside the room's axis-aligned bounding
 * box, as a candidate for rooms that one rectangular arrangement does not fill. A lattice point is
 * kept only if two opposite corners of the luminaire symbol's extent both lie inside the room.
 * Each rejected point increments Skipped.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using LumenMethodNet;

namespace DomainLogic.LumenMethod;

internal class RadiusLayoutEngine(
    Results layout,
    HydratedSettings settings,
    Guid drawingId,
    Configuration props
) : BaseLayoutEngine(layout, settings, drawingId, props)
{
    public override List<IEntity> GetLuminaires()
    {
        List<IEntity> luminaires = [];
        if (settings.Room == null || settings.Luminaire == null)
        {
            return luminaires;
        }

        var box = settings.Room.BoundingBox();
        if (layout == null)
        {
            return luminaires;
        }

        // max is the radius of a circle whose area is one fixture's share of the box area. For a
        // 10 by 10 box and 8 fixtures it is about 1.99, so centres fall near 1.99, 5.98 and 9.97
        // on each axis, giving 9 candidate points.
        double max = (box.Max.X - box.Min.X) * (box.Max.Y - box.Min.Y) / layout.FixtureCount / Math.PI;
        max = Math.Sqrt(max);

        var sizeLuminaire = settings.Luminaire.Symbol.BoundingBox();

        for (double x = max + box.Min.X; x < box.Max.X; x += max * 2)
        {
            for (double y = max + box.Min.Y; y < box.Max.Y; y += max * 2)
            {
                // Inside tests use a point 0.1 below the box top.
                if (!settings.Room.IsPointInside(new(x - (sizeLuminaire.Width / 2), y - (sizeLuminaire.Height / 2), box.Max.Z - .1)))
                {
                    this.Skipped++;
                    continue;
                }
                
                if (!settings.Room.IsPointInside(new(x + (sizeLuminaire.Width / 2), y + (sizeLuminaire.Height / 2), box.Max.Z - .1)))
                {
                    this.Skipped++;
                    continue;
                }

                // Z is the box top minus the suspension length, and the orientation is used as
                // given, without the room-axis correction that BaseLayoutEngine applies.
                luminaires.Add(new ProductInsert(drawingId)
                {
                    Basepoint = new(x, y, box.Max.Z - props.SuspensionLength),
                    ProductDefinitionId = settings.Luminaire.Id,
                    BlockDefinition = settings.Luminaire.Symbol,
                    Orientation = props.Orientation,
                });
            }
        }

        return luminaires;
    }
}
