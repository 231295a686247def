/*
 * Polygon that carries an integer Tag and starts with IsFilled set to false.
 */
namespace DomainData.DrawingEntity;

public class Surface : Polygon {
    public int Tag { get; private set; }

    public Surface(int ID, List<XYZ> Verts, Guid drawingId) : base(Verts, drawingId) {
        Tag = ID;
        IsFilled = false;
    }

    /// <summary>
    /// The source polygon's vertices are copied into a new list.
    /// </summary>
    public Surface(int ID, Polygon polygon) : base(new List<XYZ>(polygon.Vertices), polygon.DrawingId) {
        Tag = ID;
        IsFilled = false;
    }

    private Surface() { }
}
