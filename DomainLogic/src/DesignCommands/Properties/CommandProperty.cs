namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// A button on an entity property sheet that starts the designer command named by CommandId.
/// The panel shows it only while IsValid.
/// </summary>
public class CommandProperty
{
    public string CommandId { get; set; }
    public string Text { get; set; }
    public string Tooltip { get; set; }
    public string IconKey { get; set; }
    public bool IsValid { get; set; } = true;
}
