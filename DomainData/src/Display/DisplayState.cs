using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;

namespace DomainData.Display;

/// <summary>
/// What a view shows and from where: the camera, the workplane, the display mode and the clip.
/// A null member leaves that part of the current display as it is when the state is applied.
/// </summary>
public class DisplayState
{
    public XYZ? WorkplaneNormal { get; set; }
    public XYZ? WorkplanePoint { get; set; }
    public DisplayMode? Mode { get; set; }
    public RenderStyle? RenderStyle { get; set; }
    public XYZ? CameraPosition { get; set; }
    public XYZ? CameraDirection { get; set; }
    public XYZ? CameraUp { get; set; }
    public CameraAction? CameraAction { get; set; }
    public PresetView? PresetView { get; set; }
    public XYZ? WindowStart { get; set; }
    public XYZ? WindowEnd { get; set; }
    public BoundingBox? ViewBounds { get; set; }
    public BoundingBox? ClippingBounds { get; set; }
    public bool? ShowEdges { get; set; }
    public bool? ShowPhantomEdges { get; set; }
    public Level? SelectedLevel { get; set; }
    public bool? Dollhouse { get; set; }
    public bool? IsPerspective { get; set; }
    public bool? IsRCP { get; set; }
    public bool? IsPlan { get; set; }
    public List<Guid> HiddenCategoryIds { get; set; } = [];

    /// <summary>
    /// The camera angles of the preset view, in degrees: X is the direction the camera looks from,
    /// counter-clockwise from east (+X), and Y its height above the horizon. Plan looks straight
    /// down, RCP straight up, the four sides level and the four corners from 30 degrees up. No
    /// preset gives the plan.
    /// </summary>
    public XY GetViewAngles() => PresetView switch
    {
        Display.PresetView.North => new XY(90, 0),
        Display.PresetView.South => new XY(270, 0),
        Display.PresetView.West => new XY(180, 0),
        Display.PresetView.East => new XY(0, 0),
        Display.PresetView.NorthWest => new XY(135, 30),
        Display.PresetView.NorthEast => new XY(45, 30),
        Display.PresetView.SouthWest => new XY(225, 30),
        Display.PresetView.SouthEast => new XY(315, 30),
        Display.PresetView.RCP => new XY(270, -90),
        _ => new XY(270, 90),
    };
}
