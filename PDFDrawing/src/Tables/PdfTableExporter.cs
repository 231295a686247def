/*
 * Turns a DataTable into a MigraDoc document and renders it to a PDF. Export calls
 * PdfFonts.EnsureResolver, then BuildDocument, then the MigraDoc renderer. BuildDocument registers
 * named styles, sets page size, orientation and equal margins, adds an optional title, then one
 * table: a bold header row followed by one row per DataRow. Column widths split the writable width
 * (the page side chosen by orientation, minus both margins) equally or by weights. Cells show each
 * value's string form, except byte[] columns, whose values become images scaled to fit the column
 * width and a 60-point height cap.
 */
namespace PDFDrawing.Tables;

using System.Data;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

/// <summary>
/// Exports a <see cref="DataTable"/> to a paginated, optionally landscape PDF.
/// Repeats header rows on every page via MigraDoc's heading-row format.
/// </summary>
public sealed class PdfTableExporter
{
    private const string NormalStyle = "Normal";
    /// <summary>
    /// These style names are registered by DefineStyles and referenced by name in BuildDocument, so
    /// styles must be defined before any paragraph or table uses them.
    /// </summary>
    private const string TitleStyle = "PdfTable.Title";
    private const string TableStyle = "PdfTable.Table";
    private const string HeaderStyle = "PdfTable.Header";
    private static readonly MigraDoc.DocumentObjectModel.Color RowBorderColor
        = MigraDoc.DocumentObjectModel.Colors.LightGray;

    private static readonly MigraDoc.DocumentObjectModel.Color HeaderBorderColor
        = MigraDoc.DocumentObjectModel.Colors.Black;

    private static readonly Unit RowBorderWidth
        = Unit.FromPoint(0.5);

    private static readonly Unit HeaderBorderWidth
        = Unit.FromPoint(1.5);
    /// <summary>
    /// Upper bound on an image's height inside a cell; AddImageCell scales by whichever of this and
    /// the column width is tighter.
    /// </summary>
    private static readonly Unit MaxCellImageHeight
        = Unit.FromPoint(60);

