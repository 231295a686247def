using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Calculation-grid sheet with the label and detail the new grid gets.
/// </summary>
public class CalcGridNamedProps : CalcGridProps
{
    [DisplayName("Label")]
    [Category("Grid")]
    public string Label { get; set; } = "";

    [DisplayName("Detail")]
    [Category("Grid")]
    public string Detail { get; set; } = "";

    public CalcGridNamedProps(string name) : base(name) { }
}
