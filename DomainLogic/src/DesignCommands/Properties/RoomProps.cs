using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet of the room commands: the name and the height of the new room.
/// </summary>
public class RoomProps : RoomNameProps
{
    [DisplayName("Height")]
    [Category("Room")]
    [Description("Length")]
    public double Height { get; set; } = 8;

    public RoomProps(string name) : base(name) { }
}
