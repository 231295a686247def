using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet of the find command: the id of the entity to look for, as text.
/// </summary>
public class FindProps : BaseCmdProperties
{
    [DisplayName("Id")]
    [Category("Find")]
    public string Guid { get; set; }

    public FindProps(string name) : base(name) { }
}
