using System.Collections.Generic;
using System.Linq;
using Display.Entities;
using Display.Math;

namespace Display
{
    /// <summary>What one named scene holds.</summary>
    internal class SceneData
    {
        internal readonly string Name;
        internal readonly List<Entity> Main = new List<Entity>();
        internal readonly List<Entity> Working = new List<Entity>();
        internal readonly List<Entity> Aux = new List<Entity>();
        internal readonly List<Entity> Preview = new List<Entity>();
        internal readonly List<Entity> Ui = new List<Entity>();
        internal readonly HashSet<uint> Selected = new HashSet<uint>();
        internal readonly List<(uint Instance, uint Item)> SelectedSubEntities = new List<(uint, uint)>();
        internal readonly HashSet<uint> HighLighted = new HashSet<uint>();
        internal readonly HashSet<uint> Focused = new HashSet<uint>();

        internal SceneData(string name)
        {
            Name = name;
        }

        /// <summary>The model entities (main, working, auxiliary), in the order they were added.</summary>
        internal IEnumerable<Entity> Model => Main.Concat(Working).Concat(Aux);
    }

    /// <summary>One named view: a camera on a scene, drawn in part of the window.</summary>
    internal class ViewData
    {
        internal readonly string Name;
        internal string SceneName;
        internal Camera Camera = new Camera(new Vector3(0, 0, 10), new Vector3(0, 0, -1), new Vector3(0, 1, 0), 10.0, false, false);
        internal ViewSettings Settings = new ViewSettings();
        internal readonly List<Entity> Overlay = new List<Entity>();
        internal readonly Dictionary<int, ClippingDatum> ClippingDatums = new Dictionary<int, ClippingDatum>();
        internal bool ClippingDatum_Using;
        internal bool DisplayMode_Focus;
        internal ColorRGBA Defocus_Color = new ColorRGBA(150, 150, 150);
        internal Vector2 Defocus_Blur_Size = new Vector2(1, 1);
        internal Enum.EdgeDisplayMode EdgeDisplayMode = Enum.EdgeDisplayMode.SOLID;
        internal Enum.FaceDisplayMode FaceDisplayMode = Enum.FaceDisplayMode.SHADED;
        internal bool DollHouse;

        internal ViewData(string name, string sceneName)
        {
            Name = name;
            SceneName = sceneName;
        }

        /// <summary>False where a clipping datum in use cuts the point away.</summary>
        internal bool Keeps(Vector3 point) =>
            !ClippingDatum_Using || ClippingDatums.Values.Where(c => c.Display).All(c => c.Datum.Keeps(point));
    }

    /// <summary>
    /// The state a render window's parts share: its named scenes and views, which view is
    /// active, and the window size in pixels. Scene and view calls act on the active view and
    /// the scene it shows; with no view yet they act on a default view of a default scene.
    /// </summary>
    internal class DisplayContext
    {
        internal const string DefaultName = "";

        internal readonly Dictionary<string, SceneData> Scenes = new Dictionary<string, SceneData>();
        internal readonly Dictionary<string, ViewData> Views = new Dictionary<string, ViewData>();
        internal string ActiveViewName = DefaultName;
        internal Vector2 WindowSize = new Vector2(0, 0);
        internal bool GridDisplay;
        internal bool GridOriginDisplay;
        internal ColorRGBA GridColor = new ColorRGBA(45, 45, 45);
        internal bool AmbientOn = true;
        internal bool SelectionWindowDisplay;
        internal (Vector2 Start, Vector2 End, UI.WindowMode Mode) SelectionWindow;
        internal long FramesDrawn;

        internal ViewData ActiveView
        {
            get
            {
                if (!Views.TryGetValue(ActiveViewName, out ViewData view))
                {
                    view = new ViewData(ActiveViewName, DefaultName);
                    Views[ActiveViewName] = view;
                }
                return view;
            }
        }

        internal SceneData ActiveScene
        {
            get
            {
                string name = ActiveView.SceneName;
                if (!Scenes.TryGetValue(name, out SceneData scene))
                {
                    scene = new SceneData(name);
                    Scenes[name] = scene;
                }
                return scene;
            }
        }

        /// <summary>The active view's viewport in window pixels: left, top (Y down), width, height.</summary>
        internal void Viewport(out double left, out double top, out double width, out double height)
        {
            ViewSettings s = ActiveView.Settings;
            width = s.View_Size_Relative.X * WindowSize.X;
            height = s.View_Size_Relative.Y * WindowSize.Y;
            left = s.View_Origin_Relative.X * WindowSize.X;
            double bottom = s.View_Origin_Relative.Y * WindowSize.Y;
            top = WindowSize.Y - bottom - height;
        }

        /// <summary>
        /// Projects a model point to window pixels (X right, Y down) through the active view's
        /// camera; depth is its distance in front of the camera. False when the point cannot be
        /// shown: behind a perspective camera, or no viewport yet.
        /// </summary>
        internal bool Project(Vector3 point, out Vector2 pixel, out double depth)
        {
            pixel = default;
            Camera camera = ActiveView.Camera;
            Viewport(out double left, out double top, out double width, out double height);
            camera.Basis(out Vector3 right, out Vector3 up, out Vector3 forward);
            Vector3 d = point - camera.Origin;
            double x = Vector3.Dot(d, right);
            double y = Vector3.Dot(d, up);
            depth = Vector3.Dot(d, forward);
            if (width <= 0.0 || height <= 0.0)
                return false;
            double ndcX, ndcY;
            if (camera.Perspective)
            {
                if (depth <= 1e-9)
                    return false;
                double tanY = System.Math.Tan(Camera.FieldOfViewY / 2);
                double tanX = tanY * width / height;
                ndcX = x / (depth * tanX);
                ndcY = y / (depth * tanY);
            }
            else
            {
                double halfX = camera.Extents_X / 2;
                double halfY = halfX * height / width;
                ndcX = x / halfX;
                ndcY = y / halfY;
            }
            if (camera.Flip_X)
                ndcX = -ndcX;
            pixel = new Vector2(left + (ndcX + 1.0) * 0.5 * width, top + (1.0 - ndcY) * 0.5 * height);
            return true;
        }

        /// <summary>
        /// The ray under a window pixel: for an orthographic camera it starts on the camera's plane
        /// and runs along the view direction; for a perspective camera it starts at the camera.
        /// </summary>
        internal void Unproject(double px, double py, out Vector3 start, out Vector3 direction)
        {
            Camera camera = ActiveView.Camera;
            Viewport(out double left, out double top, out double width, out double height);
            camera.Basis(out Vector3 right, out Vector3 up, out Vector3 forward);
            double ndcX = width > 0 ? (px - left) / width * 2.0 - 1.0 : 0.0;
            double ndcY = height > 0 ? 1.0 - (py - top) / height * 2.0 : 0.0;
            if (camera.Flip_X)
                ndcX = -ndcX;
            if (camera.Perspective)
            {
                double tanY = System.Math.Tan(Camera.FieldOfViewY / 2);
                double tanX = height > 0 ? tanY * width / height : tanY;
                start = camera.Origin;
                direction = (forward + right * (ndcX * tanX) + up * (ndcY * tanY)).Normalized;
            }
            else
            {
                double halfX = camera.Extents_X / 2;
                double halfY = width > 0 ? halfX * height / width : halfX;
                start = camera.Origin + right * (ndcX * halfX) + up * (ndcY * halfY);
                direction = forward;
            }
        }
    }
}
