using System.Collections.Generic;
using System.Linq;
using Display.Geometry;
using Display.Math;
using Display.zRoot;

namespace Display.Entities
{
    /// <summary>
    /// Something the scene holds and draws. Id is the caller's id: several entities may share one
    /// (one drawing item shown as several entities), and picking reports it. The geometry stays
    /// readable here so the scene can bound, pick and export what was added; only the pixels are
    /// the renderer's.
    /// </summary>
    public abstract class Entity : NativeObject
    {
        public uint Id { get; }

        protected Entity(uint id)
        {
            Id = id;
        }

        /// <summary>The points, in model units, that outline the entity (used for bounds and picking).</summary>
        internal abstract IEnumerable<Vector3> ModelPoints();

        /// <summary>True for an entity picked anywhere inside its outline rather than on it.</summary>
        internal virtual bool IsArea => false;

        /// <summary>True where ModelPoints are window pixels (x, y) rather than model points.</summary>
        internal virtual bool InScreenSpace => false;

        /// <summary>Whether the outline runs back to the first point.</summary>
        internal virtual bool Closed => false;

        /// <summary>False for an entity that picking must pass over.</summary>
        internal virtual bool Pickable => true;

        /// <summary>The entities inside this one (blocks and instances), already placed in the model.</summary>
        internal virtual IEnumerable<Entity> Children() => Enumerable.Empty<Entity>();
    }

    /// <summary>An entity drawn through a list of points (edges, polylines, splines).</summary>
    public abstract class PointListEntity : Entity
    {
        public Vector3[] Points { get; }
        public AttributeSystem.WireAt Attributes { get; }

        protected PointListEntity(uint id, IEnumerable<Vector3> points, AttributeSystem.WireAt attributes)
            : base(id)
        {
            Points = points.ToArray();
            Attributes = attributes;
        }

        internal override IEnumerable<Vector3> ModelPoints() => Points;
    }

    public class Edge : PointListEntity
    {
        public Edge(uint id, IEnumerable<Vector3> points, AttributeSystem.WireAt attributes) : base(id, points, attributes) { }
    }

    public class PolyLine : PointListEntity
    {
        public PolyLine(uint id, IEnumerable<Vector3> points, AttributeSystem.WireAt attributes) : base(id, points, attributes) { }
    }

    /// <summary>A spline through the given points; picking follows its control polygon.</summary>
    public class Spline : PointListEntity
    {
        public Spline(uint id, IEnumerable<Vector3> points, AttributeSystem.WireAt attributes) : base(id, points, attributes) { }
    }

    /// <summary>A polyline in window pixels (X right, Y down), drawn over the model.</summary>
    public class SS_PolyLine : PointListEntity
    {
        public SS_PolyLine(uint id, IEnumerable<Vector3> points, AttributeSystem.WireAt attributes) : base(id, points, attributes) { }

        internal override bool InScreenSpace => true;
    }

    public class Point : Entity
    {
        public Vector3 Origin { get; }
        public AttributeSystem.PointAt Attributes { get; }

        public Point(uint id, Vector3 origin, AttributeSystem.PointAt attributes)
            : base(id)
        {
            Origin = origin;
            Attributes = attributes;
        }

        internal override IEnumerable<Vector3> ModelPoints() => new[] { Origin };
    }

    /// <summary>An arc on a plane, centred on its origin; angles in degrees from the plane's X axis.</summary>
    public class Arc : Entity
    {
        public Plane Plane { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public AttributeSystem.WireAt Attributes { get; }

        public Arc(uint id, Plane plane, double radius, double startAngle, double endAngle, AttributeSystem.WireAt attributes)
            : base(id)
        {
            Plane = plane;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            Attributes = attributes;
        }

        internal override IEnumerable<Vector3> ModelPoints() => Shapes.ArcPoints(Plane, Radius, StartAngle, EndAngle);
    }

    public class CircleFill : Entity
    {
        public Plane Plane { get; }
        public double Radius { get; }
        public AttributeSystem.FillAt Attributes { get; }

        public CircleFill(uint id, Plane plane, double radius, AttributeSystem.FillAt attributes)
            : base(id)
        {
            Plane = plane;
            Radius = radius;
            Attributes = attributes;
        }

        internal override IEnumerable<Vector3> ModelPoints() => Shapes.ArcPoints(Plane, Radius, 0.0, 360.0);
        internal override bool IsArea => true;
        internal override bool Closed => true;
        internal override bool Pickable => !Attributes.NonPickable;
    }

    /// <summary>An arrow from origin along direction; its length is the ArrowAt scale's Y.</summary>
    public class Arrow : Entity
    {
        public Vector3 Origin { get; }
        public Vector3 Direction { get; }
        public AttributeSystem.ArrowAt Attributes { get; }

        public Arrow(uint id, Vector3 origin, Vector3 direction, AttributeSystem.ArrowAt attributes)
            : base(id)
        {
            Origin = origin;
            Direction = direction;
            Attributes = attributes;
        }

