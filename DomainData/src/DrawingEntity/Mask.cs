namespace DomainData.DrawingEntity;

/// <summary>
/// A masking boundary of a calc grid, in the grid's local XY coordinates. Calc points inside it
/// are left out of the results.
/// </summary>
public class Mask
{
    private Mask() { }

    public Mask(XY[] vertices)
    {
        Vertices = vertices;
    }

    public XY[] Vertices { get; private set; } = [];
}
