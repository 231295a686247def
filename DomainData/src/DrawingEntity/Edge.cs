namespace DomainData.DrawingEntity;

/// <summary>
/// One edge line of a mesh face, as a run of vertices.
/// </summary>
public class Edge
{
    private Edge() { }

    public Edge(XYZ[] vertices)
    {
        Vertices = vertices;
    }

    public XYZ[] Vertices { get; set; } = [];

    /// <summary>
    /// The number of vertices in the edge line.
    /// </summary>
    public int Length => Vertices.Length;
}
