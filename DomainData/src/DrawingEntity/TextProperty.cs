/*
 * Text styling with defaults: black Arial, a 0.75 font height, a baseline along +X and an up
 * direction along +Y. The thickness, height and width values start at zero, and all flags start
 * false.
 */
using System.Drawing;
namespace DomainData.DrawingEntity;

public class TextProperty {
    public double LineThickness { get; set; }
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool IsUnderlined { get; set; }
    public bool IsTransparent { get; set; }
    public double Height { get; set; }
    public double Width { get; set; }

    public HorizontalAlignment HorizontalAlignment { get; set; }

    public VerticalAlignment VerticalAlignment { get; set; }
    public Color Color { get; set; } = Color.Black;
    public XYZ BaseDirection { get; set; } = new(1, 0, 0);
    public XYZ UpDirection { get; set; } = new(0, 1, 0);
    public string FontFamily { get; set; } = "Arial";
    public double FontHeight { get; set; } = 0.75;
}
