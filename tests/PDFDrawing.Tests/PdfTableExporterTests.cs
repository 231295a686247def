/*
 * Exports DataTables with PdfTableExporter, reads the saved file back and inspects each page's
 * content operators. A 200-row table spreads over several pages, and each page carries the 1.5 pt
 * header border and text. A byte-array column becomes exactly one drawn image. A page size with no
 * same-named format still yields a page of that size.
 */
using System.Data;
using PDFDrawing.Tables;
using PdfSharp.Pdf;
using Xunit;

namespace PDFDrawing.Tests;

public class PdfTableExporterTests
{
    [Fact]
    public void LongTable_Paginates_AndRepeatsTheHeaderOnEveryPage()
    {
        var table = new DataTable();
        table.Columns.Add("Tag");
        table.Columns.Add("Catalog");
        table.Columns.Add("Quantity", typeof(int));
        // Two hundred rows force the table onto more than one page.
        for (int i = 0; i < 200; i++)
            table.Rows.Add($"L{i}", $"CAT-{i}", i);

        PdfDocument pdf = PdfReadBack.SaveAndOpen(new PdfTableExporter().Export(table, new PdfTableSettings { Title = "Schedule" }));

        Assert.True(pdf.PageCount > 1);
        foreach (PdfPage page in pdf.Pages)
        {
            // The header row's bottom border is the only 1.5 pt line.
            Assert.Contains(PdfReadBack.Operators(page), op => op.Name == "w" && op.Operands[0].ToString() == "1.5");
            Assert.Contains(PdfReadBack.Operators(page), op => op.Name == "Tj");
        }
    }

    [Fact]
    public void ByteArrayColumn_IsDrawnAsAPicture()
    {
        var table = new DataTable();
        table.Columns.Add("Name");
        table.Columns.Add("Image", typeof(byte[]));
        table.Rows.Add("with picture", Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGM4UaEBRwzEcQBTUhaBGaoOzwAAAABJRU5ErkJggg=="));
        // The null value leaves its cell without a picture, so only one image draw appears.
        table.Rows.Add("without", null);

        PdfDocument pdf = PdfReadBack.SaveAndOpen(new PdfTableExporter().Export(table, new PdfTableSettings()));

        Assert.Equal(1, pdf.PageCount);
        Assert.Single(PdfReadBack.Operators(pdf.Pages[0]), op => op.Name == "Do");
    }

    [Fact]
    public void PageSizeWithoutSameNamedFormat_PageHasThatSize()
    {
        var table = new DataTable();
        table.Columns.Add("Tag");
        table.Rows.Add("L1");

        PdfDocument pdf = PdfReadBack.SaveAndOpen(new PdfTableExporter().Export(table, new PdfTableSettings { PageSize = PdfSharp.PageSize.B4 }));

        var size = PdfSharp.PageSizeConverter.ToSize(PdfSharp.PageSize.B4);
        // The page width equals the shorter B4 side, which shows the page is portrait and sized
        // from PageSizeConverter.
        Assert.Equal(Math.Min(size.Width, size.Height), pdf.Pages[0].Width.Point, 1);
    }
}
