/*
 * Pairs a named forward change with the change that reverses it.
 */
namespace DomainData.Project;

public class UndoItem : IUndoItem
{
    public string Name { get; set; } = "not set";
    public IEntityChange Do { get; set; } = new EntityChange();
    public IEntityChange Undo { get; set; } = new EntityChange();
}
