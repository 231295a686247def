/*
 * Round-trips the engine exchange files through a per-test temporary directory. ToEngineBinary
 * writes the input .bin files, and the tests read them back field by field with BinaryReader. The
 * first test also plays the engine: it writes an EngineOutput.bin from the grids it read, and
 * FromEngineBinary.ReadInEngineResults loads that file back into the document. ReadQuoted parses
 * the double-quoted ASCII strings that frame the binary headers, and Grid builds grids whose point
 * x coordinates are known, so every expected result can be worked out by hand.
 */
using System.Text;
using Turbolift.WarpClasses;

namespace Turbolift.Tests;

public class EngineFileTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into its own fresh directory
    /// and Dispose deletes it with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("turbolift-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Skips any bytes before the opening quote, then gathers bytes until the closing quote,
    /// turning each byte into one char, so only single-byte text reads back as written; a missing
    /// quote ends in EndOfStreamException.
    /// </summary>
    static string ReadQuoted(BinaryReader reader)
    {
        while (reader.ReadByte() != '"') { }
        var text = new StringBuilder();
        for (byte b = reader.ReadByte(); b != '"'; b = reader.ReadByte())
            text.Append((char)b);
        return text.ToString();
    }

    /// <summary>
    /// Points lie on the x axis at x0, x0 + 1, …; for example, Grid(2, 20) gives points at x 20 and
    /// 21, and those are the values the fake engine echoes back.
    /// </summary>
    static WarpCalcGrid Grid(int points, double x0)
    {
        var grid = new WarpCalcGrid
        {
            Guid = Guid.NewGuid(),
            BoundaryType = GridBoundaryType.POLYGON,
            CalcType = GridCalcType.NORMAL,
            Verts = [new(0, 0, 0), new(1, 0, 0), new(1, 1, 0)],
            Normal = new WarpXYZ(0, 0, 1),
            CalcPoints = Enumerable.Range(0, points).Select(i => new WarpCalcPoint { Location = new WarpXYZ(x0 + i, 0, 0) }).ToArray(),
        };
        // The descriptions are taken from the NORMAL calc type after construction, so the grid
        // carries the value slots that the Illuminance lookups later read.
        grid.ValueDescriptions = GridCalcType.NORMAL.GetPointValueDescriptions();
        return grid;
    }

    [Fact]
    public void EngineResultsForTheWrittenGridsAreReadBackIntoTheDocument()
    {
        // Three points at x 10 to 12 and two at x 20 to 21, five points in all, are the totals the
        // header and the output count must agree on.
        var doc = new WarpDesignerDocument { CalcGrids = [Grid(3, 10), Grid(2, 20)] };

        ToEngineBinary.WriteDesignerEngineInputBinFiles(doc, _dir);

        // The test plays the engine: it reads the grids ToEngineBinary wrote and answers, per
        // point, direct = x, indirect = 1, total = x + 1.
        var grids = new List<(int Index, float[] Xs)>();
        using (var input = new BinaryReader(File.OpenRead(Path.Combine(_dir, "CalcGridData.bin"))))
        {
            Assert.Equal("Designer", ReadQuoted(input));
            Assert.Equal(doc.Version, ReadQuoted(input));
            // This header integer is pinned to 5 and the next one to 3 for this document.
            Assert.Equal(5, input.ReadInt32());
            Assert.Equal(3, input.ReadInt32());
            int count = input.ReadInt32();
            for (int g = 0; g < count; g++)
            {
                int index = input.ReadInt32();
                input.ReadInt32();
                int verts = input.ReadInt32();
                // Each vertex takes 12 bytes, three 4-byte values, so the reader skips them
                // unread.
                input.ReadBytes(verts * 12);
                Assert.Equal("Normal", ReadQuoted(input));
                input.ReadBytes(12);
                var xs = new float[input.ReadInt32()];
                for (int p = 0; p < xs.Length; p++)
                {
                    // Each point stores x as a float followed by 8 more bytes, which hold the rest
                    // of its location; only x is kept.
                    xs[p] = input.ReadSingle();
                    input.ReadBytes(8);
                }
                grids.Add((index, xs));
            }
        }
        using (var output = new BinaryWriter(File.Create(Path.Combine(_dir, "EngineOutput.bin"))))
        {
            // The output header is the total point count, then the grid count, here 5 and 2.
            output.Write(grids.Sum(g => g.Xs.Length));
            output.Write(grids.Count);
            foreach (var (index, xs) in grids)
            {
                // Results are matched to grids by the 16 bytes of the grid's Guid, not by
                // position.
                output.Write(doc.CalcGrids[index - 1].Guid.ToByteArray());
                // The name is written as raw ASCII with its quotes, the same framing ReadQuoted
                // parses on the input side.
                output.Write(Encoding.ASCII.GetBytes("\"grid\""));
                output.Write(0f); output.Write(0f); output.Write(0f);
                output.Write(xs.Length);
                foreach (var x in xs)
                {
                    // Writes direct, indirect and total for each point; x = 21 gives 21, 1 and 22.
                    output.Write(x); output.Write(1f); output.Write(x + 1);
                }
            }
        }

        FromEngineBinary.ReadInEngineResults(doc, _dir);

        // The second grid's point 1 sits at x 21, so the expected values are 21, 1 and 22.
        var second = doc.CalcGrids[1];
        Assert.Equal(CalcStatus.CALCULATED, second.CalcStatus);
        Assert.Equal(21f, second.CalcPoints![1]!.GetValue("Direct Illuminance"));
        Assert.Equal(1f, second.CalcPoints[1]!.GetValue("Indirect Illuminance"));
        Assert.Equal(22f, second.CalcPoints[1]!.GetValue("Total Illuminance"));
        // The expected Id 5 fits point numbering that runs on across both grids from 1: the first
        // grid takes 1 to 3, and the second takes 4 and 5.
        Assert.Equal(5, second.CalcPoints[1]!.Id);
    }

    [Theory]
    [InlineData(WarpUnits.METERS)]
    [InlineData(WarpUnits.OTHER)]
    public void GeometryHeaderCodesMatchThePlainTextWriter(WarpUnits units)
    {
        var doc = new WarpRevitDocument();
#pragma warning disable CS0618
        // CalcMode and DebugFlag are obsolete, so the warning is silenced only around setting
        // them.
        doc.Metadata.CalcMode = WarpCalcMode.DIRECT;
        doc.Metadata.DebugFlag = WarpDebugFlag.RELEASE;
#pragma warning restore CS0618
        doc.Metadata.Units = units;

        ToEngineBinary.WriteRevitEngineInputBinFiles(doc, _dir);
        // Both writers use the same directory, so the binary and text headers come from one
        // document.
        ToEnginePlainText.WriteRevitEngineInputTextFiles(doc, _dir);

        using var bin = new BinaryReader(File.OpenRead(Path.Combine(_dir, "Geometry.bin")));
        Assert.Equal("Revit", ReadQuoted(bin));
        // Skips the two quoted strings after "Revit", the second of which is the title (see the
        // next test).
        ReadQuoted(bin);
        ReadQuoted(bin);
        var codes = new[] { bin.ReadInt32(), bin.ReadInt32(), bin.ReadInt32() };
        var text = File.ReadAllLines(Path.Combine(_dir, "Geometry.txt"));
        // In the text file the three codes are the first tokens of the lines three to five after
        // the "Revit" line, in the same order as the binary integers.
        Assert.Equal(text.SkipWhile(l => l != "Revit").Skip(3).Take(3).Select(l => int.Parse(l.Split(' ')[0])), codes);
        // METERS and OTHER both give these codes, so the units value does not change them.
        Assert.Equal(new[] { 1, 2, 2 }, codes);
    }

    [Fact]
    public void AQuoteInTheTitleLeavesTheFollowingFieldsInPlace()
    {
        var doc = new WarpRevitDocument();
        // A double quote in the title would end the quoted string early and shift every later
        // field.
        doc.Metadata.Title = "Office \"B\"";
        doc.Metadata.Units = WarpUnits.METERS;

        ToEngineBinary.WriteRevitEngineInputBinFiles(doc, _dir);

        using var bin = new BinaryReader(File.OpenRead(Path.Combine(_dir, "Geometry.bin")));
        Assert.Equal("Revit", ReadQuoted(bin));
        ReadQuoted(bin);
        // The writer turns the double quotes into single quotes, keeping the framing intact.
        Assert.Equal("Office 'B'", ReadQuoted(bin));
        bin.ReadInt32();
        // With METERS, the second code is 2, as in the units test, which proves the later fields
        // did not move.
        Assert.Equal(2, bin.ReadInt32());
    }
}
