/*
 * Exposes the lumen-method layout as an arrangement strategy. GetInstances checks the hydrated
 * settings, maps them into a Configuration and runs LumenMethod.GetLayout. It then flattens the
 * resulting inserts and arrangements into ArrangementInstance values. Failures are not thrown:
 * they return an empty array and leave a message in Warning, which each call clears first.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;

namespace DomainLogic.LumenMethod;

public class SmartLayoutEngine : IArrangementStrategy
{
    public string Name { get; init; } = "Lumen Method";
    /// <summary>
    /// Null after a successful call; otherwise the invalid-settings message or the message of the
    /// caught exception, such as the fixture-count limits.
    /// </summary>
    public string? Warning { get; private set; }
    public Polyline3[] BoundaryLines { get; set; } = [];
    public ArrangementInstance[] GetInstances(
        HydratedSettings settings,
        BoundingBox sourceBounds,
        OrientationMatrix sourceOrientation)
    {
        Warning = null;

        if (!SettingsValid(settings))
        {
            Warning = "Invalid Settings";
            return [];
        }

        var basic = settings.Settings!;
        // Initializer order matters because the target setters reset each other: illuminance, then
        // power density, then quantity, so the last positive one wins. With illuminance 500 and
        // quantity 12, quantity is kept and illuminance becomes -1, while a zero default resets
        // nothing. Missing grid vectors become 0.1-long vectors.
        var adaptedProps = new Configuration
        {
            Illuminance = basic.AverageIlluminance ?? 0.0,
            LightingPowerDensity = basic.LightingPowerDensity ?? 0.0,
            Quantity = basic.DesignQuantity ?? 0,
            Workplane = basic.WorkplaneHeight ?? 0.0,
            Orientation = basic.Orientation ?? 0.0,
            SuspensionLength = basic.SuspensionLength ?? 0.0,
            ShowProductTags = basic.ShowProductTags ?? false,
            GridIntersection = basic.GridIntersection,
            Ceiling = basic.CeilingGrid,
            CeilingReflectance = settings.CeilingReflectance,
            WallReflectance = settings.WallReflectance,
            FloorReflectance = settings.FloorReflectance,
            GridX = basic.GridX ?? new XYZ(0.1, 0, 0),
            GridY = basic.GridY ?? new XYZ(0, 0.1, 0),
        };

        if (basic.ProductDefinitionId == null || basic.RoomId == null)
        {
            Warning = "Invalid Settings";
            return [];
        }

        try
        {
            var room = settings.Room;
            var luminaire = settings.Luminaire;
            
            if (room == null || luminaire == null)
            {
                Warning = "Invalid Settings";
                return [];
            }

            // A new drawing id is generated on each call; the entities built with it are only read
            // back here as instances.
            var resultLayout = LumenMethod.GetLayout(
                room,
                luminaire,
                adaptedProps,
                Guid.NewGuid() // Placeholder
            );

            var polylines = new List<Polyline3>();
            foreach (var x in resultLayout)
            {
                if (x is Polyline3 polyline)
                    polylines.Add(polyline);
            }
            // BoundaryLines keeps its previous value when the layout holds no polylines.
            if (polylines.Count > 0)
                BoundaryLines = polylines.ToArray();

            return GetInstancesFromLayout(resultLayout, basic);
        }
        catch (Exception ex)
        {
            Warning = ex.Message;
            return [];
        }
    }

    /// <summary>
    /// Loose inserts map directly; arrangements contribute each of their instances that is a
    /// ProductInsert, and other entity kinds are dropped.
    /// </summary>
    private static ArrangementInstance[] GetInstancesFromLayout(List<IEntity> entities, Settings basicSettings)
    {
        var instances = new List<ArrangementInstance>();

        foreach (var entity in entities)
        {
            if (entity is ProductInsert insert)
            {
                instances.Add(new ArrangementInstance(
                    insert.Basepoint,
                    insert.Orientation,
                    insert.Tilt,
                    insert.Roll,
                    insert.ProductDefinitionId
                ));
            }
            else if (entity is Arrangement arrangement)
            {
                foreach (var inst in arrangement.GetInstances())
                {
                    if (inst is ProductInsert productInsert)
                    {
                        instances.Add(new ArrangementInstance(
                            productInsert.Basepoint,
                            productInsert.Orientation,
                            productInsert.Tilt,
                            productInsert.Roll,
                            productInsert.ProductDefinitionId
                        ));
                    }
                }
            }
        }

        return instances.ToArray();
    }

    public bool SettingsValid(HydratedSettings settings)
    {
        if (settings.Room == null)
            return false;

        // Returns false here only when all three targets compare at or below zero; a null target
        // makes its comparison false, so settings with a null target pass this check.
        if (settings.Settings.AverageIlluminance <= 0 &&
            settings.Settings.DesignQuantity <= 0 &&
            settings.Settings.LightingPowerDensity <= 0)
            return false;

        if (settings.Luminaire == null)
            return false;

        return true;
    }
}
