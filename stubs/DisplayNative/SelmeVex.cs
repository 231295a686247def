// Stand-in for the native math library (SelmeVex.Math) whose values the Display XML writers read
// through pointers, and for the native plane accessors (NativePlane) they call.
using System.Runtime.InteropServices;

namespace SelmeVex.Math
{
    [StructLayout(LayoutKind.Sequential)] public struct Vector3 { public double X, Y, Z; }
    [StructLayout(LayoutKind.Sequential)] public struct ColorRGBA { public float R, G, B, A; }
    /// <summary>A plane as the native side stores it: origin, the two in-plane axes and a scale vector.</summary>
    [StructLayout(LayoutKind.Sequential)] public struct Plane { public Vector3 Origin, DirX, DirY, Scale; }
}

/// <summary>Native accessors of a plane's parts; each returns the address of the part inside the plane.</summary>
public static unsafe class NativePlane
{
    public static SelmeVex.Math.Vector3* GetOrigin(SelmeVex.Math.Plane* plane) => &plane->Origin;
    public static SelmeVex.Math.Vector3* GetDirectionX(SelmeVex.Math.Plane* plane) => &plane->DirX;
    public static SelmeVex.Math.Vector3* GetDirectionY(SelmeVex.Math.Plane* plane) => &plane->DirY;
    public static SelmeVex.Math.Vector3* GetScale(SelmeVex.Math.Plane* plane) => &plane->Scale;
}
