/*
 * Runs the lumen-method engine on a 40 by 30 by 9 office lit by a downlight defined in minimal IES
 * text. It checks the fixture quantity chosen for an illuminance, count or power-density target,
 * and the layout's spacing and fixture sides. It also covers the same result in lux and metres,
 * choosing the luminaire that needs fewest, rotation swapping the sides, and the null result when
 * no target is positive. The last tests check how ArrangementEngine handles user-given rows,
 * columns and spacing.
 */
using System.Text;
using CYRINO.Photom;

namespace LumenMethodNet.Tests;

public class LumenMethodTests
{
    /// <summary>
    /// A 0.6 m square downlight, 1000 cd at nadir falling off as cos(gamma) (about 3140 lm), 30 W;
    /// the candela multiplier scales it.
    /// </summary>
    private static Luminaire Downlight(double multiplier = 1)
    {
        // The second line gives one lamp, lumens -1 for absolute photometry, the multiplier, 10
        // vertical and 1 horizontal angles, type 1, units 2 (metres) and a 0.6 by 0.6 by 0 size.
        // The third line gives ballast factor 1, the next factor 1 and 30 input watts.
        string ies = "IESNA:LM-63-2002\nTILT=NONE\n" +
            $"1 -1 {multiplier} 10 1 1 2 0.6 0.6 0\n1 1 30\n" +
            "0 10 20 30 40 50 60 70 80 90\n0\n1000 985 940 866 766 643 500 342 174 0\n";
        return new Luminaire(new GenericPhotoData(Encoding.ASCII.GetBytes(ies), Units.Meters, 0.1f));
    }

    private static Room Office() => new()
    {
        Width = 40,
        Length = 30,
        Height = 9,
        GridSide1 = Room.SetGridSideX(Room.CeilingGrid.Ceiling_600),
        GridSide2 = Room.SetGridSideY(Room.CeilingGrid.Ceiling_600),
        Ceiling = new Reflectance(0.8),
        Walls = new Reflectance(0.5),
        Floor = new Reflectance(0.2),
    };

    [Fact]
    public void Illuminance_GivesCountAndSpacing()
    {
        var results = new Engine(new EngineSettings()).RunCalculation(
            new Criteria { DesignE = 30, Workplane = 2.5 }, Office(), [Downlight()]);

        // 30 fc over 1200 sq ft needs 36000 lm on the workplane; RCR 1.9, CU about 0.88 with
        // 3130 lm a luminaire: 13. The 4:3 room takes them as 4 x 3 on the 2 ft grid.
        Assert.Equal(13, results.Quantity);
        // Quantity is the computed need of 13, while the layout settles on the 4 by 3 grid of 12.
        Assert.Equal(12, results.layout.FixtureCount);
        // 10 ft centres come from spreading 4 columns over 40 ft and 3 rows over 30 ft.
        Assert.Equal(10, results.layout.XFixtureOCSpacing);
        Assert.Equal(10, results.layout.YFixtureOCSpacing);
        // With default settings, lengths come back in feet, so the 0.6 m side reads 0.6 × 3.28084
        // ≈ 1.9685.
        Assert.Equal(0.6 * 3.28084, results.layout.XFixtureSide, 3);
        // The outside spacing is the width left after three 10 ft gaps and one fixture side, split
        // between the two walls: (40 - 30 - 1.9685) / 2 ≈ 4.016 ft.
        Assert.Equal((40 - 3 * 10 - 0.6 * 3.28084) / 2, results.layout.XFixtureOutsideSpacing, 3);
    }

    [Fact]
    public void Illuminance_DarkerRoomNeedsMore()
    {
        var room = Office();
        room.Ceiling = new Reflectance(0.3);
        room.Walls = new Reflectance(0.1);
        var results = new Engine(new EngineSettings()).RunCalculation(
            new Criteria { DesignE = 30, Workplane = 2.5 }, room, [Downlight()]);

        // Lower ceiling and wall reflectances lower the utilisation, which raises the count from
        // 13 to 16.
        Assert.Equal(16, results.Quantity);
    }

    [Fact]
    public void Illuminance_SameCountInLuxAndMetres()
    {
        const double ft = 0.3048;
        var room = Office();
        // Every length and the target are converted by the foot, so 30 fc becomes about 322.9 lux.
        // Getting the same 13 shows that the units do not change the result.
        room.Width *= ft;
        room.Length *= ft;
        room.Height *= ft;
        var results = new Engine(new EngineSettings { IlluminanceUnit = IlluminanceUnit.Lux, LengthUnit = LengthUnit.Meters })
            .RunCalculation(new Criteria { DesignE = 30 / (ft * ft), Workplane = 2.5 * ft }, room, [Downlight()]);

        Assert.Equal(13, results.Quantity);
        Assert.Equal(0.6, results.layout.XFixtureSide, 3);
    }

