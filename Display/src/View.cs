using System.Collections.Concurrent;
using Display.Entities;
using Display.Math;

namespace Display
{
    /// <summary>
    /// The render window's named views. Each view shows one scene through its own camera and
    /// settings in part of the window; calls act on the active view.
    /// </summary>
    public class View
    {
        /// <summary>The shared state of each live render window, by its native render service handle.</summary>
        internal static readonly ConcurrentDictionary<long, DisplayContext> Contexts = new ConcurrentDictionary<long, DisplayContext>();

        private readonly DisplayContext context;

        internal View(DisplayContext context)
        {
            this.context = context;
        }

        /// <summary>A view on the render window whose native render service is handle.</summary>
        internal View(long handle)
            : this(Contexts[handle])
        {
        }

        private ViewData Data => context.ActiveView;

        /// <summary>A copy of the active view's camera.</summary>
        public Camera Camera => Data.Camera.Copy();

        public ColorRGBA Defocus_Color
        {
            get => Data.Defocus_Color;
            set => Data.Defocus_Color = value;
        }

        public Vector2 Defocus_Blur_Size
        {
            get => Data.Defocus_Blur_Size;
            set => Data.Defocus_Blur_Size = value;
        }

        /// <summary>Dims everything but the focused entities of the scene.</summary>
        public bool DisplayMode_Focus
        {
            get => Data.DisplayMode_Focus;
            set => Data.DisplayMode_Focus = value;
        }

        /// <summary>Removes every view (the scenes stay).</summary>
        public void View_Clear() => context.Views.Clear();

        /// <summary>Adds a view of the named scene, or points an existing view at it.</summary>
        public void View_Add(string viewName, string sceneName)
        {
            if (context.Views.TryGetValue(viewName, out ViewData view))
                view.SceneName = sceneName;
            else
                context.Views[viewName] = new ViewData(viewName, sceneName);
        }

        public void View_Set_Active(string viewName) => context.ActiveViewName = viewName;

        public void Set_ViewSettings(ViewSettings settings) => Data.Settings = settings.Copy();

        public ViewSettings Get_ViewSettings() => Data.Settings.Copy();

        public void Set_Camera_NoDraw(Camera camera) => Data.Camera = camera.Copy();

        /// <summary>
        /// Fits the whole scene in view: the camera keeps its direction and backs off from the
        /// centre of the scene's bounding sphere so the sphere, scaled by 1/fill, fills the view.
        /// </summary>
        public void ZoomAll_Sphere_NoDraw(double fill)
        {
            var box = new Scene(context).Get_BoundingBox();
            context.Viewport(out _, out _, out double width, out double height);
            Controllers.CameraFit.Sphere(Data.Camera, (box.Min + box.Max) * 0.5, (box.Max - box.Min).Length * 0.5, fill,
                width > 0 && height > 0 ? width / height : 1.0);
        }

        /// <summary>
        /// Moves the camera from start to end. The stand-in renderer has no frames to show in
        /// between, so the view takes the end camera at once.
        /// </summary>
        public void ViewChangeAnimate(Camera start, Camera end) => Data.Camera = end.Copy();

        public void Overlay_Clear() => Data.Overlay.Clear();

        internal void Overlay_Add(Entity entity) => Data.Overlay.Add(entity);

        /// <summary>Sets clipping datum number id and switches it on.</summary>
        public void ClippingDatum_On_Set(int id, Datum datum) => Data.ClippingDatums[id] = new ClippingDatum(id, datum, true);

        /// <summary>Whether the datums that are on cut the view.</summary>
        public void ClippingDatum_Using_Set(bool on) => Data.ClippingDatum_Using = on;
    }
}
