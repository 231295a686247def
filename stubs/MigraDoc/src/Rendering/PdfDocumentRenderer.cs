// Stand-in for MigraDoc's PdfDocumentRenderer (MigraDoc.Rendering): lays the document out with
// PDFsharp. Paragraphs wrap at word boundaries; table rows flow down the page and move whole onto a
// new page when they do not fit, where the heading rows are drawn again first.
namespace MigraDoc.Rendering;

using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

public class PdfDocumentRenderer
{
    /// <summary>Space between a cell's border and its text, left and right, in points.</summary>
    private const double CellPadding = 2.0;

    private Section _section = null!;
    private XGraphics? _gfx;
    private double _y;

    public Document Document { get; set; } = null!;

    public PdfDocument PdfDocument { get; private set; } = null!;

    public void RenderDocument()
    {
        PdfDocument = new PdfDocument();
        foreach (Section section in Document.Sections)
        {
            _section = section;
            NewPage();
            foreach (object element in section.Elements)
            {
                if (element is Paragraph paragraph)
                    RenderParagraph(paragraph);
                else if (element is Table table)
                    RenderTable(table);
            }
        }
        _gfx?.Dispose();
        _gfx = null;
    }

    private double Top => _section.PageSetup.TopMargin.Point;
    private double Left => _section.PageSetup.LeftMargin.Point;
    private double Bottom => PageHeight - _section.PageSetup.BottomMargin.Point;
    private double PageHeight { get; set; }

    private void NewPage()
    {
        _gfx?.Dispose();
        PdfPage page = PdfDocument.AddPage();
        XSize size = PageSize(_section.PageSetup);
        page.Width = XUnit.FromPoint(size.Width);
        page.Height = XUnit.FromPoint(size.Height);
        PageHeight = size.Height;
        _gfx = XGraphics.FromPdfPage(page);
        _y = Top;
    }

    private static XSize PageSize(PageSetup setup)
    {
        XSize size = setup.PageWidth.Point > 0 && setup.PageHeight.Point > 0
            ? new XSize(setup.PageWidth.Point, setup.PageHeight.Point)
            : setup.PageFormat == PageFormat.P11x17
            ? new XSize(11 * 72, 17 * 72)
            : PdfSharp.PageSizeConverter.ToSize(Enum.Parse<PdfSharp.PageSize>(setup.PageFormat.ToString()));
        double wide = Math.Max(size.Width, size.Height);
        double narrow = Math.Min(size.Width, size.Height);
        return setup.Orientation == Orientation.Landscape ? new XSize(wide, narrow) : new XSize(narrow, wide);
    }

    private void RenderParagraph(Paragraph paragraph)
    {
        double width = PageWidthBetweenMargins();
        double height = ParagraphHeight(paragraph, null, width);
        // A paragraph that does not fit moves whole to a new page. If it already starts at the top
        // of the page, it is drawn there anyway and runs past the bottom margin. MigraDoc instead
        // splits a paragraph line by line across pages.
        if (_y + height > Bottom && _y > Top)
            NewPage();
        DrawParagraph(paragraph, null, Left, _y, width);
        _y += height;
    }

    private double PageWidthBetweenMargins()
        => PageSize(_section.PageSetup).Width - _section.PageSetup.LeftMargin.Point - _section.PageSetup.RightMargin.Point;

    private void RenderTable(Table table)
    {
        List<Row> headings = table.Rows.TakeWhile(r => r.HeadingFormat).ToList();
        foreach (Row row in table.Rows)
        {
            double height = RowHeight(table, row);
            if (_y + height > Bottom && _y > Top)
            {
                NewPage();
                // A heading row itself that does not fit is simply carried to the new page.
                if (!row.HeadingFormat)
                    foreach (Row heading in headings)
                        DrawRow(table, heading, RowHeight(table, heading));
            }
            DrawRow(table, row, height);
        }
    }

    private double RowHeight(Table table, Row row)
    {
        double height = 0;
        for (int i = 0; i < row.Cells.Length; i++)
        {
            double cellWidth = table.Columns[i].Width.Point - 2 * CellPadding;
            double cellHeight = 0;
            foreach (object element in row.Cells[i].Elements)
            {
                if (element is Paragraph paragraph)
                    cellHeight += ParagraphHeight(paragraph, row.Style ?? table.Style, cellWidth);
                else if (element is Image image)
                    cellHeight += ImageSize(image).Height;
            }
            height = Math.Max(height, cellHeight);
        }
        return height;
    }

