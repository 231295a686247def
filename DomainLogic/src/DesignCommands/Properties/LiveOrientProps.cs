using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Property sheet of the orient and rotate commands: the angles in degrees and the angle step the
/// cursor snaps to.
/// </summary>
public class LiveOrientProps : BaseCmdProperties
{
    [DisplayName("Orientation")]
    [Category("Orientation")]
    public double Orientation { get; set; }

    [DisplayName("Tilt")]
    [Category("Orientation")]
    public double Tilt { get; set; }

    [DisplayName("Roll")]
    [Category("Orientation")]
    public double Roll { get; set; }

    [DisplayName("Snap To")]
    [Category("Snap")]
    public int SnapTo { get; set; } = 5;

    public LiveOrientProps(string name) : base(name) { }
}
