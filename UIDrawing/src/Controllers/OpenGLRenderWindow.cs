
/*
 * Wraps a Display.RenderWindow so it can be used as an IRenderWindow, passing calls and values
 * straight through. Setting Camera is the only step with its own logic: it updates the minimap,
 * triad and main views in that order, then draws once.
 */
namespace UIDrawing.Controllers
{
    class OpenGLRenderWindow : IRenderWindow
    {
        private Display.RenderWindow renderWindow;

        public OpenGLRenderWindow(Display.RenderWindow renderWindow)
        {
            this.renderWindow = renderWindow;
        }

        public Display.Camera Camera
        {
            get
            {
                // The getter reads the active view's camera. After a set, the active view is the
                // main view.
                return renderWindow.View.Camera;
            }
            set
            {
                // The minimap and triad get a perspective copy of the camera, each zoomed to 0.9
                // of its scene sphere.
                var cameraNoHorizontalFlip = new Display.Camera(
                    value.Origin,
                    value.ViewDirection,
                    value.UpDirection,
                    value.Extents_X,
                    isOrthogonal: false,
                    flipX: false);

                // Each view is made active before its camera and zoom are set, because those View
                // calls act on whichever view is active.
                renderWindow.View.View_Set_Active("View_Minimap");
                renderWindow.View.Set_Camera_NoDraw(cameraNoHorizontalFlip);
                renderWindow.View.ZoomAll_Sphere_NoDraw(0.9);

                renderWindow.View.View_Set_Active("View_Triad");
                renderWindow.View.Set_Camera_NoDraw(cameraNoHorizontalFlip);
                renderWindow.View.ZoomAll_Sphere_NoDraw(0.9);

                // The main view is made active last, so later View calls act on it; only it takes
                // the camera as given.
                renderWindow.View.View_Set_Active("View_Main");
                renderWindow.View.Set_Camera_NoDraw(value);
                // Only one draw is made, after all three views have been updated.
                renderWindow.Draw();
            }
        }

        /// <summary>
        /// Both ratios are read from the wrapped window on every access and never stored here.
        /// </summary>
        public double UnitsToPixelRatioX 
        { 
            get 
            { 
                return renderWindow.UnitsToPixelRatioX; 
            } 
        }
        public double UnitsToPixelRatioY 
        { 
            get 
            { 
                return renderWindow.UnitsToPixelRatioY; 
            } 
        }

        public void AnimateViewChange(Display.Camera start, Display.Camera end)
        {
            // Unlike the Camera setter, this leaves the minimap and triad views untouched.
            renderWindow.View.ViewChangeAnimate(start, end);
        }

        public Display.Math.Vector2? ModelLocationTo2D(Display.Math.Vector3 coordinate)
        {
            // The nullable result is returned unchanged.
            return renderWindow.ModelLocationTo2D(coordinate);
        }
    }
}