    /// <summary>
    /// Builds the MigraDoc document model without rendering it.
    /// </summary>
    internal Document BuildDocument(DataTable table, PdfTableSettings settings)
    {
        Document document = new();
        // Styles go in first so the title, table and header row below can point at them.
        DefineStyles(document, settings);

        Section section = document.AddSection();
        section.PageSetup.PageFormat = MapPageFormat(settings.PageSize);
        // The exact page dimensions follow settings.PageSize, in portrait order, as ResolvePageWidth assumes.
        XSize pageSize = PdfSharp.PageSizeConverter.ToSize(settings.PageSize);
        section.PageSetup.PageWidth = Unit.FromPoint(Math.Min(pageSize.Width, pageSize.Height));
        section.PageSetup.PageHeight = Unit.FromPoint(Math.Max(pageSize.Width, pageSize.Height));
        // Orientation is set separately; the writable width below comes from ResolvePageWidth,
        // which picks the longer side for landscape and the shorter for portrait.
        section.PageSetup.Orientation = settings.Orientation == PdfSharp.PageOrientation.Landscape
            ? Orientation.Landscape
            : Orientation.Portrait;

        Unit margin = Unit.FromMillimeter(settings.MarginMm);
        section.PageSetup.TopMargin = margin;
        section.PageSetup.BottomMargin = margin;
        section.PageSetup.LeftMargin = margin;
        section.PageSetup.RightMargin = margin;

        if (!string.IsNullOrEmpty(settings.Title))
        {
            Paragraph title = section.AddParagraph();
            title.Style = TitleStyle;
            title.AddText(settings.Title);
        }

        // With the defaults (A4 is 595 × 842 pt, 15 mm ≈ 42.52 pt per side) portrait gives about
        // 595 − 85.04 ≈ 509.96 pt; landscape gives about 756.96 pt.
        Unit writable = ResolvePageWidth(settings) - section.PageSetup.LeftMargin - section.PageSetup.RightMargin;

        MigraDoc.DocumentObjectModel.Tables.Table pdfTable = section.AddTable();
        pdfTable.Style = TableStyle;

        int columnCount = table.Columns.Count;
        Unit[] widths = ResolveColumnWidths(columnCount, settings.ColumnWidthRatios, writable);
        for (int i = 0; i < columnCount; i++)
        {
            Column? column = pdfTable.AddColumn(widths[i]);
            column.Format.Alignment = ParagraphAlignment.Left;
        }

        string[] headers = ResolveColumnHeaders(table, settings.ColumnHeaders);
        // The header is the first row added, so its heading format sits at the top of the table as
        // MigraDoc requires for repeated headings.
        Row headerRow = pdfTable.AddRow();
        headerRow.HeadingFormat = true;
        headerRow.Style = HeaderStyle;
        headerRow.Borders.Bottom.Visible = true;
        headerRow.Borders.Bottom.Width = HeaderBorderWidth;
        headerRow.Borders.Bottom.Color = HeaderBorderColor;
        for (int i = 0; i < columnCount; i++)
        {
            headerRow.Cells[i].AddParagraph(headers[i]);
            headerRow.Cells[i].Format.Alignment = ParagraphAlignment.Left;
        }

        foreach (DataRow row in table.Rows)
        {
            Row pdfRow = pdfTable.AddRow();
            pdfRow.Borders.Bottom.Visible = true;
            pdfRow.Borders.Bottom.Width = RowBorderWidth;
            pdfRow.Borders.Bottom.Color = RowBorderColor;
            for (int i = 0; i < columnCount; i++)
            {
                Cell cell = pdfRow.Cells[i];
                cell.Format.Alignment = ParagraphAlignment.Left;
                // Values are read by column index, matching the column and header order built
                // above.
                object value = row[i];

                // A byte[] column only ever yields an image or an empty cell; null, DBNull or a
                // zero-length array leaves the cell blank.
                if (table.Columns[i].DataType == typeof(byte[]))
                {
                    if (value is byte[] bytes && bytes.Length > 0)
                        AddImageCell(cell, bytes, widths[i]);
                }
                else
                {
                    // Null and DBNull become empty text, as does a ToString that returns null.
                    string text = value is null || Convert.IsDBNull(value) ? string.Empty : value.ToString() ?? string.Empty;
                    cell.AddParagraph(text);
                }
            }
        }

        return document;
    }

    private static void AddImageCell(Cell cell, byte[] imageBytes, Unit columnWidth)
    {
        // The "base64:" prefix makes MigraDoc read the image from the embedded data rather than
        // from a file name.
        Image image = cell.AddImage("base64:" + Convert.ToBase64String(imageBytes));
        image.LockAspectRatio = true;

        using MemoryStream stream = new(imageBytes, 0, imageBytes.Length, writable: false, publiclyVisible: true);
        using XImage x = XImage.FromStream(stream);

        // A missing or zero resolution falls back to 96 DPI; for example 192 px at 96 DPI is 2 in,
        // or 144 pt.
        double dpiX = x.HorizontalResolution > 0 ? x.HorizontalResolution : 96;
        double dpiY = x.VerticalResolution > 0 ? x.VerticalResolution : 96;
        Unit naturalWidth = Unit.FromInch(x.PixelWidth / dpiX);
        Unit naturalHeight = Unit.FromInch(x.PixelHeight / dpiY);

        // The image has already been added, so a zero-sized source keeps it with no explicit width
        // or height.
        if (naturalWidth.Point <= 0 || naturalHeight.Point <= 0)
            return;

        // Largest uniform scale that fits both the column width and the per-row
        // height cap. It exceeds 1.0 when the source is smaller than both
        // bounds; width and height are scaled alike, preserving the aspect ratio.
        double scale = Math.Min(columnWidth.Point / naturalWidth.Point,
                                MaxCellImageHeight.Point / naturalHeight.Point);
        // Example: a 144 × 144 pt image in a 100 pt column gives scale min(0.694, 0.417) = 0.417,
        // so it is drawn at 60 × 60 pt.
        image.Width = Unit.FromPoint(naturalWidth.Point * scale);
        image.Height = Unit.FromPoint(naturalHeight.Point * scale);
    }

