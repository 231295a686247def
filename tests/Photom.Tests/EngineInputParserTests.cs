/*
 * Writes a synthetic working folder in the binary layout the engine input parser reads, then
 * checks that LoadFromWorkingFolder maps every section into the loaded project. WriteWorkingFolder
 * produces two binary files, an .ies file and an optional discretization text file, and the tests
 * vary whether a daylight block and discretization are present. Further tests check that a decimal
 * value is read correctly under a comma-decimal culture and that no input file is left open,
 * either after a successful load or after one that fails.
 */
using System.Numerics;
using LC.VL2X.EngineInputParser;

namespace Photom.Tests;

public class EngineInputParserTests
{
    /// <summary>
    /// BinaryWriter.Write(char[]) writes the characters without a length prefix, unlike
    /// Write(string). That gives the fixed, unprefixed text fields the parser expects.
    /// </summary>
    private static void Chars(BinaryWriter w, string s) => w.Write(s.ToCharArray());

    /// <summary>
    /// Each float is 4 bytes, so a vector takes 12 bytes, written in x, y, z order.
    /// </summary>
    private static void Vec(BinaryWriter w, float x, float y, float z)
    {
        w.Write(x); w.Write(y); w.Write(z);
    }

    /// <summary>
    /// One surface record: its id, a vertex count of 4, the corners of a 10 by 8 rectangle at z 0,
    /// then the optical and glazing fields named below.
    /// </summary>
    private static void Surface(BinaryWriter w, int id)
    {
        w.Write(id);
        w.Write(4);
        Vec(w, 0, 0, 0); Vec(w, 10, 0, 0); Vec(w, 10, 8, 0); Vec(w, 0, 8, 0);
        w.Write(0.8f); w.Write(0.7f); w.Write(0f); w.Write(0f); // rho_f, rho_b, tau, tav
        w.Write(0); w.Write(0f);                                  // glazing type, thickness
    }

