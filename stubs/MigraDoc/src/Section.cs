// Stand-in for MigraDoc's Section, PageSetup, PageFormat and Orientation
// (MigraDoc.DocumentObjectModel): one run of pages with its paragraphs and tables in order.
namespace MigraDoc.DocumentObjectModel;

using MigraDoc.DocumentObjectModel.Tables;

public class Section
{
    public PageSetup PageSetup { get; } = new();

    /// <summary>Paragraphs and tables in the order they were added.</summary>
    internal List<object> Elements { get; } = new();

    public Paragraph AddParagraph()
    {
        Paragraph paragraph = new();
        Elements.Add(paragraph);
        return paragraph;
    }

    public Table AddTable()
    {
        Table table = new();
        Elements.Add(table);
        return table;
    }
}

public class PageSetup
{
    public PageFormat PageFormat { get; set; } = PageFormat.A4;
    public Orientation Orientation { get; set; } = Orientation.Portrait;
    /// <summary>Exact page size in portrait order; when both are set it overrides PageFormat.</summary>
    public Unit PageWidth { get; set; }
    public Unit PageHeight { get; set; }
    public Unit TopMargin { get; set; } = Unit.FromMillimeter(25);
    public Unit BottomMargin { get; set; } = Unit.FromMillimeter(20);
    public Unit LeftMargin { get; set; } = Unit.FromMillimeter(25);
    public Unit RightMargin { get; set; } = Unit.FromMillimeter(25);
}

/// <summary>
/// Paper formats. PdfTableExporter maps PDFsharp page sizes onto these by name, so the names follow
/// PDFsharp's; P11x17 is the 11 × 17 inch sheet.
/// </summary>
public enum PageFormat
{
    A0,
    A1,
    A2,
    A3,
    A4,
    A5,
    A6,
    B5,
    Letter,
    Legal,
    Ledger,
    P11x17,
}

public enum Orientation
{
    Portrait,
    Landscape,
}
