namespace LumenMethodNet;

/// <summary>
/// Lumen-method (zonal cavity) calculation: how many luminaires a room needs for its target, and
/// the grid that places them.
/// </summary>
public class Engine
{
    private const double MetresToFeet = 3.28084;
    private const double SquareMetresToSquareFeet = MetresToFeet * MetresToFeet;

    /// <summary>
    /// Zonal multiplier constants (A, B) for the 10-degree zones from nadir to horizontal: the
    /// share of a zone's flux that reaches the workplane directly is exp(-A * RCR^B).
    /// </summary>
    private static readonly (double A, double B)[] ZonalMultiplierConstants =
    [
        (0.0, 0.0),
        (0.041, 0.98),
        (0.070, 1.05),
        (0.100, 1.12),
        (0.136, 1.16),
        (0.190, 1.25),
        (0.315, 1.25),
        (0.640, 1.25),
        (2.100, 0.80),
    ];

    private readonly EngineSettings settings;

    public Engine(EngineSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Works out the quantity for each luminaire and keeps the one that needs the fewest (the
    /// first on a tie), then lays that quantity out on the room's ceiling grid. Returns null when
    /// no luminaire can meet a positive target.
    /// </summary>
    public Results? RunCalculation(Criteria criteria, Room room, List<Luminaire> luminaires)
    {
        var design = new Design
        {
            Criteria = criteria,
            Room = room,
            Luminaires = luminaires
        };

        Results? best = null;
        foreach (var luminaire in design.Luminaires)
        {
            int quantity = FixtureQuantity(design.Criteria, design.Room, luminaire);
            if (quantity <= 0)
            {
                continue;
            }
            if (best == null || quantity < best.Quantity)
            {
                best = new Results { Quantity = quantity, ResultLumType = luminaire };
            }
        }

        if (best == null)
        {
            return null;
        }

        // A turned luminaire lays its length along Y.
        double length = ToEngineLength(best.ResultLumType.GetLength);
        double width = ToEngineLength(best.ResultLumType.GetWidth);
        double luminaireX = best.ResultLumType.isRotated ? width : length;
        double luminaireY = best.ResultLumType.isRotated ? length : width;

        best.layout = ArrangementEngine.FixtureCountWithConstraints(best.Quantity, design.Room.Width, design.Room.Length, luminaireX, luminaireY, design.Room.GridSide1, design.Room.GridSide2);
        design.Results = best;
        return design.Results;
    }

    /// <summary>
    /// Quantity for one luminaire: a fixed count as given; a power density as the most fixtures
    /// whose watts stay within it (at least one); an illuminance as the fewest fixtures whose
    /// maintained flux on the workplane reaches it, N = E * A / (lumens * CU * LLF). Zero when
    /// there is no positive target or the luminaire cannot meet it.
    /// </summary>
    private int FixtureQuantity(Criteria criteria, Room room, Luminaire luminaire)
    {
        double area = room.Width * room.Length;

        if (criteria.DesignFixtureCount > 0)
        {
            return criteria.DesignFixtureCount;
        }

        if (criteria.DesignPowerDensity > 0)
        {
            double watts = luminaire.Photometric.InputWatts;
            if (watts <= 0)
            {
                return 0;
            }
            return Math.Max(1, (int)Math.Floor(criteria.DesignPowerDensity * area / watts));
        }

        if (criteria.DesignE > 0)
        {
            double lumensOnWorkplane = LuminaireLumens(luminaire) * CoefficientOfUtilization(criteria, room, luminaire) * luminaire.LightLossFactor;
            if (lumensOnWorkplane <= 0)
            {
                return 0;
            }
            return Math.Max(1, (int)Math.Ceiling(criteria.DesignE * IlluminanceArea(area) / lumensOnWorkplane));
        }

        return 0;
    }

    /// <summary>
    /// Luminaire flux from the candela distribution, scaled by the ballast factor.
    /// </summary>
    private static double LuminaireLumens(Luminaire luminaire)
    {
        return luminaire.Photometric.TotalLumens * luminaire.Photometric.BallastFactor;
    }

    /// <summary>
    /// Fraction of the luminaire's flux that lands on the workplane, directly or after
    /// interreflection between the ceiling cavity, the walls and the floor cavity.
    /// </summary>
    internal double CoefficientOfUtilization(Criteria criteria, Room room, Luminaire luminaire)
    {
        double[] zonal = luminaire.Photometric.ZonalLumens;
        double total = zonal.Sum();
        if (total <= 0)
        {
            return 0;
        }

        // Cavity heights: ceiling cavity above the luminaire, room cavity down to the workplane,
        // floor cavity below it.
        double ceilingCavity = Math.Max(0, luminaire.Suspensionlength);
        double roomCavity = Math.Max(0, room.Height - luminaire.Suspensionlength - criteria.Workplane);
        double floorCavity = Math.Max(0, criteria.Workplane);

        double rcr = CavityRatio(roomCavity, room.Width, room.Length);
        double ceilingReflectance = EffectiveCavityReflectance(room.Ceiling.Value, room.Walls.Value, CavityRatio(ceilingCavity, room.Width, room.Length));
        double floorReflectance = EffectiveCavityReflectance(room.Floor.Value, room.Walls.Value, CavityRatio(floorCavity, room.Width, room.Length));
        double wallReflectance = room.Walls.Value;

        // Zones 0 to 8 run from nadir to horizontal; the rest goes up into the ceiling cavity.
        double down = 0;
        double direct = 0;
        for (int zone = 0; zone < ZonalMultiplierConstants.Length && zone < zonal.Length; zone++)
        {
            down += zonal[zone];
            var (a, b) = ZonalMultiplierConstants[zone];
            direct += zonal[zone] * (rcr > 0 ? Math.Exp(-a * Math.Pow(rcr, b)) : 1.0);
        }
        double up = total - down;

        // Form factors of the room cavity: ceiling plane (1), walls (2), workplane (3).
        double f = FormFactor(rcr);
        double wallToPlane = rcr > 0 ? 2.5 * (1 - f) / rcr : 0.5;
        double wallToWall = 1 - 2 * wallToPlane;

        // Flux arriving at each surface: first-hit flux plus what the other surfaces reflect
        // onto it, E_j = E0_j + sum_i rho_i E_i F_ij.
        double[,] m =
        {
            { 1, -wallReflectance * wallToPlane, -floorReflectance * f },
            { -ceilingReflectance * (1 - f), 1 - wallReflectance * wallToWall, -floorReflectance * (1 - f) },
            { -ceilingReflectance * f, -wallReflectance * wallToPlane, 1 },
        };
        double[] first = [up, down - direct, direct];
        double[] arriving = Solve3(m, first);

        return arriving[2] / total;
    }

    /// <summary>
    /// Cavity ratio 5 h (L + W) / (L W): walls-to-floor area ratio times 2.5.
    /// </summary>
    private static double CavityRatio(double height, double width, double length)
    {
        if (width <= 0 || length <= 0)
        {
            return 0;
        }
        return 5.0 * height * (width + length) / (width * length);
    }

    /// <summary>
    /// Share of a cavity opening seen by the opposite plane, taken as for two long parallel strips
    /// whose spacing over width is CR / 5: sqrt(1 + (CR/5)^2) - CR/5.
    /// </summary>
    private static double FormFactor(double cavityRatio)
    {
        return (Math.Sqrt(cavityRatio * cavityRatio + 25.0) - cavityRatio) / 5.0;
    }

    /// <summary>
    /// Reflectance of a cavity seen through its opening: diffuse flux entering the opening
    /// interreflects between the cavity base and walls, and the share that leaves again is the
    /// effective reflectance. A cavity of no depth gives the base reflectance.
    /// </summary>
    private static double EffectiveCavityReflectance(double baseReflectance, double wallReflectance, double cavityRatio)
    {
        if (cavityRatio <= 0)
        {
            return baseReflectance;
        }
        double f = FormFactor(cavityRatio);
        double wallToPlane = 2.5 * (1 - f) / cavityRatio;
        double wallToWall = 1 - 2 * wallToPlane;

        double onWalls = (1 - f) * (1 + baseReflectance * f)
            / (1 - wallReflectance * wallToWall - baseReflectance * (1 - f) * wallReflectance * wallToPlane);
        double onBase = f + wallReflectance * wallToPlane * onWalls;

        return baseReflectance * onBase * f + wallReflectance * onWalls * wallToPlane;
    }

    private static double[] Solve3(double[,] m, double[] b)
    {
        double det = Det3(m);
        double[] x = new double[3];
        for (int col = 0; col < 3; col++)
        {
            var mc = (double[,])m.Clone();
            for (int row = 0; row < 3; row++)
            {
                mc[row, col] = b[row];
            }
            x[col] = Det3(mc) / det;
        }
        return x;
    }

    private static double Det3(double[,] m)
    {
        return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
             - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
             + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
    }

    /// <summary>
    /// Room area in the square unit the illuminance is per: square feet for footcandles, square
    /// metres for lux.
    /// </summary>
    private double IlluminanceArea(double area)
    {
        if (settings.IlluminanceUnit == IlluminanceUnit.Fc && settings.LengthUnit == LengthUnit.Meters)
        {
            return area * SquareMetresToSquareFeet;
        }
        if (settings.IlluminanceUnit == IlluminanceUnit.Lux && settings.LengthUnit == LengthUnit.Feet)
        {
            return area / SquareMetresToSquareFeet;
        }
        return area;
    }

    /// <summary>
    /// Luminaire sizes come in metres.
    /// </summary>
    private double ToEngineLength(double metres)
    {
        return settings.LengthUnit == LengthUnit.Feet ? metres * MetresToFeet : metres;
    }
}
