using Display;
using Display.Controllers;
using Display.Math;

using System.Drawing;
using UserSettings = UICore.UserAppSettings;
namespace UIDrawing.Controllers
{
    /// <summary>
    /// "Global" logic that applies to camera events for the Core display window 
    /// User input is not likely to come in one predictable order and can easily be out of order, 
    /// so this is a "lenient" state machine that assumed MouseDown will happen first but anything else can and will 
    /// happen afterwards (particularly mouse events due to distractable humans who have no chill)
    /// </summary>
    internal class MouseCameraLogic : IMouseLogic
    {
        /// <summary>
        /// DynamicCamera performs the actual pan, orbit, look and zoom.
        /// </summary>
        private readonly DynamicCamera camera;

        /// <summary>
        /// Move events are ignored until a press has been seen, so a drag that begins outside the
        /// control does nothing.
        /// </summary>
        private bool _mouseDownInitiated = false;
        private MouseMode dynamicMouse = MouseMode.OFF;
        private Point lastMouse;
        private bool cameraStartedInside;
        private Point _rightClickStart;
        /// <summary>
        /// Right drags in trackpad mode must go past this distance before they pan, which keeps a
        /// plain right click free for the context menu.
        /// </summary>
        private const int dragThreshold = 5;  // px distance to qualify as a drag
        private bool _isTrackpadMode => _settings.TrackpadInput;
        private readonly UserSettings _settings;
        internal Size WindowSize
        {
            get { return new Size((int) camera.ScreenSize.X, (int) camera.ScreenSize.Y); }
            set
            {
                camera.ScreenSize = new Vector2(value.Width, value.Height);
            }
        }


        public MouseCameraLogic(DynamicCamera camera, Size windowSize, UserSettings settings)
        {
            this.camera = camera;
            WindowSize = windowSize;
            _settings = settings;
        }

        public void MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }


        //empiracally, we know these double click events notify BEFORE the mouseUp Event
        public void MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Middle double click, or right double click in trackpad mode, zooms to fit.
            if(e.Button== System.Windows.Forms.MouseButtons.Middle || (_isTrackpadMode && e.Button== System.Windows.Forms.MouseButtons.Right))
            {
                camera.ZoomAllAnimate();
            }
        }


        public void MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            
            // Every press resets the drag anchor, so the first move only measures from where the
            // button went down.
            lastMouse = new Point(e.X, e.Y);
            _mouseDownInitiated = true;

            // trackpad right-click start
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
                _rightClickStart = new Point(e.X, e.Y);

            // IsInside is captured once at the press, so the choice between orbit and look stays
            // fixed for the whole drag.
            if ((e.Button == System.Windows.Forms.MouseButtons.Middle ) || (_isTrackpadMode && (e.Button == System.Windows.Forms.MouseButtons.Right || e.Button == System.Windows.Forms.MouseButtons.Left)))
                cameraStartedInside = camera.IsInside;
        }

        public void MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!_mouseDownInitiated)
                return;

            Point currentMouse = e.Location;


            // The mode is worked out again on every move from the buttons and modifiers held right
            // now, so pressing or releasing Shift mid-drag switches between pan and rotate.
            if (e.Button == System.Windows.Forms.MouseButtons.Middle)
            {
                dynamicMouse = MouseMode.PAN; // pan

                // Only Shift on its own counts; Shift with Ctrl or Alt falls back to pan.
                if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift)
                {
                    dynamicMouse = cameraStartedInside ? MouseMode.ROTATE_CAMERA : MouseMode.ROTATE;
                }
            }
            else if (_isTrackpadMode && e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // require sufficient drag before activating pan (prevents right-click contextmenu from pan)
                double dist = System.Math.Sqrt(System.Math.Pow(currentMouse.X - _rightClickStart.X, 2) + System.Math.Pow(currentMouse.Y - _rightClickStart.Y, 2));

                // The distance is measured from the press point, not the last move, so once the
                // threshold is crossed, panning continues even if the cursor comes back close.
                if (dist > dragThreshold)
                {
                    dynamicMouse = MouseMode.PAN; // pan

                    if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift)
                        dynamicMouse = cameraStartedInside ? MouseMode.ROTATE_CAMERA : MouseMode.ROTATE;
                }
            }
            else if (_isTrackpadMode && e.Button == System.Windows.Forms.MouseButtons.Left 
                                     && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt)
            {
                dynamicMouse = cameraStartedInside ? MouseMode.ROTATE_CAMERA : MouseMode.ROTATE;
            }
            else dynamicMouse = MouseMode.OFF;


            switch (dynamicMouse)
                {
                    case MouseMode.OFF: break;

                    case MouseMode.PAN:

                        int dx = currentMouse.X - lastMouse.X;
                        int dy = currentMouse.Y - lastMouse.Y;

                        camera?.PanCamera(dx, dy);
                        // The anchor moves only while a mode is active, so the first pan step
                        // after the threshold includes all the motion since the press.
                        lastMouse = currentMouse;
                        break;

                    case MouseMode.ROTATE:
                        float rdx = e.X - lastMouse.X;
                        float rdy = e.Y - lastMouse.Y;
                        camera?.Orbit(rdx, rdy);
                        lastMouse = currentMouse;
                        break;

                    case MouseMode.ROTATE_CAMERA:
                        float rdx2 = e.X - lastMouse.X;
                        float rdy2 = e.Y - lastMouse.Y;
                        camera?.Look(rdx2, rdy2);
                        lastMouse = currentMouse;
                        break;

                    default: break;



                }



        }

        public void MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            
               // A release without a press seen first leaves the state as it is.
               if (!_mouseDownInitiated)
                    return;

            dynamicMouse = MouseMode.OFF;
            _mouseDownInitiated = false;
        }

        public void MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            //2D location of mouse on the 3D plane (where the mouse cursor is conceptually)
            Vector2 mouse2d = new(e.X, e.Y);

            // One wheel notch zooms in by 0.1 or out by 0.1111, which is about 1/0.9, so an in
            // notch followed by an out notch roughly cancels, assuming ZoomAt applies the amount
            // as a scale.
            float scrollAmount = e.Delta > 0 ? -.1f : 0.1111f;

            //this hack makes the mouse wheel show the "crosshair" for center-zooming mode
            //while Shift is held
            camera.WalkMode = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);
            // Trackpads send many small wheel events, so each step is halved.
            if (_isTrackpadMode) scrollAmount *= 0.5f;
            
            camera.ZoomAt(scrollAmount, mouse2d, WindowSize);
        }

        public void KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // KeyData includes modifiers, so this fires only for the tilde key pressed alone.
            if(e.KeyData== System.Windows.Forms.Keys.Oemtilde)
                camera.IncrementFocusPlane();
        }

        public void KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
        }

        public enum MouseMode
        {
            OFF = 0,
            PAN = 1,
            ROTATE = 2,
            ROTATE_CAMERA = 3,
        }
    }
}
