using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Placement sheet for a luminaire on a wall at MountingHeight, Offset away from the wall.
/// </summary>
public class PlaceOnWall : PlaceLuminaireProps
{
    [DisplayName("Offset")]
    [Category("Placement")]
    [Description("Length")]
    public double Offset { get; set; }

    [Browsable(false)] public override bool GridSpacing { get; set; }
    [Browsable(false)] public override bool GridOrientation { get; set; }
    [Browsable(false)] public override bool GridHeight { get; set; }

    public PlaceOnWall(string name) : base(name) { }
}
