namespace DomainData.DrawingEntity;

/// <summary>
/// The plane entities are mirrored in, through a point with a normal.
/// </summary>
public class MirrorPlane
{
    public MirrorPlane(XYZ point, XYZ normal)
    {
        Point = point;
        Normal = XYZ.Normalize(normal);
    }

    public XYZ Point { get; }

    /// <summary>
    /// Unit normal of the plane.
    /// </summary>
    public XYZ Normal { get; }

    public XYZ MirrorPoint(XYZ point) => point - 2 * XYZ.DotProduct(point - Point, Normal) * Normal;

    private XYZ MirrorVector(XYZ vector) => vector - 2 * XYZ.DotProduct(vector, Normal) * Normal;

    /// <summary>
    /// A reflection turns a frame left-handed, so the I and K axes are reflected and J is rebuilt
    /// from them to keep the frame a rotation.
    /// </summary>
    public OrientationMatrix MirrorOrientation(OrientationMatrix orientation)
    {
        var i = MirrorVector(orientation.I);
        var k = MirrorVector(orientation.K);
        var j = XYZ.CrossProduct(k, i);
        return new OrientationMatrix(i, j, k);
    }

    /// <summary>
    /// The luminaire keeps its aiming axis (K) reflected and its length axis (I) reflected.
    /// </summary>
    public OrientationMatrix MirrorLuminaireOrientation(OrientationMatrix orientation) => MirrorOrientation(orientation);
}