    /// <summary>
    /// Renders the table into a PDF.
    /// </summary>
    public PdfDocument Export(DataTable table, PdfTableSettings settings)
    {
        PdfFonts.EnsureResolver();
        Document document = BuildDocument(table, settings);
        PdfDocumentRenderer renderer = new() { Document = document };
        // The rendered PdfDocument is returned unsaved; writing it to a file or stream is up to
        // the caller.
        renderer.RenderDocument();
        return renderer.PdfDocument;
    }

    internal void DefineStyles(Document document, PdfTableSettings settings)
    {
        // Title is Normal plus the table font, four points larger and bold; the default 9 pt gives
        // 13 pt.
        Style title = document.Styles.AddStyle(TitleStyle, NormalStyle);
        title.Font.Name = settings.FontName;
        title.Font.Size = settings.FontSize + 4;
        title.Font.Bold = true;
        title.ParagraphFormat.SpaceAfter = Unit.FromPoint(8);

        Style table = document.Styles.AddStyle(TableStyle, NormalStyle);
        table.Font.Name = settings.FontName;
        table.Font.Size = settings.FontSize;
        table.ParagraphFormat.SpaceBefore = Unit.FromPoint(2);
        table.ParagraphFormat.SpaceAfter = Unit.FromPoint(2);

        // Based on the table style, the header inherits its font name, size and 2 pt spacing and
        // only adds bold.
        Style header = document.Styles.AddStyle(HeaderStyle, TableStyle);
        header.Font.Bold = true;
    }

    internal static Unit[] ResolveColumnWidths(int columnCount, double[]? ratios, Unit writableWidth)
    {
        Unit[] widths = new Unit[columnCount];
        // Zero columns return an empty array here, before any division by the column count.
        if (columnCount == 0)
            return widths;

        // A wrong length, a zero, a negative or a NaN weight rejects the whole array rather than
        // just the bad entry.
        double[]? weights = ratios is not null
            && ratios.Length == columnCount
            && ratios.All(r => r > 0)
                ? ratios
                : null;

        if (weights is null)
        {
            // Example: 4 columns over 510 pt give 127.5 pt each.
            double each = writableWidth.Point / columnCount;
            for (int i = 0; i < columnCount; i++)
                widths[i] = Unit.FromPoint(each);
            return widths;
        }

        // Every weight is positive, so the total is too; weights [1, 2, 1] over 510 pt give 127.5,
        // 255 and 127.5 pt.
        double total = weights.Sum();
        for (int i = 0; i < columnCount; i++)
            widths[i] = Unit.FromPoint(writableWidth.Point * weights[i] / total);

        return widths;
    }

    internal static string[] ResolveColumnHeaders(DataTable table, string[]? overrideHeaders)
    {
        int columnCount = table.Columns.Count;
        // A matching override array is returned as the same array, not copied.
        if (overrideHeaders is not null && overrideHeaders.Length == columnCount)
            return overrideHeaders;

        string[] headers = new string[columnCount];
        for (int i = 0; i < columnCount; i++)
            headers[i] = table.Columns[i].ColumnName;
        return headers;
    }

    internal static PageFormat MapPageFormat(PdfSharp.PageSize pageSize)
    {
        // Tabloid (11 × 17 in) has no MigraDoc format of the same name — map to P11x17.
        if (pageSize == PdfSharp.PageSize.Tabloid)
            return PageFormat.P11x17;

        // Formats with matching names are mapped by name; anything else falls back to Letter.
        return Enum.TryParse(pageSize.ToString(), out PageFormat fmt) ? fmt : PageFormat.Letter;
    }

    internal static Unit ResolvePageWidth(PdfTableSettings settings)
    {
        // Taking the max and min makes the result independent of how the converter orders width
        // and height: A4 gives 595 pt portrait and 842 pt landscape.
        XSize size = PdfSharp.PageSizeConverter.ToSize(settings.PageSize);
        double wider = Math.Max(size.Width, size.Height);
        double narrower = Math.Min(size.Width, size.Height);
        return Unit.FromPoint(settings.Orientation == PdfSharp.PageOrientation.Landscape ? wider : narrower);
    }
}
