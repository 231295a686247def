/*
 * Holds a pose as a basepoint and an orientation matrix, plus a Scale that defaults to (1,1,1).
 * The degree-based Orientation, Tilt and Roll properties read from and rebuild Rotation. Inverse
 * produces the reverse pose.
 */
using System.ComponentModel;
using System.Numerics;
using DeepCopy;
using DomainData.Entity;

namespace DomainData.DrawingEntity;

/// <summary>
/// A structure for posing a mesh(face)
/// </summary>
public class Transform {
    public Transform() => Basepoint = new XYZ(0, 0, 0);

    public Transform(XYZ basepoint, OrientationMatrix rotation) {
        Basepoint = basepoint;
        Rotation = rotation;
    }

    public Transform(XYZ basepoint, OrientationMatrix rotation, XYZ scale) {
        Basepoint = basepoint;
        Rotation = rotation;
        Scale = scale;
    }

    public XYZ Basepoint { get; set; }

    /// <summary>
    /// Each angle setter converts degrees to radians and replaces Rotation with a new matrix that
    /// keeps the other two angles. For example, setting Orientation to 90 passes π/2.
    /// </summary>
    [Category("DEBUG")]
    public double Orientation {
        get => Rotation.OrientationDegrees;
        set => Rotation = new OrientationMatrix(value * (Math.PI / 180), Rotation.Tilt, Rotation.Roll);
    }

    [Category("DEBUG")]
    public double Tilt {
        get => Rotation.TiltDegrees;
        set => Rotation = new OrientationMatrix(Rotation.Orientation, value * (Math.PI / 180), Rotation.Roll);
    }

    [Category("DEBUG")]
    public double Roll {
        get => Rotation.RollDegrees;
        set => Rotation = new OrientationMatrix(Rotation.Orientation, Rotation.Tilt, value * (Math.PI / 180));
    }

    public OrientationMatrix Rotation { get; set; } = new(0, 0, 0);
    public XYZ Scale { get; set; } = new(1, 1, 1);

    /// <summary>
    /// The normal is the matrix's third (K) axis.
    /// </summary>
    public XYZ Normal => Rotation.K;

    /// <summary>
    /// Creates an inverse transform
    /// </summary>
    public Transform Inverse() {
        // With the rotation-then-basepoint mapping used in RenderMesh, setting the new basepoint
        // to R⁻¹(−b) makes the result map q to R⁻¹(q − b). The returned transform has the default
        // (1,1,1) Scale.
        var ori = Rotation.Inverse();
        var invBasepoint = ori.Multiply(-Basepoint);
        return new Transform(invBasepoint, ori);
    }
}
