using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet of the perimeter grid: vertical grids along the traced outline, rising to the highest
/// luminaire plus an extension.
/// </summary>
public class PerimeterCalcGridProps : CalcGridProps
{
    [DisplayName("Max Luminaire Height")]
    [Category("Perimeter")]
    [Description("Length")]
    public double MaxLuminaireHeight { get; set; } = 20;

    [DisplayName("Extension Height")]
    [Category("Perimeter")]
    [Description("Length")]
    public double ExtensionHeight { get; set; } = 10;

    public PerimeterCalcGridProps(string name) : base(name) { }
}