        internal override IEnumerable<Vector3> ModelPoints() =>
            new[] { Origin, Origin + Direction.Normalized * Attributes.Scale.Y };
    }

    /// <summary>Triangles or polygons given by vertex data; picked anywhere inside.</summary>
    public abstract class VertexDataEntity : Entity
    {
        public VertexData VertexData { get; }

        protected VertexDataEntity(uint id, VertexData vertexData)
            : base(id)
        {
            VertexData = vertexData;
        }

        internal override IEnumerable<Vector3> ModelPoints() => VertexData.Vertices;
        internal override bool IsArea => true;
        internal override bool Closed => true;
    }

    public class Face : VertexDataEntity
    {
        public AttributeSystem.FaceAt Attributes { get; }

        public Face(uint id, VertexData vertexData, AttributeSystem.FaceAt attributes) : base(id, vertexData) { Attributes = attributes; }
    }

    public class Fill : VertexDataEntity
    {
        public AttributeSystem.FillAt Attributes { get; }

        public Fill(uint id, VertexData vertexData, AttributeSystem.FillAt attributes) : base(id, vertexData) { Attributes = attributes; }

        internal override bool Pickable => !Attributes.NonPickable;
    }

    /// <summary>A mesh of quads, coloured per vertex where the vertex data has colours.</summary>
    public class QuadMesh : VertexDataEntity
    {
        public AttributeSystem.ColorAt Attributes { get; }

        public QuadMesh(uint id, VertexData vertexData, AttributeSystem.ColorAt attributes) : base(id, vertexData) { Attributes = attributes; }
    }

    /// <summary>A work-plane grid quad at origin.</summary>
    public class GridQuad : VertexDataEntity
    {
        public Vector3 Origin { get; }
        public AttributeSystem.GridAt Attributes { get; }

        public GridQuad(uint id, Vector3 origin, VertexData vertexData, AttributeSystem.GridAt attributes)
            : base(id, vertexData)
        {
            Origin = origin;
            Attributes = attributes;
        }
    }

    /// <summary>Vertex data filled with an image (or a data texture) through its texture coordinates.</summary>
    public class TextureFill : VertexDataEntity
    {
        public PixelData PixelData { get; }
        public AttributeSystem.TextureFillAt Attributes { get; }

        public TextureFill(uint id, VertexData vertexData, PixelData pixelData, AttributeSystem.TextureFillAt attributes)
            : base(id, vertexData)
        {
            PixelData = pixelData;
            Attributes = attributes;
        }
    }

    /// <summary>An image drawn at origin, facing the screen, at scale model units per image pixel.</summary>
    public class ImageSymbol : Entity
    {
        public PixelData PixelData { get; }
        public Vector3 Origin { get; }
        public double Scale { get; }

        public ImageSymbol(uint id, PixelData pixelData, Vector3 origin, double scale)
            : base(id)
        {
            PixelData = pixelData;
            Origin = origin;
            Scale = scale;
        }

        internal override IEnumerable<Vector3> ModelPoints() => new[] { Origin };
    }

    /// <summary>Text lying on a plane; Width 0 lets the font decide.</summary>
    public abstract class PlaneTextEntity : Entity
    {
        public string TextString { get; }
        public Plane Plane { get; }
        public double Width { get; }
        public double Height { get; }
        public AttributeSystem.TextAt Attributes { get; }

        protected PlaneTextEntity(uint id, string textString, Plane plane, double width, double height, AttributeSystem.TextAt attributes)
            : base(id)
        {
            TextString = textString;
            Plane = plane;
            Width = width;
            Height = height;
            Attributes = attributes;
        }

        /// <summary>The box the text takes on its plane, with a width guessed from the character count where none is set.</summary>
        internal override IEnumerable<Vector3> ModelPoints()
        {
            double width = Width > 0.0 ? Width : Height * 0.6 * (TextString?.Length ?? 0);
            double x0 = Attributes.HorizontalJustify == AttributeSystem.HorizontalJustify.LEFT ? 0.0
                : Attributes.HorizontalJustify == AttributeSystem.HorizontalJustify.CENTER ? -width / 2 : -width;
            double y0 = Attributes.VerticalJustify == AttributeSystem.VerticalJustify.BOTTOM ? 0.0
                : Attributes.VerticalJustify == AttributeSystem.VerticalJustify.CENTER ? -Height / 2 : -Height;
            return new[]
            {
                Plane.ToModel(x0, y0), Plane.ToModel(x0 + width, y0),
                Plane.ToModel(x0 + width, y0 + Height), Plane.ToModel(x0, y0 + Height)
            };
        }

        internal override bool IsArea => true;
        internal override bool Closed => true;
    }

    public class Text : PlaneTextEntity
    {
        public Text(uint id, string textString, Plane plane, double width, double height, AttributeSystem.TextAt attributes)
            : base(id, textString, plane, width, height, attributes) { }
    }

