/*
 * Text entity anchored at a world Position, with its styling in TextProperty and a category id.
 * Both constructors create a new TextProperty, so Properties starts non-null.
 */
using System.ComponentModel;

namespace DomainData.DrawingEntity;

public class RevitText : BaseDrawingEntity, IRevitCategory {
    public string Content { get; set; }
    public XYZ Position { get; set; }
    public TextProperty Properties { get; set; }

    [DisplayName("Category")]
    public Guid RevitCategoryId { get; set; }

    public RevitText(string text, XYZ position, Guid drawingId) : base(drawingId) {
        Content = text;
        Position = position;
        Properties = new TextProperty();
    }

    private RevitText() {
        // Content starts empty rather than null, and Position keeps its default value.
        Content = string.Empty;
        Properties = new TextProperty();
    }
}
