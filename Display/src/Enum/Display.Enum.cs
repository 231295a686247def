/*
 * Display modes for edges, faces and grids; several names share one numeric value, so they are
 * interchangeable as values.
 */
namespace Display.Enum
{
    public enum EdgeDisplayMode
    {
        NONE = 0,
        SOLID = 1,
        HIDDEN_DASHED = 2,
        HIDDEN = 3,
        UNKNOWN = 4,
        // The spellings the drawing views use, joined with the modes above.
        None = NONE,
        FaceOnly = NONE,
        Edges = SOLID,
        All = SOLID,
        EdgePrimitives = SOLID,
        EdgeMode = SOLID,
        FaceEdge = SOLID,
        Edges2And2 = HIDDEN_DASHED,
        /// <summary>
        /// EdgesColour2 is not an alias but a new value, 5, past UNKNOWN.
        /// </summary>
        EdgesColour2 = 5
    }
    public enum FaceDisplayMode
    {
        WIREFRAME = 0,
        SHADED = 1,
        TRANSPARENT = 2,
        FACET = 3,
        /// <summary>
        /// Each alias maps to one of the four base face modes.
        /// </summary>
        NoFill = WIREFRAME,
        Fill = SHADED,
        FaceMode = SHADED,
        Transparency = TRANSPARENT,
        HighlightFaces = FACET
    }
    public enum GridMode
    {
        NONE = 0,
        DOTS = 1,
        LINES = 2
    }
}
