/*
 * Attribute enums for arrows, grids, justification, lines and points, where lowercase or
 * mixed-case members are aliases sharing the numeric value of an uppercase member, so each
 * spelling parses by name yet compares equal as a value.
 */
namespace Display.AttributeSystem
{
    public enum ArrowStyle
    {
        FULL = 0,
        ARROWHEAD = 1,
        /// <summary>
        /// Aliases add no values: ForwardPointing is 0 and line is 1.
        /// </summary>
        ForwardPointing = FULL,
        line = ARROWHEAD
    }
    public enum GridStyle
    {
        /// <summary>
        /// Same numbers as GridMode, so a cast between the two keeps DOTS and LINES.
        /// </summary>
        LINES = 2,
        DOTS = 1
    }
    public enum HorizontalJustify
    {
        RIGHT = -1,
        CENTER = 0,
        LEFT = 1,
        right = RIGHT,
        center = CENTER,
        Center = CENTER,
        left = LEFT
    }
    public enum LineStyle
    {
        SOLID = 0,
        HIDDEN = 1,
        BORDER = 2,
        CENTER = 3,
        DASHDOT = 4,
        DASHED = 5,
        DIVIDE = 6,
        DOT = 7,
        PHANTOM = 8,
        WIDEDOT = 9,
        solid = SOLID,
        Solid = SOLID,
        continuous = SOLID,
        dot = DOT,
        dash = DASHED,
        Dash = DASHED,
        longDash = PHANTOM
    }
    public enum PointStyle
    {
        DOT = 0,
        CROSS = 1,
        XCROSS = 2,
        ASTERISK = 3,
        DIAMOND = 4,
        SQUARE = 5,
        FILLEDSQUARE = 7,
        CIRCLE = 6,
        PYRAMID = 8,
        CUBE = 9,
        SPHERE = 10,
        TRIANGLE = 11,
        TRIANGLE_FILLED = 14,
        PERPENDICULAR = 12,
        PICKMARKER = 13,
        Dot = DOT,
        Plus = CROSS,
        cross = CROSS,
        Ex = XCROSS,
        Asterisk = ASTERISK,
        asterisk = ASTERISK,
        Box = SQUARE,
        Circle = CIRCLE,
        circle = CIRCLE,
        Zero = CIRCLE,
        /// <summary>
        /// From ZeroPlus on, members take new values 15 to 19 rather than aliasing.
        /// </summary>
        ZeroPlus = 15,
        Ex2 = 16,
        PlaneX = 17,
        PlaneY = 18,
        PlaneZ = 19
    }
    public enum VerticalJustify
    {
        TOP = -1,
        CENTER = 0,
        BOTTOM = 1,
        top = TOP,
        Center = CENTER,
        middle = CENTER,
        bottom = BOTTOM
    }
}