    private void DrawRow(Table table, Row row, double height)
    {
        double x = Left;
        for (int i = 0; i < row.Cells.Length; i++)
        {
            double columnWidth = table.Columns[i].Width.Point;
            double y = _y;
            foreach (object element in row.Cells[i].Elements)
            {
                if (element is Paragraph paragraph)
                {
                    y += DrawParagraph(paragraph, row.Style ?? table.Style, x + CellPadding, y, columnWidth - 2 * CellPadding);
                }
                else if (element is Image image)
                {
                    XSize size = ImageSize(image);
                    using MemoryStream stream = new(image.GetBytes());
                    using XImage picture = XImage.FromStream(stream);
                    _gfx!.DrawImage(picture, x + CellPadding, y, size.Width, size.Height);
                    y += size.Height;
                }
            }
            x += columnWidth;
        }

        // Only each row's bottom border is drawn here, from the left margin to the right edge of
        // the last column. The top, left and right borders of rows and cells, which MigraDoc draws
        // when they are visible, are never drawn.
        Border bottom = row.Borders.Bottom;
        if (bottom.Visible)
        {
            XPen pen = new(XColor.FromArgb(bottom.Color.A, bottom.Color.R, bottom.Color.G, bottom.Color.B), bottom.Width.Point);
            _gfx!.DrawLine(pen, Left, _y + height, x, _y + height);
        }
        _y += height;
    }

    private static XSize ImageSize(Image image)
    {
        double w = image.Width.Point, h = image.Height.Point;
        if (w > 0 && h > 0)
            return new XSize(w, h);

        using MemoryStream stream = new(image.GetBytes());
        using XImage picture = XImage.FromStream(stream);
        double naturalW = picture.PointWidth, naturalH = picture.PointHeight;
        if (w > 0)
            return new XSize(w, image.LockAspectRatio ? naturalH * w / naturalW : naturalH);
        if (h > 0)
            return new XSize(image.LockAspectRatio ? naturalW * h / naturalH : naturalW, h);
        return new XSize(naturalW, naturalH);
    }

    /// <summary>The paragraph's own style, else the style around it, else Normal.</summary>
    private Style StyleOf(Paragraph paragraph, string? outerStyle)
        => Document.Styles.Get(paragraph.Style ?? outerStyle);

    /// <summary>
    /// Only the name, size and bold setting of the style reach the font, while MigraDoc also
    /// applies italic and underline.
    /// </summary>
    private XFont FontOf(Style style)
        => new(Document.Styles.FontName(style), Document.Styles.FontSize(style),
               Document.Styles.Bold(style) ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    private double ParagraphHeight(Paragraph paragraph, string? outerStyle, double width)
    {
        Style style = StyleOf(paragraph, outerStyle);
        XFont font = FontOf(style);
        int lines = Wrap(paragraph.Text, font, width).Count;
        return Document.Styles.SpaceBefore(style) + lines * font.GetHeight() + Document.Styles.SpaceAfter(style);
    }

    /// <summary>Draws the paragraph at the given top left and returns the height it took.</summary>
    private double DrawParagraph(Paragraph paragraph, string? outerStyle, double x, double y, double width)
    {
        Style style = StyleOf(paragraph, outerStyle);
        XFont font = FontOf(style);
        double lineHeight = font.GetHeight();
        double top = y;
        y += Document.Styles.SpaceBefore(style);
        foreach (string line in Wrap(paragraph.Text, font, width))
        {
            // Every line is drawn left-aligned and in black, whatever the style sets, while
            // MigraDoc honours the paragraph alignment and the font colour.
            _gfx!.DrawString(line, font, XBrushes.Black, new XRect(x, y, width, lineHeight), XStringFormats.TopLeft);
            y += lineHeight;
        }
        y += Document.Styles.SpaceAfter(style);
        return y - top;
    }

    /// <summary>
    /// Breaks the text into lines no wider than width, at spaces and line breaks. A word wider than
    /// the line stands on a line of its own.
    /// </summary>
    private List<string> Wrap(string text, XFont font, double width)
    {
        List<string> lines = new();
        foreach (string part in text.Split('\n'))
        {
            string current = string.Empty;
            foreach (string word in part.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length == 0 || _gfx!.MeasureString(candidate, font).Width <= width)
                {
                    current = candidate;
                }
                else
                {
                    lines.Add(current);
                    current = word;
                }
            }
            lines.Add(current);
        }
        return lines;
    }
}