    /// <summary>
    /// Writes a working folder in the order the parsers read it: settings, surfaces (in groups),
    /// luminaire locations, daylighting, calc grids; the luminaire definitions in their own file,
    /// naming an .ies file in a space-padded 256-char field.
    /// </summary>
    private static string WriteWorkingFolder(bool daylight, bool discretization)
    {
        // Each call creates its own temporary folder. The .ies file is the symmetric one from
        // PhotomTests, and the luminaire definition file refers to it by name.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "lum.ies"), PhotomTests.SymmetricIes);
        if (discretization)
        {
            // Without this file, GeometricDiscretizationNeeded reads as false and
            // MaxAllowableEdgeLength as 0.
            File.WriteAllText(Path.Combine(dir, "GeometricDiscretization.txt"), "0.5\n");
        }

        using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "EngineInput.bin"))))
        {
            // "FT" becomes InputUnits and the second vector becomes MaxExtents. The quoted strings
            // on the next line come back without their quotes.
            Chars(w, "DIRECT"); Chars(w, "FT"); Chars(w, "RELEASE");
            Vec(w, 0, 0, 0); Vec(w, 10, 8, 9);
            w.Write(1); w.Write(0);
            Chars(w, "\"Designer\""); Chars(w, "\"3.0\"");

            // Three surfaces arrive in groups. The empty group is skipped, so the object map
            // records two groups, and the ids 11, 12, 13 keep their written order.
            w.Write(3); w.Write(1);                 // surfaces, surface types
            w.Write(2); w.Write(7); w.Write(0);     // group of two
            Surface(w, 11); Surface(w, 12);
            w.Write(0); w.Write(8); w.Write(0);     // empty group: skipped
            w.Write(1); w.Write(9); w.Write(0);     // group of one
            Surface(w, 13);

            w.Write(0); w.Write(1);                 // blocking flag, luminaires
            w.Write(0); w.Write(0);
            // Sixteen matrix values. The 5, 4 and 8.5 at positions 4, 8 and 12 are expected back
            // as the Matrix4x4 Translation.
            foreach (var m in new float[] { 1, 0, 0, 5, 0, 1, 0, 4, 0, 0, 1, 8.5f, 0, 0, 0, 1 }) w.Write(m);
            // The first of these two floats is read as the luminaire's LLF.
            w.Write(0.85f); w.Write(0f);

            if (daylight)
            {
                // A 'T' character switches on the daylight block that follows. Its location name,
                // latitude and sky number are checked in the daylight test.
                w.Write('T');
                Chars(w, "\"/data\""); Chars(w, "\"Town\"");
                w.Write(-1.5f); w.Write(52.5f); w.Write(6); w.Write(21); w.Write(12f);
                w.Write('T'); w.Write(0f); w.Write(0.2f); w.Write(3); w.Write(10000f); w.Write(50000f);
            }
            else
            {
                // 'F' means no daylight fields follow, so the calc grids come straight after.
                w.Write('F');
            }

            w.Write(1); w.Write(0); w.Write(0);     // calc grids, two skipped counts
            w.Write(21); w.Write(1); w.Write(4);
            Vec(w, 0, 0, 2.5f); Vec(w, 10, 0, 2.5f); Vec(w, 10, 8, 2.5f); Vec(w, 0, 8, 2.5f);
            // The calc type is a fixed-width field, and its trailing spaces are kept as read.
            Chars(w, "ILLUMINANCE   ");
            Vec(w, 0, 0, 1); Vec(w, 0, 0, 0); w.Write(0f);
            // Two points follow, each a location and a float. The second point, (2, 1, 2.5), is
            // checked at index 1 in both folder variants.
            w.Write(2);
            Vec(w, 1, 1, 2.5f); w.Write(0f);
            Vec(w, 2, 1, 2.5f); w.Write(0f);
        }

        using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "LuminaireDefinition2.bin"))))
        {
            w.Write(1);                             // definitions
            w.Write(1); w.Write(4);                 // one luminous polygon of 4 vertices
            Vec(w, -1, -1, 0); Vec(w, 1, -1, 0); Vec(w, 1, 1, 0); Vec(w, -1, 1, 0);
            w.Write(0);                             // no cutting polygon
            // The file name fills a 256-character field padded with spaces. The parser keeps the
            // padding, which is why the test trims it.
            Chars(w, "lum.ies".PadRight(256));
            Chars(w, new string(' ', 256));
            w.Write(0);
        }
        return dir;
    }

    [Fact]
    public void LoadFromWorkingFolder_ReadsEveryPart()
    {
        var project = EngineInputParser.LoadFromWorkingFolder(WriteWorkingFolder(daylight: false, discretization: true));

        Assert.Equal("Designer", project.Settings.ClientAppName);
        Assert.Equal("3.0", project.Settings.ClientAppVersion);
        Assert.Equal("FT", project.Settings.InputUnits);
        Assert.Equal(new Vector3(10, 8, 9), project.Settings.MaxExtents);
        Assert.True(project.Settings.GeometricDiscretizationNeeded);
        Assert.Equal(0.5f, project.Settings.MaxAllowableEdgeLength);

        Assert.Equal(new[] { 11, 12, 13 }, project.Surfaces.ID);
        // Two groups: surfaces 1..2 and 3..3.
        Assert.Equal(new[] { 2, 0, 1, 2, 3, 3, 0, 0 }, project.Surfaces.UserSurfaceObjectMap);

        Assert.Equal(1, project.Luminaires.BlockingFlag);
        Assert.Equal(new Vector3(5, 4, 8.5f), project.Luminaires.TransformationMatrix[0].Translation);
        Assert.Equal(0.85f, project.Luminaires.LLF[0]);

        Assert.False(project.Daylighting.DoDayLightingCalcs);
        Assert.Equal(new Vector3(2, 1, 2.5f), project.CalcGrids.PointLocation[1]);
        Assert.Equal("ILLUMINANCE   ", project.CalcGrids.CalcType[0]);

        Assert.Equal("lum.ies", project.LuminaireDefinitions.IESFileName[0].TrimEnd());
        var intensity = project.LuminaireDefinitions.GetRadiometricPrimitive(0).Intensity;
        Assert.Equal(1000f, intensity.GetIntensity(0, 0), 3);
        // The .ies candela of 500 is doubled by its multiplier to give 1000 at nadir. The value
        // 925 at the next grid step comes from the spline interpolation tested in PhotomTests.
        Assert.Equal(925f, intensity.GetIntensity(0, 45), 3);    // 11.25 degrees on the 0.25 grid
    }

    [Fact]
    public void LoadFromWorkingFolder_EdgeLengthReadUnderCommaCulture()
    {
        var dir = WriteWorkingFolder(daylight: false, discretization: true);
        // Under a culture with a comma decimal separator, the "0.5" in the discretization file
        // must still read as 0.5.
        var project = PhotomTests.UnderGermanCulture(() => EngineInputParser.LoadFromWorkingFolder(dir));

        Assert.Equal(0.5f, project.Settings.MaxAllowableEdgeLength);
    }

    [Fact]
    public void LoadFromWorkingFolder_DaylightBlockAndNoDiscretization()
    {
        var project = EngineInputParser.LoadFromWorkingFolder(WriteWorkingFolder(daylight: true, discretization: false));

        Assert.False(project.Settings.GeometricDiscretizationNeeded);
        Assert.Equal(0f, project.Settings.MaxAllowableEdgeLength);
        Assert.True(project.Daylighting.DoDayLightingCalcs);
        Assert.Equal("Town", project.Daylighting.ProjectLocation);
        Assert.Equal(52.5f, project.Daylighting.Latitude);
        Assert.Equal(3, project.Daylighting.CIESkyNumber);
        Assert.Equal(new Vector3(2, 1, 2.5f), project.CalcGrids.PointLocation[1]);
    }

    [Fact]
    public void LoadFromWorkingFolder_LeavesNoInputFileOpen()
    {
        var dir = WriteWorkingFolder(daylight: false, discretization: true);
        // Opening a file with FileShare.None succeeds only if no other handle to it remains open.
        static void OpenAlone(string path) => File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

        EngineInputParser.LoadFromWorkingFolder(dir);
        foreach (var name in new[] { "EngineInput.bin", "LuminaireDefinition2.bin", "GeometricDiscretization.txt" })
        {
            OpenAlone(Path.Combine(dir, name));
        }

        // The second file missing after the first was opened.
        File.Delete(Path.Combine(dir, "LuminaireDefinition2.bin"));
        Assert.Throws<FileNotFoundException>(() => EngineInputParser.LoadFromWorkingFolder(dir));
        OpenAlone(Path.Combine(dir, "EngineInput.bin"));
    }
}
