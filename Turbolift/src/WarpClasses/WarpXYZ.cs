using ProtoBuf;
using System.IO;

namespace Turbolift.WarpClasses
{
  /// <summary>
  /// 3D point or vector. The arithmetic methods return new instances; only direct property setters
  /// change it.
  /// </summary>
  [ProtoContract]
  public class WarpXYZ
  {
    [ProtoMember(1)] public double X { get; set; }
    [ProtoMember(2)] public double Y { get; set; }
    [ProtoMember(3)] public double Z { get; set; }

    public WarpXYZ() { }

    public WarpXYZ(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }

    /// <summary>
    /// Adds two WarpXYZ vectors component-wise.
    /// </summary>
    /// <param name="source">The first vector.</param>
    /// <returns>A new WarpXYZ as the result of the addition.</returns>
    public WarpXYZ Add(WarpXYZ source) => new WarpXYZ
    {
      X = this.X + source.X,
      Y = this.Y + source.Y,
      Z = this.Z + source.Z
    };

    /// <summary>
    /// Transforms the point by the given transformation.
    /// </summary>
    /// <param name="transform">The transformation to apply.</param>
    /// <returns>A new WarpXYZ representing the transformed point.</returns>
    public WarpXYZ TransformBy(WarpTransform transform)
    {
      // Points get the translation added; for direction vectors subtract Origin or use a
      // zero-origin transform.
      double newX = transform.BasisX.X * X + transform.BasisY.X * Y + transform.BasisZ.X * Z + transform.Origin.X;
      double newY = transform.BasisX.Y * X + transform.BasisY.Y * Y + transform.BasisZ.Y * Z + transform.Origin.Y;
      double newZ = transform.BasisX.Z * X + transform.BasisY.Z * Y + transform.BasisZ.Z * Z + transform.Origin.Z;
      return new WarpXYZ(newX, newY, newZ);
    }

    /// <summary>
    /// Calculates the Euclidean length (magnitude) of the vector.
    /// </summary>
    /// <returns>The magnitude of the vector.</returns>
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>
    /// Divides a WarpXYZ vector by a scalar value.
    /// </summary>
    /// <param name="scalar">The scalar value.</param>
    /// <returns>A new WarpXYZ as the result of the division.</returns>
    /// <exception cref="DivideByZeroException">Thrown when the scalar is zero.</exception>
    public WarpXYZ Divide(double scalar)
    {
      // Only exact zero is rejected; very small divisors can still give huge components.
      if (scalar == 0)
        throw new DivideByZeroException("Cannot divide WarpXYZ by zero.");
      return new WarpXYZ(X / scalar, Y / scalar, Z / scalar);
    }

    /// <summary>
    /// Writes three 32-bit floats (12 bytes) in the layout the native engine expects. Narrowing to
    /// float can overflow to infinity, e.g. 1e39 does, so the check runs on the converted values.
    /// </summary>
    public static void WriteThreeD(BinaryWriter writer, WarpXYZ warpXYZ, bool raiseExceptionForInfinity = true)
    {
      var float3d = new SydeRa.Interop.ThreeD
      {
        X = (float)warpXYZ.X,
        Y = (float)warpXYZ.Y,
        Z = (float)warpXYZ.Z
      };

      // Pass false to let NaN or infinity through to the stream.
      if (raiseExceptionForInfinity && (float.IsNaN(float3d.X) || float.IsInfinity(float3d.X) ||
                                        float.IsNaN(float3d.Y) || float.IsInfinity(float3d.Y) ||
                                        float.IsNaN(float3d.Z) || float.IsInfinity(float3d.Z)))
      {
        throw new OverflowException("Overflow occurred while converting WarpXYZ to ThreeD.");
      }

      writer.Write(float3d.X);
      writer.Write(float3d.Y);
      writer.Write(float3d.Z);
    }
  }
}
