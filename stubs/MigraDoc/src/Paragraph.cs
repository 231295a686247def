// Stand-in for MigraDoc's Paragraph (MigraDoc.DocumentObjectModel): text with a style name.
namespace MigraDoc.DocumentObjectModel;

public class Paragraph
{
    private readonly System.Text.StringBuilder _text = new();

    /// <summary>Style name; null takes the style of the row or table around it, else Normal.</summary>
    public string? Style { get; set; }

    internal string Text => _text.ToString();

    public void AddText(string text) => _text.Append(text);
}
