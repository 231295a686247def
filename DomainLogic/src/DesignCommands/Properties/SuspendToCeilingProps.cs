using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet of the suspend command: how far below the ceiling the luminaires hang.
/// </summary>
public class SuspendToCeilingProps : BaseCmdProperties
{
    [DisplayName("Suspension Length")]
    [Category("Placement")]
    [Description("Length")]
    public double SuspensionLength { get; set; }

    public SuspendToCeilingProps(string name) : base(name) { }
}
