/*
 * Turns a closed, planar perimeter and a height into a prism of faces: a floor, a ceiling and one
 * wall per edge. The faces are rebuilt whenever the height or perimeter changes. CreateRegion and
 * UpdatePerimeter validate a perimeter through TestPerimeter, but the public constructor does not.
 * Move shifts the perimeter and every face together.
 */
using System.ComponentModel;
using DomainData.GeometryMath;

namespace DomainData.DrawingEntity;

[DisplayName("User Region")]
public class UserRegion : Region {
    private double _height;

    public UserRegion(string label, Guid drawingId, XYZ[] perimeter, double height)
        : base(label, drawingId) {
        Perimeter = perimeter;
        Height = height;
        GenerateFaces();
    }

    private UserRegion() => Perimeter = [];

    [Browsable(false)]
    [Category("DEBUG")]
    public XYZ[] Perimeter { get; private set; }

    public double Height {
        get => _height;
        // Non-positive values are ignored and the previous height is kept. If the constructor gets
        // such a value, _height stays 0 and the faces it generates have zero height.
        set {
            if (value > 0) {
                _height = value;
                GenerateFaces();
            }
        }
    }

    public double Elevation {
        // The elevation is the Z of the first perimeter point. Setting 5 when that Z is 3 moves
        // the region by (0,0,2).
        get => Perimeter[0].Z;
        set {
            double offset = value - Perimeter[0].Z;
            Move(new XYZ(0, 0, offset));
        }
    }

    /// <summary>
    /// Shifts the perimeter, the face vertices and the edge segment vertices in place. The faces
    /// are re-added, so the cached bounds and triangles of the region and its faces are reset.
    /// </summary>
    public override void Move(XYZ displacement) {
        for (int i = 0; i < Perimeter.Length; i++)
            Perimeter[i] += displacement;
        // The faces are copied to an array before ClearFaces empties the collection, so each one
        // can be moved and added back.
        var faces = Faces.ToArray();
        ClearFaces();
        foreach (var face in faces) {
            face.Move(displacement);
            AddFace(face);
        }
    }

    public static UserRegion CreateRegion(XYZ[] perimeter, double height, Guid drawingId, string label = "Room") {
        TestPerimeter(perimeter);

        return new UserRegion(label, drawingId, perimeter, height);
    }

    private static void TestPerimeter(XYZ[] perimeter) {
        // The rules are at least 4 points (a triangle plus its closing point), a last point equal
        // to the first, every Z within 1e-5 of the first point's Z, no self crossing, and
        // Polyline3's vertex rules.
        if (perimeter.Length < 4)
            throw new ArgumentException("Perimeter must have at least 4 points");
        if (perimeter[0] != perimeter[^1])
            throw new ArgumentException("Perimeter must be closed");
        foreach (var vert in perimeter) {
            if (Math.Abs(vert.Z - perimeter[0].Z) > 1e-5)
                throw new ArgumentException("Perimeter must be planar");
        }

        if (ThreeD.IsSelfCrossing(perimeter))
            throw new ArgumentException("Perimeter cannot cross itself");

        if (!Polyline3.ValidVerticies(perimeter))
            throw new ArgumentException("Perimeter not a single closed line");
    }

    private void GenerateFaces() {
        ClearFaces();
        _bounds = null;
        XYZ zOffset = new XYZ(0, 0, Height);
        // When the computed normal has a positive Z, the perimeter is reversed in place. This also
        // reverses the array the caller passed in.
        if (ThreeD.ComputeNormal(Perimeter).Z > 0)
            Array.Reverse(Perimeter);

        var floor = Mesh.CreateTestMesh(DrawingId, Perimeter);
        AddFace(floor);

        // The ceiling uses the raised points in reverse order, so its winding is opposite to the
        // floor's.
        var reverseOffset = Perimeter.Select(pt => pt + zOffset).Reverse().ToArray();
        var ceiling = Mesh.CreateTestMesh(DrawingId, reverseOffset);
        AddFace(ceiling);

        // The perimeter is closed, so N points give N−1 walls. A 5-point square gives 4 walls and
        // 6 faces in total.
        for (int i = 0; i < Perimeter.Length - 1; i++) {
            var wall = Mesh.CreateTestMesh(DrawingId,
            [
                Perimeter[i],
                Perimeter[i + 1],
                Perimeter[i + 1] + zOffset,
                Perimeter[i] + zOffset
            ]);

            AddFace(wall);
        }
    }

    internal void UpdatePerimeter(XYZ[] newPerimeter) {
        // Validation runs before assignment, so an invalid perimeter throws and the current faces
        // stay as they are.
        TestPerimeter(newPerimeter);
        Perimeter = newPerimeter;
        GenerateFaces();
    }
}
