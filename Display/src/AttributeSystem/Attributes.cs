/*
 * Defines the drawing attribute types that describe how an entity is shown. Each concrete class
 * adds its own style settings to the colour and depth level kept by the shared abstract base.
 * Every constructor passes its colour and depth level through the protected base constructor, so
 * both are set before any subclass property. Several classes add shorter constructors that chain
 * to the full one with fixed values. All properties keep public setters, so an attribute can still
 * be changed after it is built.
 */
using Display.Math;
using Display.zRoot;

namespace Display.AttributeSystem
{
    /// <summary>
    /// Drawing attributes handed to an entity. Each wraps a native attribute block through
    /// NativeObject (so it can be disposed once the entities are built); the values stay readable
    /// here. DepthLevel orders entities that lie in the same place: higher draws on top.
    /// </summary>
    public abstract class AttributeAt : NativeObject
    {
        public ColorRGBA Color { get; set; }
        public int DepthLevel { get; set; }

        /// <summary>
        /// Protected, so only subclasses build an attribute; their public constructors default the
        /// depth level to 0 when a caller leaves it out.
        /// </summary>
        protected AttributeAt(ColorRGBA color, int depthLevel)
        {
            Color = color;
            DepthLevel = depthLevel;
        }
    }

    public class ColorAt : AttributeAt
    {
        /// <summary>
        /// Adds nothing to the base, so a ColorAt carries only a colour and a depth level.
        /// </summary>
        public ColorAt(ColorRGBA color, int depthLevel = 0) : base(color, depthLevel) { }
    }

    public class WireAt : AttributeAt
    {
        public LineStyle Style { get; set; }
        public double Thickness { get; set; }

        /// <summary>
        /// Style and thickness are stored exactly as given; this constructor does no range check on
        /// the thickness.
        /// </summary>
        public WireAt(ColorRGBA color, LineStyle style, double thickness, int depthLevel = 0)
            : base(color, depthLevel)
        {
            Style = style;
            Thickness = thickness;
        }
    }

    public class ArrowAt : AttributeAt
    {
        public ArrowStyle Style { get; set; }
        /// <summary>X is the head size, Y the length of the arrow.</summary>
        public Vector2 Scale { get; set; }
        public bool FlatShade { get; set; }
        public bool RespectDollHouse { get; set; }

        /// <summary>
        /// Head size and length are stored together in one vector, so they can differ. The shorter
        /// constructor sets both to one value, so a scale of 2.5 becomes (2.5, 2.5). It also turns
        /// RespectDollHouse off and uses depth level 0.
        /// </summary>
        public ArrowAt(ColorRGBA color, ArrowStyle style, Vector2 scale, bool flatShade, bool respectDollHouse, int depthLevel = 0)
            : base(color, depthLevel)
        {
            Style = style;
            Scale = scale;
            FlatShade = flatShade;
            RespectDollHouse = respectDollHouse;
        }

        /// <summary>A uniform scale for head and length.</summary>
        public ArrowAt(ColorRGBA color, ArrowStyle style, double scale, bool flatShade)
            : this(color, style, new Vector2(scale, scale), flatShade, false, 0)
        {
        }
    }

    public class FillAt : AttributeAt
    {
        public bool Wipeout { get; set; }
        public bool MatchBackground { get; set; }
        public bool NonPickable { get; set; }

        /// <summary>
        /// The three flags are independent and are stored as given; none of them changes the colour
        /// held by the base.
        /// </summary>
        public FillAt(ColorRGBA color, bool wipeout, bool matchBackground, bool nonPickable, int depthLevel = 0)
            : base(color, depthLevel)
        {
            Wipeout = wipeout;
            MatchBackground = matchBackground;
            NonPickable = nonPickable;
        }
    }

    public class FaceAt : AttributeAt
    {
        /// <summary>
        /// Like ColorAt, FaceAt holds only the base colour and depth level.
        /// </summary>
        public FaceAt(ColorRGBA color, int depthLevel = 0) : base(color, depthLevel) { }
    }

    public class GridAt : AttributeAt
    {
        /// <summary>The colour the grid quad is filled with; Color draws its lines.</summary>
        public ColorRGBA FillColor { get; set; }
        public bool Dots { get; set; }

        /// <summary>
        /// The line colour is passed on as the base Color, while the fill colour and the dots flag
        /// are kept only on this class.
        /// </summary>
        public GridAt(ColorRGBA lineColor, ColorRGBA fillColor, bool dots, int depthLevel = 0)
            : base(lineColor, depthLevel)
        {
            FillColor = fillColor;
            Dots = dots;
        }
    }

    public class PointAt : AttributeAt
    {
        public PointStyle Style { get; set; }
        public double Scale { get; set; }
        public double Thickness { get; set; }

        public PointAt(ColorRGBA color, PointStyle style, double scale, double thickness, int depthLevel = 0)
            : base(color, depthLevel)
        {
            Style = style;
            Scale = scale;
            Thickness = thickness;
        }

