/*
 * Turns a lumen-method result into one fixed rectangular arrangement of luminaires that spans the
 * room's oriented footprint. The constructor stores the result, its layout, the hydrated settings,
 * the drawing id and the configuration in fields that subclasses reuse when they override
 * GetLuminaires. GetLuminaires returns an empty list when the room, the luminaire or the layout is
 * missing. Otherwise it returns a list that holds the single generated Arrangement when the room
 * has a floor, and stays empty when it does not.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainLogic.Services;
using LumenMethodNet;

namespace DomainLogic.LumenMethod;

internal class BaseLayoutEngine(
    Results results,
    HydratedSettings settings,
    Guid drawingId,
    Configuration props)
{
    internal Results results = results;
    internal readonly Layout layout = results.layout;
    internal readonly HydratedSettings settings = settings;
    internal Guid drawingId = drawingId;
    internal Configuration props = props;
    /// <summary>
    /// Counts candidate positions a layout rejects; reset to zero here before each placement and
    /// incremented by RadiusLayoutEngine.
    /// </summary>
    internal int Skipped;

    public virtual List<IEntity> GetLuminaires()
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
        Skipped = 0;

        var obb = settings.Room.OrientedBoundingBox();
        // Angle of the room's U axis in degrees, e.g. AxisU (0,1) gives 90, so a requested
        // orientation of 0 becomes -90 relative to the room; stays 0 without an oriented box.
        double roomOrientationDeg = 0.0;
        if (obb != null)
            roomOrientationDeg = Math.Atan2(obb.AxisU.Y, obb.AxisU.X) * 180.0 / Math.PI;

        var floor = settings.Room.GetFloor();
        if (floor != null)
        {
            var (pt1, pt2, pt3) = LumenMethod.GetObbAlignedPoints(settings.Room);
            var productInsert = new ProductInsert(drawingId)
            {
                ProductDefinitionId = settings.Luminaire.Id,
                BlockDefinition = settings.Luminaire.Symbol,
                Orientation = props.Orientation - roomOrientationDeg,
            };
            var arrangement = new Arrangement(ArrangementStrategyFactory.SetStrategy(LayoutKind.Fixed), drawingId)
            {
                Source = productInsert,
            };

            // Row spacing comes from the Y on-centre spacing and column spacing from X; mounting
            // height is room height minus suspension, e.g. 3.0 - 0.5 = 2.5.
            var arrangementSettings = new Settings
            {
                Pt1 = pt1,
                Pt2 = pt2,
                Pt3 = pt3,
                SpacingRow = layout.YFixtureOCSpacing,
                SpacingColumn = layout.XFixtureOCSpacing,
                ProductDefinitionId = settings.Luminaire.Id,
                RoomId = settings.Room.Id,
                MountingHeight = box.Max.Z - box.Min.Z - props.SuspensionLength,
                Orientation = props.Orientation - roomOrientationDeg,
                OutsideSpacingX = settings.Settings.OutsideSpacingX,
                OutsideSpacingY = settings.Settings.OutsideSpacingY,

                CeilingGrid = settings.Settings.CeilingGrid,
                GridX = settings.Settings.GridX,
                GridY = settings.Settings.GridY,
            };
            arrangement.Settings = arrangementSettings;

            // Settings must be assigned before Generate, which reads them together with the
            // hydrated settings.
            arrangement.Generate(settings);

            luminaires.Add(arrangement);
        }
        return luminaires;
    }
}
