using Display.Math;

namespace Display
{
    /// <summary>
    /// How one view is laid out and coloured. The viewport is given relative to the window:
    /// origin from the window's bottom-left corner, size as a fraction of the window.
    /// </summary>
    public class ViewSettings
    {
        public Vector2 View_Origin_Relative { get; set; } = new Vector2(0.0, 0.0);
        public Vector2 View_Size_Relative { get; set; } = new Vector2(1.0, 1.0);
        public bool MapMode { get; set; }
        public bool Background_Display { get; set; } = true;
        public ColorRGBA Background_Color { get; set; } = new ColorRGBA(0.0f, 0.0f, 0.0f);
        public bool Grid_Display { get; set; }
        public ColorRGBA HighLight_Color { get; set; } = new ColorRGBA(255, 255, 0);
        public ColorRGBA Selection_Color { get; set; } = new ColorRGBA(255, 0, 0);

        internal ViewSettings Copy() => (ViewSettings)MemberwiseClone();
    }
}
