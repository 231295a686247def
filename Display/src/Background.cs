/*
 * Stores the colour in the settings of whichever view the display context treats as active.
 */
using Display.Math;

namespace Display
{
    /// <summary>The active view's background colour.</summary>
    public class Background
    {
        private readonly DisplayContext context;

        internal Background(DisplayContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// If no view exists yet under the active name, ActiveView creates and registers one, and
        /// the colour is stored on that new view.
        /// </summary>
        public void Set(ColorRGBA color) => context.ActiveView.Settings.Background_Color = color;
    }
}
