using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Placement sheet for a luminaire set on a picked surface, Offset away from it along its normal.
/// </summary>
public class PlaceOnSurface : PlaceLuminaireProps
{
    [DisplayName("Offset")]
    [Category("Placement")]
    [Description("Length")]
    public double Offset { get; set; }

    [Browsable(false)] public override bool GridSpacing { get; set; }
    [Browsable(false)] public override bool GridOrientation { get; set; }
    [Browsable(false)] public override bool GridHeight { get; set; }

    public PlaceOnSurface(string name) : base(name) { }
}
