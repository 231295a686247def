/*
 * Carries the prompt text and any temporary entities a command shows while it waits for input;
 * both are fixed at construction, and Entities stays null when nothing is drawn.
 */
using DomainData.DrawingEntity;

namespace DomainLogic.DesignCommands
{
    public class DesignerCommandPreview
    {
        public DesignerCommandPreview()
        {
            Status = string.Empty;
            Entities = null;
        }

        public DesignerCommandPreview(string status)
        {
            Status = status;
            Entities = null;
        }

        public DesignerCommandPreview(string status, IDrawingEntity[] ents)
        {
            Status = status;
            Entities = ents;
        }

        public string Status { get; private set; }
        public IDrawingEntity[]? Entities { get; private set; }
    }
}
