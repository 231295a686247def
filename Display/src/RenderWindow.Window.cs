using System;
using System.Collections.Generic;
using Display.Math;
using Display.Error;

namespace Display
{
    /// <summary>
    /// The render window's managed side: it keeps what the scene holds, the views and cameras, and
    /// projects between model and window coordinates. The native renderer behind it is a
    /// stand-in (stubs/DisplayNative): a draw is counted there and no pixels are made.
    /// </summary>
    public partial class RenderWindow
    {
        private readonly DisplayContext context = new DisplayContext();

        /// <summary>The native window the renderer draws into.</summary>
        internal readonly IntPtr WindowHandle;

        /// <summary>Where the renderer keeps the files it generates (shaders, fonts, debug dumps).</summary>
        internal readonly string Directory;

        public unsafe RenderWindow(IntPtr windowHandle, string directory)
        {
            WindowHandle = windowHandle;
            Directory = directory;

            // The native block's first 8 bytes point to the render service (see Module1.GetRenderService).
            var service = (AB_Display.RenderService.RenderService*)Module1.@new((ulong)sizeof(AB_Display.RenderService.RenderService));
            *service = default;
            m_Instance = (std.NativeBlock*)Module1.@new(16);
            *(long*)m_Instance = (long)service;
            *((long*)m_Instance + 1) = 0;
            View.Contexts[(long)service] = context;

            ErrorHandler = new Handler();
            errObserver = (ErrorObserver*)Module1.@new((ulong)sizeof(ErrorObserver));
            *errObserver = default;
            Module1.AllocErrorHandle(&errObserver->handle, ErrorHandler);

            Background = new Background(context);
            Debug_Tools = new Debug_Tools(this, context);
            FontMap = new Font.FontMap();
            Lighting = new Lighting(context);
            Material = new Material();
            Overlay = new Overlay(context);
            Picking = new Picking.Picking(context);
            Scene = new Scene(context);
            View = new View(context);
            Profiling = new Profiling.Profiling();
        }

        /// <summary>The stand-in renderer's service record.</summary>
        internal unsafe AB_Display.RenderService.RenderService* RenderService => Module1.GetRenderService(m_Instance);

        /// <summary>Hands the views to the renderer to draw.</summary>
        public unsafe void Draw()
        {
            context.FramesDrawn++;
            RenderService->FramesDrawn++;
        }

        /// <summary>The window's client size in pixels; the views lay out their viewports in it.</summary>
        public void Resize(int width, int height)
        {
            windowSize = new Vector2(width, height);
            context.WindowSize = windowSize;
        }

        public void SetPerspective(bool perspective) => context.ActiveView.Camera.Perspective = perspective;
        public void SetEdgeDisplayMode(Enum.EdgeDisplayMode mode) => context.ActiveView.EdgeDisplayMode = mode;
        public void SetFaceDisplayMode(Enum.FaceDisplayMode mode) => context.ActiveView.FaceDisplayMode = mode;
        public void SetDollHouse(bool on) => context.ActiveView.DollHouse = on;
        public void SetGridDisplay(bool on) => context.GridDisplay = on;
        public void SetGridOriginDisplay(bool on) => context.GridOriginDisplay = on;
        public void SetGridColor(ColorRGBA color) => context.GridColor = color;
        public void SetSelectionWindowDisplay(bool on) => context.SelectionWindowDisplay = on;

        /// <summary>Shows the selection window from start to end (window pixels).</summary>
        public void SelectionWindow(Vector2 start, Vector2 end, UI.WindowMode mode)
        {
            context.SelectionWindow = (start, end, mode);
            context.SelectionWindowDisplay = true;
        }

        /// <summary>Model units per window pixel across the active view.</summary>
        public double UnitsToPixelRatioX
        {
            get
            {
                context.Viewport(out _, out _, out double width, out _);
                return width > 0 ? context.ActiveView.Camera.Extents_X / width : 0.0;
            }
        }

        /// <summary>Model units per window pixel up the active view (pixels are square).</summary>
        public double UnitsToPixelRatioY => UnitsToPixelRatioX;

        /// <summary>Where the model point shows in the window (pixels, Y down); null where it cannot show.</summary>
        public Vector2? ModelLocationTo2D(Vector3 location)
        {
            return context.Project(location, out Vector2 pixel, out _) ? pixel : (Vector2?)null;
        }

        /// <summary>The model point under the pixel, on the camera's plane (orthographic) or one unit ahead (perspective).</summary>
        public Vector3 PixelLocationTo3D(int x, int y)
        {
            context.Unproject(x, y, out Vector3 start, out Vector3 direction);
            return context.ActiveView.Camera.Perspective ? start + direction : start;
        }

        /// <summary>The ray under the pixel: start is where it begins, direction its unit direction.</summary>
        public void PixelLocationTo3DRay(int x, int y, ref Vector3 start, ref Vector3 direction)
        {
            context.Unproject(x, y, out start, out direction);
        }

        /// <summary>The native teardown: forgets the window's state and frees the error observer.</summary>
        private unsafe void TearDown()
        {
            View.Contexts.TryRemove((long)RenderService, out _);
            if (errObserver != null)
            {
                Module1.FreeErrorHandle(&errObserver->handle);
                Module1.delete(errObserver, (ulong)sizeof(ErrorObserver));
                errObserver = null;
            }
        }
    }
}
