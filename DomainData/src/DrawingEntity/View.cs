/*
 * Named view that lists the ids of visible elements and holds a display state, an optional group
 * name and a numeric id.
 */
using DomainData.Display;

namespace DomainData.DrawingEntity;

public class View : BaseDrawingEntity {
    public string Label { get; set; }
    public string? GroupName { get; set; }
    public long RevitId { get; set; }
    public List<Guid> VisibleElementIds { get; set; } = [];
    public DisplayState ViewDisplayState { get; set; } = new();

    public View(string label, Guid drawingId) : base(drawingId)
        => Label = label;

    /// <summary>
    /// Label starts empty rather than null.
    /// </summary>
    private View() => Label = string.Empty;
}
