using DomainData.DrawingEntity;
using DomainLogic.ObjectSnap;
using DomainLogic.ObjectSnap.OnEntity;

namespace DomainLogic.Tests;

public class SnapOnMeshTests
{
    [Fact]
    public void Surface_snap_lands_on_the_face_nearest_the_viewer()
    {
        // A floor triangle listed first and a ceiling triangle above it; the view looks down.
        var mesh = new Mesh(Guid.NewGuid())
        {
            Vertices = [new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 3), new(1, 0, 3), new(0, 1, 3)],
            Indices = [0, 1, 2, 3, 4, 5],
        };
        var settings = new SnapSettings(false) { SurfaceSnap = true };

        var snap = new SnapOnMesh().GetSnapOnEntity(new XYZ(0.2, 0.2, 0), new XYZ(0.2, 0.2, 10), new XYZ(0, 0, -1), mesh, [], [], settings);

        Assert.Equal(3, snap.Point.Z, 6);
    }
}