        /// <summary>
        /// A shorthand constructor that sets scale and thickness to 1.0 each and uses depth level
        /// 0.
        /// </summary>
        public PointAt(ColorRGBA color, PointStyle style)
            : this(color, style, 1.0, 1.0, 0)
        {
        }
    }

    public class TextAt : AttributeAt
    {
        public string FontName { get; set; }
        public VerticalJustify VerticalJustify { get; set; }
        public HorizontalJustify HorizontalJustify { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool StrikeOut { get; set; }
        public bool Underline { get; set; }

        /// <summary>
        /// The font name and the four style flags are stored as given, and each flag can be set
        /// without the others.
        /// </summary>
        public TextAt(ColorRGBA color, string fontName, VerticalJustify verticalJustify, HorizontalJustify horizontalJustify,
            bool bold, bool italic, bool strikeOut, bool underline, int depthLevel = 0)
            : base(color, depthLevel)
        {
            FontName = fontName;
            VerticalJustify = verticalJustify;
            HorizontalJustify = horizontalJustify;
            Bold = bold;
            Italic = italic;
            StrikeOut = strikeOut;
            Underline = underline;
        }
    }

    /// <summary>Text that faces the screen; a locked size keeps its height in pixels.</summary>
    public class ScreenTextAt : AttributeAt
    {
        public bool LockedSize { get; set; }
        /// <summary>Offset from the anchor, in pixels.</summary>
        public Vector2 Offset { get; set; }
        public string FontName { get; set; }
        public VerticalJustify VerticalJustify { get; set; }
        public HorizontalJustify HorizontalJustify { get; set; }

        /// <summary>
        /// Offset is a pixel vector from the anchor; it is stored together with the locked-size
        /// flag and the two justifications.
        /// </summary>
        public ScreenTextAt(ColorRGBA color, bool lockedSize, Vector2 offset, string fontName,
            VerticalJustify verticalJustify, HorizontalJustify horizontalJustify, int depthLevel = 0)
            : base(color, depthLevel)
        {
            LockedSize = lockedSize;
            Offset = offset;
            FontName = fontName;
            VerticalJustify = verticalJustify;
            HorizontalJustify = horizontalJustify;
        }
    }

    /// <summary>Screen text lying in the plane whose normal is given (for grid values).</summary>
    public class GridTextAt : ScreenTextAt
    {
        public Vector3 Normal { get; set; }

        /// <summary>
        /// Adds only the plane normal; every other value goes through the ScreenTextAt constructor.
        /// </summary>
        public GridTextAt(ColorRGBA color, Vector3 normal, bool lockedSize, Vector2 offset, string fontName,
            VerticalJustify verticalJustify, HorizontalJustify horizontalJustify, int depthLevel = 0)
            : base(color, lockedSize, offset, fontName, verticalJustify, horizontalJustify, depthLevel)
        {
            Normal = normal;
        }

        /// <summary>
        /// A shorthand constructor: size not locked, zero offset, the font "Arial", and text
        /// centred both vertically and horizontally. Only the depth level comes from the caller.
        /// </summary>
        public GridTextAt(ColorRGBA color, Vector3 normal, int depthLevel = 0)
            : this(color, normal, false, new Vector2(0.0, 0.0), "Arial", VerticalJustify.CENTER, HorizontalJustify.CENTER, depthLevel)
        {
        }
    }

    /// <summary>
    /// A texture fill. IsData marks a data texture (values mapped through a colour ramp), IsHeight
    /// one read as heights; Alpha is the fill's opacity.
    /// </summary>
    public class TextureFillAt : AttributeAt
    {
        public bool IsData { get; set; }
        public bool IsHeight { get; set; }
        public float Alpha { get; set; }

        public TextureFillAt(ColorRGBA color, bool isData, bool isHeight, float alpha, int depthLevel = 0)
            : base(color, depthLevel)
        {
            IsData = isData;
            IsHeight = isHeight;
            Alpha = alpha;
        }

        /// <summary>
        /// The alpha comes from the colour's A component and IsHeight is turned off. For example, a
        /// colour with A of 0.5 gives Alpha 0.5.
        /// </summary>
        public TextureFillAt(ColorRGBA color, bool isData, int depthLevel = 0)
            : this(color, isData, false, color.A, depthLevel)
        {
        }

        /// <summary>
        /// Builds a colour of 1.0 in each channel that carries the same alpha. For example, alpha
        /// 0.3 gives the colour (1, 1, 1, 0.3) and Alpha 0.3, so the colour and the fill opacity
        /// match.
        /// </summary>
        public TextureFillAt(bool isData, bool isHeight, float alpha, int depthLevel = 0)
            : this(new ColorRGBA(1.0f, 1.0f, 1.0f, alpha), isData, isHeight, alpha, depthLevel)
        {
        }
    }
}
