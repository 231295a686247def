/*
 * Text entity anchored at a world Position and styled by the nested ScreenTextProperty. Both
 * constructors fill Properties with defaults, so it is never null after construction.
 */
using System.Drawing;
using System.ComponentModel;

namespace DomainData.DrawingEntity;

public class ScreenAlignedText : BaseDrawingEntity, IUIDrawingEntity {
    public string Content { get; set; }
    public XYZ Position { get; set; }
    public ScreenTextProperty Properties { get; set; }

    [Category("DEBUG")]
    public bool IsUIDrawingEntity { get; set; }

    public ScreenAlignedText(string text, XYZ position, Guid drawingId) : base(drawingId) {
        Content = text;
        Position = position;
        Properties = new ScreenTextProperty();
    }

    private ScreenAlignedText() {
        Content = string.Empty;
        Properties = new ScreenTextProperty();
    }

    /// <summary>
    /// The defaults are black Arial with a 0.75 font height. Offset is nullable, so it stays null
    /// until it is set, and both alignments start at their enum's zero value.
    /// </summary>
    public class ScreenTextProperty {
        public bool IsLockedSize { get; set; }
        public XY? Offset { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public Color Color { get; set; } = Color.Black;
        public string FontFamily { get; set; } = "Arial";
        public double FontHeight { get; set; } = 0.75;
    }
}
