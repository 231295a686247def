// Stand-in for MigraDoc's Table, Column, Row, Cell, Borders and Border
// (MigraDoc.DocumentObjectModel.Tables): a table of rows whose cells hold paragraphs and pictures.
namespace MigraDoc.DocumentObjectModel.Tables;

using MigraDoc.DocumentObjectModel.Shapes;

public class Table
{
    internal List<Column> Columns { get; } = new();
    internal List<Row> Rows { get; } = new();

    public string? Style { get; set; }

    public Column AddColumn(Unit width)
    {
        Column column = new() { Width = width };
        Columns.Add(column);
        return column;
    }

    /// <summary>The row gets one cell for each column added so far.</summary>
    public Row AddRow()
    {
        Row row = new(Columns.Count);
        Rows.Add(row);
        return row;
    }
}

public class Column
{
    public Unit Width { get; set; }
    public ParagraphFormat Format { get; } = new();
}

public class Row
{
    internal Row(int cellCount)
    {
        Cells = new Cell[cellCount];
        for (int i = 0; i < cellCount; i++)
            Cells[i] = new Cell();
    }

    /// <summary>A heading row is repeated at the top of every page the table continues onto.</summary>
    public bool HeadingFormat { get; set; }
    public string? Style { get; set; }
    public Borders Borders { get; } = new();
    public Cell[] Cells { get; }
}

public class Cell
{
    /// <summary>Paragraphs and pictures in the order they were added.</summary>
    internal List<object> Elements { get; } = new();

    public ParagraphFormat Format { get; } = new();

    public Paragraph AddParagraph(string text)
    {
        Paragraph paragraph = new();
        paragraph.AddText(text);
        Elements.Add(paragraph);
        return paragraph;
    }

    public Image AddImage(string name)
    {
        Image image = new(name);
        Elements.Add(image);
        return image;
    }
}

public class Borders
{
    public Border Bottom { get; } = new();
}

public class Border
{
    public bool Visible { get; set; }
    public Unit Width { get; set; } = Unit.FromPoint(0.5);
    public Color Color { get; set; } = Colors.Black;
}
