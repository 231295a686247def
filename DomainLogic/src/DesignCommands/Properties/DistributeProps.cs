using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet of the user-spacing distribute command: the spacing between luminaires.
/// </summary>
public class DistributeProps : BaseCmdProperties
{
    [DisplayName("Spacing")]
    [Category("Distribute")]
    [Description("Length")]
    public double Spacing { get; set; } = 4;

    public DistributeProps(string name) : base(name) { }
}
