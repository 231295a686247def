using System.ComponentModel;

namespace DomainData.DrawingEntity;

/// <summary>
/// A room as the calculation engine corrected it: the host room's label, level and id over the
/// engine's perimeter, extruded up to the engine's top. Its faces are a floor, a ceiling and one
/// wall per perimeter edge.
/// </summary>
[DisplayName("Room")]
public class EngineRegion : Region
{
    private EngineRegion() => Perimeter = [];

    /// <summary>
    /// Takes label, level, host id, drawing and label visibility from the region it corrects.
    /// </summary>
    public EngineRegion(Region source, XYZ[] perimeter, double top) : base(source.Label, source.DrawingId)
    {
        Level = source.Level;
        RevitSpatialElementId = source.RevitSpatialElementId;
        ShowLabel = source.ShowLabel;
        IsVisible = source.IsVisible;
        Perimeter = perimeter;
        Height = perimeter.Length == 0 ? 0 : top - perimeter[0].Z;
        GenerateFaces();
    }

    [Browsable(false)]
    public XYZ[] Perimeter { get; private set; }

    public double Height { get; private set; }

    /// <summary>
    /// Set when the perimeter stands for the bounds of the host room rather than its outline.
    /// </summary>
    [Browsable(false)]
    public bool BasedOnBounds { get; set; }

    private void GenerateFaces()
    {
        ClearFaces();
        _bounds = null;
        if (Perimeter.Length < 3) return;

        var outline = Perimeter[0] == Perimeter[^1] ? Perimeter[..^1] : Perimeter;
        var up = new XYZ(0, 0, Height);

        AddFace(Mesh.CreateTestMesh(DrawingId, outline));
        AddFace(Mesh.CreateTestMesh(DrawingId, outline.Select(p => p + up).Reverse().ToArray()));
        for (int i = 0; i < outline.Length; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Length];
            AddFace(Mesh.CreateTestMesh(DrawingId, [a, b, b + up, a + up]));
        }
    }
}
