using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Placement sheet used in the reflected ceiling plan: the luminaire hangs SuspensionLength below
/// the ceiling instead of standing at a mounting height.
/// </summary>
public class PlaceLuminaireRcpProps : PlaceLuminaireProps
{
    [DisplayName("Suspension Length")]
    [Category("Placement")]
    [Description("Length")]
    public double SuspensionLength { get; set; }

    public PlaceLuminaireRcpProps(string name) : base(name) { }

    /// <summary>
    /// Takes over the product and orientation of the plan sheet it replaces.
    /// </summary>
    public PlaceLuminaireRcpProps(PlaceLuminaireProps props, string name) : base(name)
    {
        ProductDefinitionId = props.ProductDefinitionId;
        base.MountingHeight = props.MountingHeight;
        Orientation = props.Orientation;
        Tilt = props.Tilt;
        Roll = props.Roll;
        GridSpacing = props.GridSpacing;
        GridOrientation = props.GridOrientation;
        GridHeight = props.GridHeight;
    }
}
