using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Property sheet of the calculation-grid commands: point spacing and the workplane height.
/// </summary>
public class CalcGridProps : BaseCmdProperties
{
    [DisplayName("Column Spacing")]
    [Category("Grid")]
    [Description("Length")]
    public double ColumnSpacing { get; set; } = 2;

    [DisplayName("Row Spacing")]
    [Category("Grid")]
    [Description("Length")]
    public double RowSpacing { get; set; } = 2;

    [DisplayName("Workplane")]
    [Category("Grid")]
    [Description("Length")]
    public double Workplane { get; set; } = 2.5;

    public CalcGridProps(string name) : base(name) { }
}
