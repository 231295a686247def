using System.ComponentModel;
using DomainData.DrawingEntity;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Property sheet of move and copy: a typed displacement confirmed with a button, a typed command
/// line, and the increments the cursor snaps to.
/// </summary>
public class DisplacementProps : BaseCmdProperties
{
    private string commandLineArg = "";

    [DisplayName("Displacement")]
    [Category("Displacement")]
    public XYZ Displacement { get; set; }

    [DisplayName("Apply")]
    [Category("Displacement")]
    public ButtonProperty Confirm { get; } = new ButtonProperty { Text = "Apply", Tooltip = "Apply the displacement" };

    [DisplayName("Command Line")]
    [Category("Displacement")]
    public string CommandLineArg
    {
        get => commandLineArg;
        set => SetProperty(ref commandLineArg, value);
    }

    [DisplayName("Distance Increment")]
    [Category("Snap")]
    [Description("Length")]
    public double DisplacementIncrement { get; set; }

    [DisplayName("Angle Increment")]
    [Category("Snap")]
    public double AngleIncrement { get; set; }

    public DisplacementProps(string name) : base(name) { }
}
