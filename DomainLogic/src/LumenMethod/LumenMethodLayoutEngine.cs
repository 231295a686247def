/*
 * Runs the lumen method for a room and turns its result into placed luminaires. Configuration
 * holds the design inputs and keeps illuminance, quantity and power density mutually exclusive.
 * LumenMethod.GetLayout first calls Calculate, which builds room size, ceiling grid, reflectances
 * and luminaire photometry for the engine. It then calls GetLuminairesFromResult, which tries the
 * rectangular BaseLayoutEngine and falls back to SubRectangles and RadiusLayoutEngine when the
 * placed count differs from the calculated count. Calculate can rewrite Configuration.Orientation,
 * and that changed value is what the later layout steps read.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.GeometryMath;
using DomainLogic.Services;
using LumenMethodNet;

namespace DomainLogic.LumenMethod;

/// <summary>
/// Design inputs for one calculation; a target value of -1 marks it as not in use.
/// </summary>
internal class Configuration
{
    private double illuminance = 30.0;
    private int quantity = -1; // default quantity
    private double lightingPowerDensity = -1.0; // default LPD

    public double Illuminance
    {
        get => illuminance;
        // A positive illuminance resets the other two targets to -1; since -1 is not positive
        // their setters do not cascade back, and zero or negative values leave them untouched.
        set
        {
            illuminance = value;
            if (value > 0)
            {
                Quantity = -1;
                LightingPowerDensity = -1;
            }
        }
    }

    public double Workplane { get; set; } = 2.5;

    public double SuspensionLength { get; set; }
    public double Orientation { get; set; }

    public int Quantity
    {
        get => quantity;
        // Same rule as Illuminance, so the last positive target assigned wins, e.g. Illuminance
        // 500 then Quantity 12 leaves Illuminance at -1.
        set
        {
            quantity = value;
            if (value > 0)
            {
                Illuminance = -1;
                LightingPowerDensity = -1;
            }
        }
    }

    public double LightingPowerDensity
    {
        get => lightingPowerDensity;
        set
        {
            lightingPowerDensity = value;
            if (value > 0)
            {
                Illuminance = -1;
                Quantity = -1;
            }
        }
    }
    public bool? ShowProductTags { get; set; }
    public XYZ? GridX { get; set; }
    public XYZ? GridY { get; set; }
    public XYZ? GridIntersection { get; set; }
    public DomainData.Arrangement.CeilingGridKind Ceiling { get; set; }

    public double? CeilingReflectance { get; set; }
    public double? WallReflectance { get; set; }
    public double? FloorReflectance { get; set; }
}

internal static class LumenMethod
{
    /// <summary>
    /// Upper bound on the calculated fixture count; GetLuminairesFromResult throws above it.
    /// </summary>
    private static int MaxLuminaires=1000;
    internal static Results? Calculate(
        Region region,
        BaseProductDefinition luminaire,
        Configuration props)
    {
        var luminaires = CreateLuminaires(luminaire);
        if (luminaires == null) return null;

        return Calculate(region, luminaires, props);
    }
    /// <summary>
    /// Returns null when the region has no ceiling, otherwise the engine's result for the given
    /// photometric luminaires.
    /// </summary>
    internal static Results? Calculate(
        Region region,
        List<Luminaire> luminaires,
        Configuration props)
    {
        if (!RegionValid(region)) return null;

        var box = region.BoundingBox();

        // Use the oriented bounding box for the room footprint when available.
        double room_width, room_length;
        var obbRoom = region.OrientedBoundingBox();
        // With an oriented box, width and length follow the room's own axes, so a rotated
        // rectangle is measured along its sides rather than by its larger axis-aligned extent.
        if (obbRoom != null)
        {
            room_width = obbRoom.HalfU * 2.0;
            room_length = obbRoom.HalfV * 2.0;
        }
        else
        {
            room_width  = box.Max.X - box.Min.X;
            room_length = box.Max.Y - box.Min.Y;
        }
        double room_height = box.Max.Z - box.Min.Z;

        var engine = new Engine(new()
        {
            IlluminanceUnit = default,
            LengthUnit = default
        });

        var criteria = new Criteria()
        {
            DesignE = props.Illuminance,
            Workplane = props.Workplane,
            DesignFixtureCount = props.Quantity,
            DesignPowerDensity = props.LightingPowerDensity
        };

        var room = new Room()
        {
            Width = room_width,
            Length = room_length,
            Height = room_height,
            GridSide1 = props.GridX?.Magnitude ?? 0.1,
            GridSide2 = props.GridY?.Magnitude ?? 0.1,
        };

        // Named ceiling kinds replace the vector magnitudes with engine grid sizes; any other kind
        // keeps the values set above.
        switch (props.Ceiling)
        {
            case CeilingGridKind.SmallRounded:
                room.GridSide1 = Room.SetGridSideX(Room.CeilingGrid.Ceiling_600);
                room.GridSide2 = Room.SetGridSideY(Room.CeilingGrid.Ceiling_600);
                break;
                
            case CeilingGridKind.Standard:
                room.GridSide1 = Room.SetGridSideX(Room.CeilingGrid.Ceiling_1200);
                room.GridSide2 = Room.SetGridSideY(Room.CeilingGrid.Ceiling_1200);
                break;
                
            case CeilingGridKind.Large:
                room.GridSide1 = Room.SetGridSideX(Room.CeilingGrid.Ceiling_2400);
                room.GridSide2 = Room.SetGridSideY(Room.CeilingGrid.Ceiling_2400);
                break;
                
            case CeilingGridKind.Custom:
                room.GridSide1 = Room.SetGridSideX(Room.CeilingGrid.Custom);
                room.GridSide2 = Room.SetGridSideY(Room.CeilingGrid.Custom);
                break;
        }

        foreach (var l in luminaires)
        {
            l.Suspensionlength = props.SuspensionLength;
            
            // Respect the orientation loaded from the symbol definition (e.g. 270 for some downlights)
            l.isRotated = props.Orientation == 90.0 || props.Orientation == 270.0;

            // If 0 degrees was requested on a non-square grid, align the luminaire's
            // narrow side with the narrow side of the grid.
            double g1 = room.GridSide1;
            double g2 = room.GridSide2;
            // Both sides must exceed 0.5 and differ by more than 0.001, e.g. 0.6 by 1.2 qualifies
            // while 0.1 by 0.1 does not.
            bool gridIsNonSquare = g1 > 0.5 && g2 > 0.5 && Math.Abs(g1 - g2) > 0.001;
            
            if (FloatMath.NearlyEqual(props.Orientation, 0.0) && gridIsNonSquare)
            {
                var lmDims = l.Photometric.GetLuminousBoxDimensions();
                bool lmIsNonSquare = Math.Abs(lmDims.X - lmDims.Y) > 0.001;

                if (lmIsNonSquare)
                {
                    // Compares which axis is longer on the grid and on the product; when they
                    // disagree the rotation flag is flipped.
                    bool wantXAlignedNarrow = g1 > g2;
                    bool productIsXAlignedNarrow = l.GetWidth > l.GetLength;

                    if (wantXAlignedNarrow != productIsXAlignedNarrow)
                    {
                        // This also writes props.Orientation, so later luminaires in this loop and
                        // the layout built afterwards see 90 or 0 instead of the requested value.
                        l.isRotated = !l.isRotated;
                        // Correct the orientation so placed fixtures are not rotated 90° from the matrix
                        props.Orientation = l.isRotated ? 90.0 : 0.0;
                    }
                }
            }
        }

        // Missing reflectances fall back to 0.8 for the ceiling, 0.5 for walls and 0.2 for the
        // floor.
        room.Ceiling = new Reflectance(props.CeilingReflectance ?? 0.8);
        room.Walls = new Reflectance(props.WallReflectance ?? 0.5);
        room.Floor = new Reflectance(props.FloorReflectance ?? 0.2);

        return engine.RunCalculation(criteria, room, luminaires);
    }

    /// <summary>
    /// Returns an empty list when Calculate yields null; exceptions thrown by
    /// GetLuminairesFromResult pass through to the caller.
    /// </summary>
    internal static List<IEntity> GetLayout(Region region, BaseProductDefinition luminaire, Configuration props, Guid drawingId)
    {
        var results = Calculate(region, luminaire, props);
        if (results == null)
            return new List<IEntity>();

        return GetLuminairesFromResult(results, region, luminaire, drawingId, props);
    }

    internal static bool RegionValid(Region region)
    {
        var floor = region.GetCeiling();
        if (floor == null) return false;
        return true;
    }

    /// <summary>
    /// Returns three corners at floor height: Pt2 is the origin, Pt1 the end of the V edge and Pt3
    /// the end of the U edge. Without an oriented box the axis-aligned box is used, e.g. min (0,0)
    /// and max (10,6) give Pt1 (0,6), Pt2 (0,0) and Pt3 (10,0).
    /// </summary>
    internal static (XYZ Pt1, XYZ Pt2, XYZ Pt3) GetObbAlignedPoints(Region room)
    {
        var box = room.BoundingBox();
        double z = box.Min.Z;
        var obb = room.OrientedBoundingBox();
        if (obb != null)
        {
            // Pt2 is the minimum corner of the rotated rectangle; Pt1 lies along AxisV and Pt3 along AxisU from it.
            var corner0 = obb.ObbCenter - (obb.AxisU * obb.HalfU) - (obb.AxisV * obb.HalfV);
            var pt2 = new XYZ(corner0.X, corner0.Y, z);
            var pt1 = pt2 + obb.AxisV * (obb.HalfV * 2.0);
            var pt3 = pt2 + obb.AxisU * (obb.HalfU * 2.0);

            return (pt1, pt2, pt3);
        }
        return (
            new XYZ(box.Min.X, box.Max.Y, z),
            box.Min,
            new XYZ(box.Max.X, box.Min.Y, z)
        );
    }

    /// <summary>
    /// Builds one engine Luminaire for each IES dataset that can be calculated and has non-empty
    /// file data, each carrying the product's light loss factor; throws when no product is given
    /// and returns an empty list when no dataset qualifies.
    /// </summary>
    private static List<Luminaire>? CreateLuminaires(BaseProductDefinition? productDefinition)
    {
        if (productDefinition == null)
            throw new InvalidOperationException("Not a luminaire");
        List<Luminaire> ret = [];
        var datasets =
            productDefinition.GetProperties<DomainData.Entity.Products.PhotometricData.IesPhotometricData>()
                .Where(ies => ies.CanCalculate);
        foreach (var dataset in datasets)
        {
            if (dataset?.IesFile?.Data?.Length > 0)
            {
                CYRINO.Photom.GenericPhotoData lumData = PhotometryFactory
                    .CreateGenericPhotoData(dataset.IesFile.Data);

                if (lumData.PhotoType == 2)
                {
                    CYRINO.Photom.PhotomCommon.ConvertPhotomBtoC(lumData);
                }

                var l = new Luminaire(lumData);
                l.LightLossFactor = (double)productDefinition.LightLossFactor;

                ret.Add(l);
            }
        }
        return ret;
    }

    internal static List<IEntity> GetLuminairesFromResult(
        Results results,
        Region region,
        BaseProductDefinition luminaire,
        Guid drawingId,
        Configuration props)
    {
        if (results == null ||
            results.layout == null ||
            luminaire == null)
            return new List<IEntity>();

        // Counts above MaxLuminaires or equal to zero raise exceptions, which SmartLayoutEngine
        // turns into its Warning text.
        if (results.layout.FixtureCount > MaxLuminaires)
        {
            throw new InvalidOperationException("Too many luminaires");
        }
        if (results.layout.FixtureCount == 0)
        {
            throw new InvalidOperationException("No luminaires");
        }


        var box = region.BoundingBox();
        var (pt1, pt2, pt3) = GetObbAlignedPoints(region);
        // These hydrated settings are shared by all three engines, so each one places fixtures for
        // the same room, luminaire and spacings.
        var settings = new HydratedSettings
        {
            Room = region,
            Luminaire = luminaire,
            Settings = new Settings
            {
                Pt1 = pt1,
                Pt2 = pt2,
                Pt3 = pt3,
                SpacingRow = results.layout.YFixtureOCSpacing,
                SpacingColumn = results.layout.XFixtureOCSpacing,
                RectangularLayout = LayoutKind.Fixed,
                ProductDefinitionId = luminaire?.Id,
                RoomId = region.Id,
                MountingHeight = box.Max.Z - box.Min.Z - props.SuspensionLength,
                Orientation = props.Orientation,
                ShowProductTags = props.ShowProductTags,
                LevelId = region.Level,
                OutsideSpacingX = results.layout.XFixtureOutsideSpacing,
                OutsideSpacingY = results.layout.YFixtureOutsideSpacing,
                GridIntersection= props.GridIntersection,
                GridX = props.GridX,
                GridY = props.GridY,
                CeilingGrid = props.Ceiling
            }
        };

        // 1. Primary rectangular layout
        var primaryLayout = new BaseLayoutEngine(results, settings, drawingId, props).GetLuminaires();
        // Fixtures are counted as loose inserts plus the quantity inside each arrangement.
        int primaryCount = primaryLayout.OfType<ProductInsert>().Count()
            + primaryLayout.OfType<Arrangement>().Sum(a => a.Quantity());

        // An exact match with the calculated count ends the search with the rectangular layout.
        if (primaryCount == results.layout.FixtureCount)
            return primaryLayout;

        var subRectangles = new SubRectangles(results, settings, drawingId, props);
        var radiusEngine = new RadiusLayoutEngine(results, settings, drawingId, props);
        // SubRectangles is always a candidate. The radial engine is added when either grid vector
        // is missing or both are shorter than 1; SmartLayoutEngine fills missing grids with 0.1
        // vectors, so that path includes it by default.
        var entriesToTry = new List<BaseLayoutEngine> { subRectangles };

        // 2. Radial layout only when no grid is given or both grid sides are small
        if (props.GridX == null || props.GridY == null ||
            (props.GridX.Value.Magnitude < 1 && props.GridY.Value.Magnitude < 1))
        {
            entriesToTry.Add(radiusEngine);
        }

        int targetCount = results.layout.FixtureCount;
        
        // Track the best fallback if an exact match isn't found
        List<IEntity> bestLayout = primaryLayout;
        int bestCount = primaryCount;

        foreach (var engine in entriesToTry)
        {
            var candidateList = engine.GetLuminaires();
            
            int currentCount = candidateList.OfType<ProductInsert>().Count();
            foreach (var entity in candidateList) if (entity is Arrangement arrangement) currentCount += arrangement.Quantity();
            
            if (currentCount == targetCount)
                return candidateList;
                
            // Penalize layouts that leave parts of the room uncovered
            if (engine is SubRectangles sr && sr.MissedArea > 0)
            {
                // A SubRectangles result with uncovered area loses MissedArea times its count, at
                // least 1: 20 fixtures with MissedArea 0.15 score 17, and with 0.01 they score 19.
                currentCount -= (int)Math.Max(sr.MissedArea * currentCount, 1);
            }
            
            // Strictly greater, so on a tie the earlier layout is kept, starting with the primary
            // one; the returned layout can therefore differ from the target count.
            if (currentCount > bestCount)
            {
                bestCount = currentCount;
                bestLayout = candidateList;
            }
        }

        return bestLayout;
    }
}