    [Fact]
    public void FixtureCount_WinsOverIlluminance()
    {
        // A fixture count becomes the target even though DesignE is also set, and the layout keeps
        // all six.
        var results = new Engine(new EngineSettings()).RunCalculation(
            new Criteria { DesignFixtureCount = 6, DesignE = 30, Workplane = 2.5 }, Office(), [Downlight()]);

        Assert.Equal(6, results.Quantity);
        Assert.Equal(6, results.layout.FixtureCount);
    }

    [Fact]
    public void PowerDensity_GivesMostFixturesWithinTheWatts()
    {
        var results = new Engine(new EngineSettings()).RunCalculation(
            new Criteria { DesignPowerDensity = 0.5, Workplane = 2.5 }, Office(), [Downlight()]);

        Assert.Equal(20, results.Quantity);   // 0.5 W/sq ft * 1200 sq ft / 30 W
    }

    [Fact]
    public void KeepsTheLuminaireNeedingFewest()
    {
        // A candela multiplier of 2 doubles the output, so this luminaire needs 7 instead of 13.
        // The engine returns that very instance as the chosen type.
        var bright = Downlight(2);
        var results = new Engine(new EngineSettings()).RunCalculation(
            new Criteria { DesignE = 30, Workplane = 2.5 }, Office(), [Downlight(), bright]);

        Assert.Same(bright, results.ResultLumType);
        Assert.Equal(7, results.Quantity);
    }

    [Fact]
    public void RotatedLuminaireSwapsSides()
    {
        // A 0.3 by 1.2 m luminaire with two vertical angles. With isRotated set, the layout
        // reports 1.2 m on Y and 0.3 m on X, both converted to feet.
        var longLum = new Luminaire(new GenericPhotoData(Encoding.ASCII.GetBytes(
            "IESNA:LM-63-2002\nTILT=NONE\n1 -1 1 2 1 1 2 0.3 1.2 0\n1 1 30\n0 90\n0\n1000 0\n"), Units.Meters, 0.1f))
        {
            isRotated = true
        };
        var results = new Engine(new EngineSettings()).RunCalculation(
            new Criteria { DesignFixtureCount = 4, Workplane = 2.5 }, Office(), [longLum]);

        Assert.Equal(1.2 * 3.28084, results.layout.YFixtureSide, 3);
        Assert.Equal(0.3 * 3.28084, results.layout.XFixtureSide, 3);
    }

    [Fact]
    public void NoPositiveTarget_GivesNoResult()
    {
        // With all three targets negative there is nothing to design for, and RunCalculation
        // returns null.
        Assert.Null(new Engine(new EngineSettings()).RunCalculation(
            new Criteria { DesignE = -1, DesignFixtureCount = -1, DesignPowerDensity = -1 }, Office(), [Downlight()]));
    }

    [Fact]
    public void UserConstraintsWithoutRowsOrSpacing_FallBackToCount()
    {
        // Without rows, columns or spacing, the user-constrained layout gives the same count and
        // spacing as the plain count layout. A zero room width throws ArgumentOutOfRangeException.
        var layout = ArrangementEngine.LayoutWithUserConstraints(12, 40, 30, 2, 2, 2, 2);
        var byCount = ArrangementEngine.FixtureCountWithConstraints(12, 40, 30, 2, 2, 2, 2);

        Assert.Equal(byCount.FixtureCount, layout.FixtureCount);
        Assert.Equal(byCount.XFixtureOCSpacing, layout.XFixtureOCSpacing);
        Assert.Throws<ArgumentOutOfRangeException>(() => ArrangementEngine.LayoutWithUserConstraints(12, 0, 30, 2, 2, 2, 2));
    }

    [Fact]
    public void UserRowsOrColumnsWithASpacingWiderThanTheRoom_KeepOneLine()
    {
        // Two rows at 8 ft cannot fit in a 5 ft deep room, yet all six fixtures are still placed.
        // The columns case mirrors this across a 5 ft width.
        var rows = ArrangementEngine.LayoutWithUserConstraints(6, 40, 5, 1, 1, 0.5, 0.5, NumRows: 2, Yspacing: 8);
        var cols = ArrangementEngine.LayoutWithUserConstraints(6, 5, 30, 1, 1, 0.5, 0.5, NumCols: 2, Xspacing: 8);

        Assert.Equal(6, rows.FixtureCount);
        Assert.Equal(6, cols.FixtureCount);
    }
}
