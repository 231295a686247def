/*
 * Thin wrapper over RenderWindow picking: one call returns the entity ids under a pixel, the other
 * that pixel's 3D location as a System.Numerics vector.
 */
using Display;
using Display.Math;
using System.Numerics;

namespace UIDrawing.Controllers
{
    class Picking
    {
        private readonly RenderWindow renderWindow;

        public Picking(RenderWindow renderWindow)
        {
            this.renderWindow = renderWindow;
        }

        internal List<UInt32>? PickGetEntityIds(int positionX, int positionY)
        {
            return renderWindow.Picking.GetEntityIds(positionX, positionY);
        }

        internal System.Numerics.Vector3 PickGetLocationOnly(int positionX, int positionY)
        {
            Display.Math.Vector3 origin = renderWindow.PixelLocationTo3D(positionX, positionY);
            // Z is set to 0, and X and Y are narrowed to float.
            return new System.Numerics.Vector3((float)origin.X, (float)origin.Y, 0.0f);
        }
    }
}
