using ProtoBuf;

namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Affine transform stored as three basis columns plus an origin. Determinant is kept as a field,
  /// so it goes stale if the bases are changed directly.
  /// </summary>
  [ProtoContract]
  public class WarpTransform
  {
    [ProtoMember(1)] public WarpXYZ BasisX { get; set; } = new();

    [ProtoMember(2)] public WarpXYZ BasisY { get; set; } = new();

    [ProtoMember(3)] public WarpXYZ BasisZ { get; set; } = new();

    /// <summary>
    /// Defaults to 0, not 1; only Identity() and the results of Multiply and Inverse set it.
    /// </summary>
    [ProtoMember(4)] public double Determinant { get; set; } = 0;

    [ProtoMember(5)] public WarpXYZ Origin { get; set; } = new();

    /// <summary>
    /// Changes this instance's Origin in place and returns it for chaining; the bases are not
    /// touched.
    /// </summary>
    public WarpTransform Translate(WarpXYZ translation)
    {
      Origin.X += translation.X;
      Origin.Y += translation.Y;
      Origin.Z += translation.Z;
      return this;
    }

    /// <summary>
    /// Returns this * right, so right is applied first. The determinant is multiplied from the
    /// stored fields, not recomputed from the bases.
    /// </summary>
    public WarpTransform Multiply(WarpTransform right)
    {
      var transform = new WarpTransform
      {
        BasisX = new WarpXYZ(
        BasisX.X * right.BasisX.X + BasisY.X * right.BasisX.Y + BasisZ.X * right.BasisX.Z,
        BasisX.Y * right.BasisX.X + BasisY.Y * right.BasisX.Y + BasisZ.Y * right.BasisX.Z,
        BasisX.Z * right.BasisX.X + BasisY.Z * right.BasisX.Y + BasisZ.Z * right.BasisX.Z),

        BasisY = new WarpXYZ(
        BasisX.X * right.BasisY.X + BasisY.X * right.BasisY.Y + BasisZ.X * right.BasisY.Z,
        BasisX.Y * right.BasisY.X + BasisY.Y * right.BasisY.Y + BasisZ.Y * right.BasisY.Z,
        BasisX.Z * right.BasisY.X + BasisY.Z * right.BasisY.Y + BasisZ.Z * right.BasisY.Z),

        BasisZ = new WarpXYZ(
        BasisX.X * right.BasisZ.X + BasisY.X * right.BasisZ.Y + BasisZ.X * right.BasisZ.Z,
        BasisX.Y * right.BasisZ.X + BasisY.Y * right.BasisZ.Y + BasisZ.Y * right.BasisZ.Z,
        BasisX.Z * right.BasisZ.X + BasisY.Z * right.BasisZ.Y + BasisZ.Z * right.BasisZ.Z),

        Origin = new WarpXYZ(
        BasisX.X * right.Origin.X + BasisY.X * right.Origin.Y + BasisZ.X * right.Origin.Z + Origin.X,
        BasisX.Y * right.Origin.X + BasisY.Y * right.Origin.Y + BasisZ.Y * right.Origin.Z + Origin.Y,
        BasisX.Z * right.Origin.X + BasisY.Z * right.Origin.Y + BasisZ.Z * right.Origin.Z + Origin.Z),

        Determinant = Determinant * right.Determinant
      };
      return transform;
    }

    /// <summary>
    /// Returns a new instance on each call, so callers can change it freely.
    /// </summary>
    public static WarpTransform Identity()
    {
      var transform = new WarpTransform
      {
        BasisX = new WarpXYZ(1, 0, 0),
        BasisY = new WarpXYZ(0, 1, 0),
        BasisZ = new WarpXYZ(0, 0, 1),
        Origin = new WarpXYZ(0, 0, 0),
        Determinant = 1
      };
      return transform;
    }

    /// <summary>
    /// Transpose-based inverse, exact only when the basis vectors are orthonormal; with scale or
    /// shear the result is wrong. The origin maps to -R^T * t, and a stored Determinant of 0 yields
    /// infinity.
    /// </summary>
    public WarpTransform Inverse()
    {
      // Transpose of the rotation part
      var invBasisX = new WarpXYZ(BasisX.X, BasisY.X, BasisZ.X);
      var invBasisY = new WarpXYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
      var invBasisZ = new WarpXYZ(BasisX.Z, BasisY.Z, BasisZ.Z);

      // Inverse translation
      var invOrigin = new WarpXYZ(
          -(BasisX.X * Origin.X + BasisX.Y * Origin.Y + BasisX.Z * Origin.Z),
          -(BasisY.X * Origin.X + BasisY.Y * Origin.Y + BasisY.Z * Origin.Z),
          -(BasisZ.X * Origin.X + BasisZ.Y * Origin.Y + BasisZ.Z * Origin.Z)
      );

      var transform = new WarpTransform
      {
        BasisX = invBasisX,
        BasisY = invBasisY,
        BasisZ = invBasisZ,
        Origin = invOrigin,
        Determinant = 1 / Determinant
      };

      return transform;
    }

    /// <summary>
    /// Returns the 3x3 determinant of the bases without writing it to the Determinant field.
    /// </summary>
    public double ComputeDeterminant()
    {
      // Compute the determinant of the transformation matrix
      double determinant = BasisX.X * (BasisY.Y * BasisZ.Z - BasisY.Z * BasisZ.Y) -
                            BasisX.Y * (BasisY.X * BasisZ.Z - BasisY.Z * BasisZ.X) +
                            BasisX.Z * (BasisY.X * BasisZ.Y - BasisY.Y * BasisZ.X);

      return determinant;
    }

    /// <summary>
    /// Extracts the scale components (scale along each axis) from the transformation.
    /// </summary>
    /// <returns>A WarpXYZ containing scale along X, Y, and Z without reflections.</returns>
    public WarpXYZ GetScale()
    {
      // The magnitude of each basis vector gives the scale along that axis
      double scaleX = this.BasisX.GetLength();
      double scaleY = this.BasisY.GetLength();
      double scaleZ = this.BasisZ.GetLength();

      // Return the scale vector
      return new WarpXYZ(scaleX, scaleY, scaleZ);
    }

    /// <summary>
    /// Uses the stored Determinant field, not ComputeDeterminant(). A negative value negates only
    /// X, e.g. lengths (2,1,1) with determinant -2 give (-2,1,1).
    /// </summary>
    public WarpXYZ GetScaleWithReflection()
    {
      // The magnitude of each basis vector gives the scale along that axis
      double scaleX = this.BasisX.GetLength();
      double scaleY = this.BasisY.GetLength();
      double scaleZ = this.BasisZ.GetLength();

      // Create the scale vector
      var scale = new WarpXYZ(scaleX, scaleY, scaleZ);

      // Check for reflection by examining the determinant
      if (this.Determinant < 0)
      {
        // Reflection detected: flip the sign of one scale component
        // Typically flip the X scale if it's a reflection across a YZ plane
        scale.X *= -1;
      }

      return scale;
    }

    /// <summary>
    /// Divides each basis by its signed scale, so a reflection flips BasisX. Throws
    /// DivideByZeroException if any basis has zero length.
    /// </summary>
    public WarpXYZ[] GetNormalizedBasisVectors()
    {
      var scale = GetScaleWithReflection();
      var normalizedBasisX = BasisX.Divide(scale.X);
      var normalizedBasisY = BasisY.Divide(scale.Y);
      var normalizedBasisZ = BasisZ.Divide(scale.Z);
      return [ normalizedBasisX, normalizedBasisY, normalizedBasisZ ];
    }
  }
}
