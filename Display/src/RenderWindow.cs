using Display.Math;
using Display.Error;
using Display.Profiling;
using Display.zRoot;
using Display.Font;

namespace Display
{
    /// <summary> A render window. </summary>
    public partial class RenderWindow : NativeObject
    {
        internal unsafe ErrorObserver* errObserver;
        internal Vector2 windowSize;
        public Background Background;
        public Debug_Tools Debug_Tools;
        public Handler ErrorHandler;
        public FontMap FontMap;
        public Lighting Lighting;
        public Material Material;
        public Overlay Overlay;
        public Picking.Picking Picking;
        public Scene Scene;
        public View View;
        internal Profiling.Profiling Profiling;

        /// <summary> Creates a view from the render window object. </summary>
        /// <returns> A new view object. </returns>
        public unsafe View Create_View()
        {
            // The first 8 bytes of the native block are read as a handle and passed to the new
            // View; the window has to stay undisposed while the view uses it.
            var view = new View(*(long*)this.m_Instance);
            // Stops the window being collected, and its native block finalized, while the pointer
            // read above is still in use.
            System.GC.KeepAlive(this);
            return view;
        }

        /// <summary> Sets the background color for all rendering. </summary>
        /// <param name="color"> The background color. </param>
        public void SetBackgroundColor(ColorRGBA color)
        {
            Background.Set(color);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// TearDown runs before the base frees the native block. The finally makes sure the block is
        /// still released if TearDown throws.
        /// </summary>
        protected override void Dispose([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.TearDown();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // The finalizer path skips TearDown and only frees the native block.
                base.Dispose(false);
            }
        }
    }
}
