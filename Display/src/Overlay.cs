using Display.Entities;

namespace Display
{
    /// <summary>Screen-space entities drawn over the active view (such as the minimap border).</summary>
    public class Overlay
    {
        private readonly DisplayContext context;

        internal Overlay(DisplayContext context)
        {
            this.context = context;
        }

        public void Add(Entity entity) => context.ActiveView.Overlay.Add(entity);

        public void Clear() => context.ActiveView.Overlay.Clear();
    }
}
