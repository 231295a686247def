using DomainData.DrawingEntity;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;
using Xunit;

namespace PDFDrawing.Tests;

public class PdfDrawingExporterTests
{
    [Fact]
    public void Drawing_ExportsToOnePage_WithItsLinesGridValuesAndTag()
    {
        Guid drawingId = Guid.NewGuid();
        var room = new Polyline3(new List<XYZ> { new(0, 0, 0), new(10, 0, 0), new(10, 8, 0), new(0, 8, 0), new(0, 0, 0) }, drawingId);
        var grid = new CalcGrid(new XY[] { new(1, 1), new(9, 1), new(9, 7), new(1, 7) }, drawingId);
        int points = grid.GetCalcPointLocations().Length;
        grid.SetCalcPointValues(Enumerable.Range(0, points).Select(i => 100f + i).ToArray());
        grid.State = CalcGrid.CalculationState.Calculated;
        var insert = new ProductInsert(drawingId) { Tag = "A1", ShowTag = true, Basepoint = new XYZ(5, 4, 0) };

        PdfDocument pdf = PdfReadBack.SaveAndOpen(new PdfDrawingExporter().Export(new BaseDrawingEntity[] { room, grid, insert }, new PageSetup()));

        Assert.Equal(1, pdf.PageCount);
        List<COperator> ops = PdfReadBack.Operators(pdf.Pages[0]);
        // One label a calc point, one for the tag.
        Assert.True(ops.Count(op => op.Name == "Tj") >= points + 1, $"{ops.Count(op => op.Name == "Tj")} labels for {points} points");
        // The room's four segments at least.
        Assert.True(ops.Count(op => op.Name == "l") >= 4);
    }

    [Fact]
    public void Transform_FitsTheWorldIntoThePrintableArea_CentredAndYUp()
    {
        var setup = new PageSetup(); // A4 portrait, 10 mm margin
        var bounds = new BoundingBox(new List<XYZ> { new(0, 0, 0), new(100, 50, 0) });
        double margin = 10 * 72 / 25.4;
        double printableW = 595 - 2 * margin;

        var transform = new WorldToPageTransform(bounds, setup);

        var lowerLeft = transform.Transform(0, 0);
        var upperRight = transform.Transform(100, 50);
        // Width decides the scale; the drawing spans the printable width.
        Assert.Equal(margin, lowerLeft.X, 3);
        Assert.Equal(595 - margin, upperRight.X, 3);
        // World Y grows upward, page Y downward, and the drawing sits in the vertical middle.
        Assert.True(upperRight.Y < lowerLeft.Y);
        Assert.Equal(842 / 2.0, (lowerLeft.Y + upperRight.Y) / 2, 3);
        Assert.Equal(printableW / 100, transform.WorldUnitsToPoints(1), 6);
    }

    [Fact]
    public void Transform_KeepsASingleHorizontalLineAtPositiveYOnThePage()
    {
        var bounds = new BoundingBox(new List<XYZ> { new(0, 50, 0), new(100, 50, 0) });

        var transform = new WorldToPageTransform(bounds, new PageSetup()); // A4 portrait

        // Zero height skips fitting; the line still lies between the page's top and bottom.
        Assert.InRange(transform.Transform(100, 50).Y, 0, 842);
    }
}
