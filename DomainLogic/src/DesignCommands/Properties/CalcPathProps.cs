using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet of the calculation path: the spacing of the points along it.
/// </summary>
public class CalcPathProps : BaseCmdProperties
{
    [DisplayName("Spacing")]
    [Category("Path")]
    [Description("Length")]
    public double RowSpacing { get; set; } = 2;

    public CalcPathProps(string name) : base(name) { }
}
