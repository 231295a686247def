/*
 * Plain data describing a command: its names, description, summary, hot keys and the entity kinds
 * it can select.
 */
using DomainLogic.Services;

namespace DomainLogic;

public class CommandInfo
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public List<HotKey> HotKeys { get; set; } = [];
    public string Summary { get; set; } = "";
    public List<string> SelectableEntities { get; set; } = [];
}
