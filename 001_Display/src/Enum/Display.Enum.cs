namespace Display.Enum
{
    /// <summary>
    /// NONE is 0, so it is the default for an unset field.
    /// </summary>
    public enum EdgeDisplayMode
    {
        NONE = 0,
        SOLID = 1,
        HIDDEN_DASHED = 2,
        HIDDEN = 3,
        UNKNOWN = 4
    }
    public enum FaceDisplayMode
    {
        WIREFRAME = 0,
        SHADED = 1,
        TRANSPARENT = 2,
        FACET = 3
    }
    public enum GridMode
    {
        /// <summary>
        /// These numbers equal the GridStyle ones, so keep both enums in step.
        /// </summary>
        NONE = 0,
        DOTS = 1,
        LINES = 2
    }
}
