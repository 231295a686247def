/*
 * Carries the outcome a command sends when it ends: status text, success flag, an optional
 * exception, the committed change, the display state and the selection ids.
 */
using DomainData.DrawingEntity;
using DomainData.Display;
using DomainData.Project;

namespace DomainLogic.DesignCommands
{
    public class DesignerCommandResult
    {
        public string Status { get; internal set; }
        public bool Success { get; internal set; }
        public Exception? Exception { get; internal set; }
        public IEntityChange? Entities { get; internal set; }
        public DisplayState? Display { get; internal set; }
        public Guid[]? Selection { get; internal set; }
        public DesignerCommandResult()
        {
        }
    }
}
