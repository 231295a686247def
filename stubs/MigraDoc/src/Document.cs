// Stand-in for MigraDoc's Document, Styles, Style, Font and ParagraphFormat
// (MigraDoc.DocumentObjectModel): the document model PdfTableExporter builds.
namespace MigraDoc.DocumentObjectModel;

public class Document
{
    public Styles Styles { get; } = new();

    internal List<Section> Sections { get; } = new();

    public Section AddSection()
    {
        Section section = new();
        Sections.Add(section);
        return section;
    }
}

/// <summary>
/// Named styles. "Normal" is always there; every other style derives from a base style, and a
/// value it leaves unset is read from that base.
/// </summary>
public class Styles
{
    public const string Normal = "Normal";

    private readonly Dictionary<string, Style> _styles = new();

    public Styles()
    {
        Style normal = new(Normal, null);
        normal.Font.Name = "Arial";
        normal.Font.Size = 10;
        normal.Font.Bold = false;
        _styles[Normal] = normal;
    }

    public Style AddStyle(string name, string baseStyle)
    {
        if (!_styles.ContainsKey(baseStyle))
            throw new ArgumentException($"Base style '{baseStyle}' is not defined.", nameof(baseStyle));
        Style style = new(name, baseStyle);
        _styles[name] = style;
        return style;
    }

    /// <summary>The style of that name, or Normal for a null or unknown name.</summary>
    internal Style Get(string? name)
        => name != null && _styles.TryGetValue(name, out Style? style) ? style : _styles[Normal];

    internal string FontName(Style style) => Resolve(style, s => s.Font.Name)!;
    internal double FontSize(Style style) => Resolve(style, s => s.Font.Size)!.Value;
    internal bool Bold(Style style) => Resolve(style, s => s.Font.Bold)!.Value;
    internal double SpaceBefore(Style style) => Resolve(style, s => s.ParagraphFormat.SpaceBefore)?.Point ?? 0;
    internal double SpaceAfter(Style style) => Resolve(style, s => s.ParagraphFormat.SpaceAfter)?.Point ?? 0;

    private T Resolve<T>(Style style, Func<Style, T> value)
    {
        for (Style? s = style; s != null; s = s.BaseStyle == null ? null : _styles[s.BaseStyle])
        {
            T v = value(s);
            if (v != null) return v;
        }
        return default!;
    }
}

public class Style
{
    internal Style(string name, string? baseStyle)
    {
        Name = name;
        BaseStyle = baseStyle;
    }

    internal string Name { get; }
    internal string? BaseStyle { get; }

    public Font Font { get; } = new();
    public ParagraphFormat ParagraphFormat { get; } = new();
}

public class Font
{
    public string? Name { get; set; }
    public double? Size { get; set; }
    public bool? Bold { get; set; }
}

public class ParagraphFormat
{
    public ParagraphAlignment? Alignment { get; set; }
    public Unit? SpaceBefore { get; set; }
    public Unit? SpaceAfter { get; set; }
}

public enum ParagraphAlignment
{
    Left,
}