    /// <summary>Text drawn filled (as a background box behind the text).</summary>
    public class TextFill : PlaneTextEntity
    {
        public TextFill(uint id, string textString, Plane plane, double width, double height, AttributeSystem.TextAt attributes)
            : base(id, textString, plane, width, height, attributes) { }
    }

    /// <summary>Text facing the screen, anchored at a model point.</summary>
    public abstract class ScreenTextEntity : Entity
    {
        public string TextString { get; }
        public Vector3 Origin { get; }
        public double Height { get; }
        public AttributeSystem.ScreenTextAt Attributes { get; }

        protected ScreenTextEntity(uint id, string textString, Vector3 origin, double height, AttributeSystem.ScreenTextAt attributes)
            : base(id)
        {
            TextString = textString;
            Origin = origin;
            Height = height;
            Attributes = attributes;
        }

        internal override IEnumerable<Vector3> ModelPoints() => new[] { Origin };
    }

    public class ScreenText : ScreenTextEntity
    {
        public ScreenText(uint id, string textString, Vector3 origin, double height, AttributeSystem.ScreenTextAt attributes)
            : base(id, textString, origin, height, attributes) { }
    }

    /// <summary>Screen text drawn filled (as a background box behind the text).</summary>
    public class ScreenTextFill : ScreenTextEntity
    {
        public ScreenTextFill(uint id, string textString, Vector3 origin, double height, AttributeSystem.ScreenTextAt attributes)
            : base(id, textString, origin, height, attributes) { }
    }

    /// <summary>Screen text in the plane of a grid (its attributes carry the normal).</summary>
    public class GridText : ScreenTextEntity
    {
        public GridText(uint id, string textString, Vector3 origin, double height, AttributeSystem.GridTextAt attributes)
            : base(id, textString, origin, height, attributes) { }

        public new AttributeSystem.GridTextAt Attributes => (AttributeSystem.GridTextAt)base.Attributes;
    }

    /// <summary>Screen text at origin with a leader to the object centre it names.</summary>
    public class Label : ScreenTextEntity
    {
        public Vector3 ObjectCenter { get; }

        public Label(uint id, Vector3 objectCenter, string textString, Vector3 origin, double height, AttributeSystem.ScreenTextAt attributes)
            : base(id, textString, origin, height, attributes)
        {
            ObjectCenter = objectCenter;
        }

        internal override IEnumerable<Vector3> ModelPoints() => new[] { ObjectCenter, Origin };
    }

    /// <summary>A group of entities under one id; with Attributes set, they all draw with those.</summary>
    public class Block : Entity
    {
        public List<Entity> Items { get; }
        public AttributeSystem.WireAt Attributes { get; }

        public Block(uint id, List<Entity> items)
            : base(id)
        {
            Items = items;
        }

        public Block(uint id, List<Entity> items, AttributeSystem.WireAt attributes)
            : this(id, items)
        {
            Attributes = attributes;
        }

        internal override IEnumerable<Vector3> ModelPoints() => Items.SelectMany(item => item.ModelPoints());
        internal override IEnumerable<Entity> Children() => Items;
    }

    /// <summary>
    /// A block placed by a plane: the block's points are mapped through the plane's matrix (its
    /// axes, scale and origin). The block stays shared with every other instance of it.
    /// </summary>
    public class AssemblyInstance : Entity
    {
        public Plane Plane { get; }
        public Block Block { get; }

        public AssemblyInstance(uint id, Plane plane, Block block)
            : base(id)
        {
            Plane = plane;
            Block = block;
        }

        internal override IEnumerable<Vector3> ModelPoints() => Block.ModelPoints().Select(p => Plane.Matrix.TransformPoint(p));

        internal override IEnumerable<Entity> Children() =>
            Block.Items.Select(item => (Entity)new PlacedEntity(item, Plane.Matrix));
    }

    /// <summary>An instance of a block definition (same placement rules as an assembly instance).</summary>
    public class BlockInstance : AssemblyInstance
    {
        public BlockInstance(uint id, Plane plane, Block block) : base(id, plane, block) { }
    }

    /// <summary>A block item as one instance places it, for picking inside that instance.</summary>
    internal sealed class PlacedEntity : Entity
    {
        private readonly Entity item;
        private readonly Matrix4 matrix;

        internal PlacedEntity(Entity item, Matrix4 matrix)
            : base(item.Id)
        {
            this.item = item;
            this.matrix = matrix;
        }

        internal override IEnumerable<Vector3> ModelPoints() => item.ModelPoints().Select(p => matrix.TransformPoint(p));
        internal override bool IsArea => item.IsArea;
        internal override bool Closed => item.Closed;
        internal override bool Pickable => item.Pickable;
        internal override IEnumerable<Entity> Children() => item.Children().Select(c => (Entity)new PlacedEntity(c, matrix));
    }
}
