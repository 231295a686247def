/*
 * Reads IES and EULUMDAT photometry into GenericPhotoData and checks the parsed angles, the scaled
 * candela values, header fields, metre-to-foot conversion and culture-independent number parsing.
 * It also covers an XML round trip through SaveToString and LoadFromString, conversion from Type B
 * to Type C, and Hermite interpolation onto a RadiometricPrimitive grid. SymmetricIes, WriteTemp
 * and UnderGermanCulture are internal so that EngineInputParserTests can reuse them.
 */
using System.Globalization;
using System.Text;
using CYRINO.Photom;
using VelsaZo.CalcPrimitives;

namespace Photom.Tests;

public class PhotomTests
{
    // Type C, one horizontal plane (rotationally symmetric), 0..90 vertical, metres, 30 W.
    internal const string SymmetricIes =
        "IESNA:LM-63-2002\n[TEST] T1\n[MANUFAC] Acme\nTILT=NONE\n" +
        "1 -1 2 5 1 1 2 0.6 0.6 0\n1 1 30\n0 22.5 45 67.5 90\n0\n500 400 300 200 100\n";

    /// <summary>
    /// Each call creates a new temporary directory, so tests can reuse file names such as "lum.ies"
    /// without clashing.
    /// </summary>
    internal static string WriteTemp(string name, string text)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // Runs a read under a culture whose decimal separator is a comma.
    internal static T UnderGermanCulture<T>(Func<T> read)
    {
        var saved = CultureInfo.CurrentCulture;
        // The "de-DE" culture parses "0.5" differently, so any parser that relies on the current
        // culture would misread the files.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The culture is restored in finally, so a failing read does not leave the thread under
        // the comma culture.
        try { return read(); }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    // EULUMDAT: 4 C planes, gamma 0, 22.5, 45, conversion factor 1.5; lampSets repeats the lamp set.
    private static byte[] Ldt(int lampSets)
    {
        var lines = new List<string>
        {
            "Test company", "1", "0", "4", "90", "3", "22.5",
            "R-1", "Panel", "CAT-1", "panel.ldt", "08-Jun-2012 MF",
            "600", "600", "80", "500", "500", "0", "0", "0", "0",
            "10", "100", "1.5", "0", lampSets.ToString(),
        };
        // Each lamp set takes six lines. With lampSets of 2, the parser has to skip the extra set
        // to stay aligned with the ten ratios that follow.
        for (int i = 0; i < lampSets; i++) lines.AddRange(new[] { "1", "LED", "3000", "4000K", "80", "25" });
        for (int i = 0; i < 10; i++) lines.Add("0.5");
        // Four C planes and three gamma angles, then twelve intensities, three per plane. For
        // example, C90 at gamma 0 is 200, which the factor 1.5 turns into 300.
        lines.AddRange(new[] { "0", "90", "180", "270", "0", "22.5", "45",
            "100", "80.5", "10", "200", "150", "20", "100", "80", "10", "200", "150", "20" });
        return Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n");
    }

    [Fact]
    public void Ies_ParsesAnglesAndCandelaIntoFullVerticalRange()
    {
        var data = new GenericPhotoData(WriteTemp("lum.ies", SymmetricIes));

        Assert.Equal(1, data.PhotoType);
        Assert.Equal("Acme", data.Manufacturer);
        Assert.Equal(30f, data.InputWatts);
        // 0..90 is filled out to 180; the candela multiplier of 2 is applied.
        Assert.Equal(new float[] { 0, 22.5f, 45, 67.5f, 90, 112.5f, 135, 157.5f, 180 }, data.VertAngles);
        Assert.Equal(new float[] { 0 }, data.HorizAngles);
        Assert.Equal(1000, data.Intensity(0, 0));
        Assert.Equal(800, data.Intensity(0, 1));
        // Metres in the file, feet out: 0.6 m is 1.9685 ft.
        Assert.Equal(1.9685f, data.GetLuminousBoxDimensions().X, 3);
    }

    [Fact]
    public void Ies_OldStyleIndentedHeaderWithBlankLineIsRead()
    {
        // A 1986 file: no IESNA line, the header indented by two spaces, then a blank line.
        var oldStyle = "  MANUFAC: Acme\n\n" + SymmetricIes[SymmetricIes.IndexOf("TILT")..];
        // This constructor reads nothing, and FileRead then reports success as a bool. The
        // manufacturer from an old-style header comes back in upper case.
        var data = new GenericPhotoData(Units.Meters, 0.1f);

        Assert.True(data.FileRead(WriteTemp("old.ies", oldStyle)));
        Assert.Equal("ACME", data.Manufacturer);
        Assert.Equal(1000, data.Intensity(0, 0));
    }

    [Fact]
    public void Ies_InvalidPhotometricTypeIsRejected()
    {
        // The sixth number on the LM-63 data line is the photometric type. Changing it from 1 to 4
        // gives a type outside 1 to 3, and FileRead returns false.
        var path = WriteTemp("bad.ies", SymmetricIes.Replace("1 -1 2 5 1 1 2", "1 -1 2 5 1 4 2"));
        Assert.False(new GenericPhotoData(Units.Meters, 0.1f).FileRead(path));
    }

    [Fact]
    public void Ldt_BytesFallBackToEulumdatAndApplyConversionFactor()
    {
        var ldt = new StringBuilder();
        foreach (var line in new[]
        {
            "Test company", "1", "0", "4", "90", "3", "45",
            "R-1", "Panel", "CAT-1", "panel.ldt", "08-Jun-2012 MF",
            "600", "600", "80", "500", "500", "0", "0", "0", "0",
            "10", "100", "1.5", "0", "1", "1", "LED", "3000", "4000K", "80", "25",
        })
        {
            ldt.Append(line).Append('\n');
        }
        for (int i = 0; i < 10; i++) ldt.Append("0.5\n");
        foreach (var v in new[] { "0", "90", "180", "270", "0", "45", "90",
                     "100", "80", "10", "200", "150", "20", "100", "80", "10", "200", "150", "20" })
        {
            ldt.Append(v).Append('\n');
        }

        // The bytes are not IES text, so the constructor reads them as EULUMDAT.
        var data = new GenericPhotoData(Encoding.ASCII.GetBytes(ldt.ToString()), Units.Meters, 0.1f);

        Assert.Equal(new float[] { 0, 90, 180, 270 }, data.HorizAngles);
        Assert.Equal(new float[] { 0, 45, 90 }, data.VertAngles);
        Assert.Equal(300, data.Intensity(1, 0));
        // C0 at gamma 90 is stored as 10, which the factor 1.5 turns into 15.
        Assert.Equal(15, data.Intensity(0, 2));
        Assert.Equal(3000f, data.RatedLumens);
        Assert.Equal(25f, data.InputWatts);
        Assert.Equal("CAT-1", data.LumCatNumber);
        // The last header line is split at its space: the first part becomes TestDate and the rest
        // becomes TestLab.
        Assert.Equal("08-Jun-2012", data.TestDate);
        Assert.Equal("MF", data.TestLab);
    }

    [Fact]
    public void Ldt_SecondLampSetIsSkippedBeforeTheDirectRatios()
    {
        var data = new GenericPhotoData(Ldt(lampSets: 2), Units.Meters, 0.1f);

        Assert.Equal(new float[] { 0, 90, 180, 270 }, data.HorizAngles);
        Assert.Equal(new float[] { 0, 22.5f, 45 }, data.VertAngles);
        Assert.Equal(300, data.Intensity(1, 0));
        Assert.Equal(25f, data.InputWatts);
    }

    [Fact]
    public void Ldt_QuadSymmetricFileFillsEveryPlaneFromTheStoredQuarter()
    {
        // Isym 4: of the planes C0, C90, C180, C270 only C0 and C90 are stored.
        var lines = new List<string>
        {
            "Test company", "1", "4", "4", "90", "3", "45",
            "R-1", "Panel", "CAT-1", "panel.ldt", "08-Jun-2012 MF",
            "600", "600", "80", "500", "500", "0", "0", "0", "0",
            "10", "100", "1", "0", "1", "1", "LED", "3000", "4000K", "80", "25",
        };
        for (int i = 0; i < 10; i++) lines.Add("0.5");
        lines.AddRange(new[] { "0", "90", "180", "270", "0", "45", "90", "100", "80", "10", "200", "150", "20" });
        // The conversion factor in this file is 1, so the mirrored values equal the stored ones.
        var data = new GenericPhotoData(Units.Meters, 0.1f);

        Assert.True(data.ReadByteArray(Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n")));
        // C180 takes its values from C0, so gamma 0 gives 100. C270 takes its values from C90, so
        // gamma 45 gives 150.
        Assert.Equal(100, data.Intensity(2, 0));
        Assert.Equal(150, data.Intensity(3, 1));
    }

    [Fact]
    public void Ldt_DotDecimalsReadUnderCommaCulture()
    {
        var data = UnderGermanCulture(() => new GenericPhotoData(Ldt(lampSets: 1), Units.Meters, 0.1f));

        Assert.Equal(new float[] { 0, 22.5f, 45 }, data.VertAngles);
        Assert.Equal(300, data.Intensity(1, 0));     // 200 times the conversion factor 1.5
        Assert.Equal(120.75, data.Intensity(0, 1));  // 80.5 times 1.5
    }

    [Fact]
    public void Ies_DotDecimalsReadUnderCommaCulture()
    {
        var data = UnderGermanCulture(() => new GenericPhotoData(WriteTemp("lum.ies", SymmetricIes)));

        Assert.Equal(new float[] { 0, 22.5f, 45, 67.5f, 90, 112.5f, 135, 157.5f, 180 }, data.VertAngles);
        Assert.Equal(1.9685f, data.GetLuminousBoxDimensions().X, 3);
    }

    [Fact]
    public void Ies_UpperHemisphereKeepsCandelaWithItsAngles()
    {
        // Vertical angles 90..180 are filled out from 0; the candela stays with 90, 135 and 180.
        const string upward = "IESNA:LM-63-2002\nTILT=NONE\n1 -1 1 3 1 1 2 0.6 0.6 0\n1 1 30\n" +
            "90 135 180\n0\n300 200 100\n";
        // Only 90 to 180 is stored. The range is filled down to 0 on the same 45-degree step, and
        // the new angles get zero candela.
        var data = new GenericPhotoData(WriteTemp("up.ies", upward));

        Assert.Equal(new float[] { 0, 45, 90, 135, 180 }, data.VertAngles);
        Assert.Equal(new double[] { 0, 0, 300, 200, 100 }, Enumerable.Range(0, 5).Select(v => data.Intensity(0, v)));
    }

    [Fact]
    public void FileGenerationType_SurvivesXmlRoundTrip()
    {
        var data = new GenericPhotoData(WriteTemp("lum.ies", SymmetricIes));
        data.FileGenerationType = "1.10000 - Accredited Lab";

        var back = new GenericPhotoData(Units.Feet, 0.1f);
        // The XML written by SaveToString is loaded into a separate instance, and LoadFromString
        // reports success as a bool.
        Assert.True(back.LoadFromString(data.SaveToString()));

        Assert.Equal("1.10000 - Accredited Lab", back.FileGenerationType);
        Assert.Equal("Acme", back.Manufacturer);
    }

    [Fact]
    public void TypeB_ConvertsToTypeC()
    {
        // Type B: intensity grows with the B vertical angle, 100 + V, the same in every B plane.
        const string typeB = "IESNA:LM-63-2002\nTILT=NONE\n1 -1 1 5 3 2 2 0.3 0.3 0\n1 1 10\n" +
            "-90 -45 0 45 90\n-90 0 90\n10 55 100 145 190\n10 55 100 145 190\n10 55 100 145 190\n";
        // By the LM-63 field order, the data line gives 5 vertical angles, 3 horizontal angles and
        // photometric type 2 (Type B).
        var data = new GenericPhotoData(Encoding.ASCII.GetBytes(typeB), Units.Meters, 0.1f);
        Assert.Equal(2, data.PhotoType);

        // The conversion works in place, replacing the angles, the intensities and PhotoType on
        // the same object.
        PhotomCommon.ConvertPhotomBtoC(data);

        Assert.Equal(1, data.PhotoType);
        Assert.Equal(360f, data.HorizAngles.Last());
        Assert.Equal(90f, data.VertAngles.Last());
        // 5-degree grid: gamma 45 is index 9; C 0, 90, 180 are 0, 18, 36.
        Assert.Equal(145, data.Intensity(0, 9), 2);   // C0: B vertical +45
        Assert.Equal(100, data.Intensity(18, 9), 2);  // C90: B vertical 0
        Assert.Equal(55, data.Intensity(36, 9), 2);   // C180: B vertical -45
    }

    [Fact]
    public void Hermite_InterpolatesSymmetricWebOntoRadiometricGrid()
    {
        var data = new GenericPhotoData(WriteTemp("lum.ies", SymmetricIes));
        // By the indices used below, the first argument is the horizontal step and the second the
        // vertical step. For example, vertical index 12 is 135 degrees, inside the zero-filled
        // range.
        var primitive = new RadiometricPrimitive(45, 11.25);

        data.PopulateRadiometricPrimitive(primitive);

        var i = primitive.Intensity;
        Assert.Equal(1000f, i.GetIntensity(0, 0), 3);
        // 33.75 lies mid-way on a straight run 1000, 800, 600, 400: the spline gives 700.
        Assert.Equal(700f, i.GetIntensity(0, 3), 3);
        // 11.25 uses the mirrored sample below nadir (800), rounding the peak: 925.
        Assert.Equal(925f, i.GetIntensity(0, 1), 3);
        // Horizontal index 5 is 225 degrees. The data has a single plane, so every plane gives the
        // same value.
        Assert.Equal(925f, i.GetIntensity(5, 1), 3);
        Assert.Equal(0f, i.GetIntensity(0, 12), 3);
    }

    [Fact]
    public void Hermite_InterpolatesAcrossPlanesAndWrapsAt360()
    {
        // Quadrant data: C0 at 100, C90 at 300, mirrored out to 0..360.
        const string quadrant = "IESNA:LM-63-2002\nTILT=NONE\n1 -1 1 3 2 1 2 0.6 0.6 0\n1 1 30\n" +
            "0 45 90\n0 90\n100 100 100\n300 300 300\n";
        var data = new GenericPhotoData(WriteTemp("q.ies", quadrant));
        Assert.Equal(new float[] { 0, 90, 180, 270, 360 }, data.HorizAngles);
        var primitive = new RadiometricPrimitive(45, 11.25);

        data.PopulateRadiometricPrimitive(primitive);

        // Horizontal index 2 is 90 degrees, which is stored as 300. Index 1 is 45 degrees, midway
        // between 100 and 300, giving 200.
        Assert.Equal(300f, primitive.Intensity.GetIntensity(2, 1), 3);
        Assert.Equal(200f, primitive.Intensity.GetIntensity(1, 1), 3);
        // Index 7 is 315 degrees, between 270 (300, mirrored from C90) and 360 (100, the same as
        // C0). The result of 200 shows interpolation across the 360-degree wrap.
        Assert.Equal(200f, primitive.Intensity.GetIntensity(7, 1), 3);
    }

    [Fact]
    public void Hermite_RefusesDataShortOfFullSphere()
    {
        var data = new GenericPhotoData(Units.Meters, 0.1f);
        // The vertical angles stop at 90 instead of 180, so the interpolation refuses the data by
        // throwing InvalidPhotometryDataException.
        data.NumHorizAngles = 1;
        data.NumVertAngles = 3;
        data.VertAngle(1, 45);
        data.VertAngle(2, 90);

        Assert.Throws<InvalidPhotometryDataException>(() => data.PopulateRadiometricPrimitive(new RadiometricPrimitive(45, 45)));
    }
}
