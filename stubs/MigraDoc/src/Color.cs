// Stand-in for MigraDoc's Color and Colors (MigraDoc.DocumentObjectModel): an ARGB colour.
namespace MigraDoc.DocumentObjectModel;

public readonly struct Color
{
    public Color(uint argb) => Argb = argb;

    public uint Argb { get; }
    public byte A => (byte)(Argb >> 24);
    public byte R => (byte)(Argb >> 16);
    public byte G => (byte)(Argb >> 8);
    public byte B => (byte)Argb;
}

public static class Colors
{
    public static readonly Color Black = new(0xFF000000);
    public static readonly Color LightGray = new(0xFFD3D3D3);
}
