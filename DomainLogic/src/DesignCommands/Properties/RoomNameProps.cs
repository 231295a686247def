using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet with the name a new room gets.
/// </summary>
public class RoomNameProps : BaseCmdProperties
{
    [DisplayName("Label")]
    [Category("Room")]
    public string Label { get; set; } = "";

    public RoomNameProps(string name) : base(name) { }
}
