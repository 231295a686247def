/*
 * Sheet of the auto layout command: a product, design targets for illuminance, quantity and power
 * density, the layout heights and ceiling grid, and the spacing of the calc grids. Only
 * ProductDefinitionId raises PropertyChanged; the other fields change without notifying the panel.
 */
using System.ComponentModel;
using DomainData.Arrangement;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet of the auto layout (lumen method): the product, the design target (illuminance, quantity
/// or power density), the workplane and the grids made for each room.
/// </summary>
public class AutoLayoutProps : BaseCmdProperties
{
    private Guid productDefinitionId;

    [DisplayName("Luminaire")]
    [Category("Luminaire")]
    public Guid ProductDefinitionId
    {
        get => productDefinitionId;
        // SetProperty skips the notification when the same id is set again, so the panel rebuilds
        // only on a real change.
        set => SetProperty(ref productDefinitionId, value);
    }

    /// <summary>
    /// The button is created once per sheet and exposed read-only; a command subscribes to its
    /// Clicked event, which the panel fires through OnClick.
    /// </summary>
    [DisplayName("New Luminaire")]
    [Category("Luminaire")]
    public ButtonProperty AddNewLuminiare { get; } = new ButtonProperty { Text = "Add", Tooltip = "Add a luminaire from a photometric file" };

    [DisplayName("Illuminance")]
    [Category("Target")]
    public double Illuminance { get; set; } = 30;

    [DisplayName("Quantity")]
    [Category("Target")]
    public int DesignQuantity { get; set; } = -1;

    [DisplayName("Power Density")]
    [Category("Target")]
    public double LightingPowerDensity { get; set; } = -1;

    [DisplayName("Workplane")]
    [Category("Layout")]
    [Description("Length")]
    public double Workplane { get; set; } = 2.5;

    [DisplayName("Suspension Length")]
    [Category("Layout")]
    [Description("Length")]
    public double SuspensionLength { get; set; }

    [DisplayName("Orientation")]
    [Category("Layout")]
    public double Orientation { get; set; }

    [DisplayName("Ceiling Grid")]
    [Category("Layout")]
    public CeilingGridKind Ceiling { get; set; }

    [DisplayName("Column Spacing")]
    [Category("Calc Grid")]
    [Description("Length")]
    public double ColumnSpacing { get; set; } = 2;

    [DisplayName("Row Spacing")]
    [Category("Calc Grid")]
    [Description("Length")]
    public double RowSpacing { get; set; } = 2;

    public AutoLayoutProps() : base("Auto Layout") { }
}
