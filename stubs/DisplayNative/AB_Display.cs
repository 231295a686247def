// Stand-in for the native OpenGL renderer's own types (AB_Display.*): the math values, attribute
// blocks, entity records, face materials, pixel data and render service that the managed glue in
// Display points at. No pixels are rendered; a record holds only what the glue writes into it
// (an entity's id, the count of frames drawn), the others nothing.
using System.Runtime.InteropServices;

namespace AB_Display.Math
{
    [StructLayout(LayoutKind.Sequential)] public struct Vector2 { }
    [StructLayout(LayoutKind.Sequential)] public struct Vector3 { }
    [StructLayout(LayoutKind.Sequential)] public struct ColorRGBA { }
    [StructLayout(LayoutKind.Sequential)] public struct Plane { }
    [StructLayout(LayoutKind.Sequential)] public struct VertexData { }
}

namespace AB_Display.Attributes
{
    [StructLayout(LayoutKind.Sequential)] public struct WireAt { }
    [StructLayout(LayoutKind.Sequential)] public struct ArrowAt { }
    [StructLayout(LayoutKind.Sequential)] public struct ColorAt { }
    [StructLayout(LayoutKind.Sequential)] public struct FaceAt { }
    [StructLayout(LayoutKind.Sequential)] public struct FillAt { }
    [StructLayout(LayoutKind.Sequential)] public struct GridAt { }
    [StructLayout(LayoutKind.Sequential)] public struct GridTextAt { }
    [StructLayout(LayoutKind.Sequential)] public struct PointAt { }
    [StructLayout(LayoutKind.Sequential)] public struct ScreenTextAt { }
    [StructLayout(LayoutKind.Sequential)] public struct TextAt { }
    [StructLayout(LayoutKind.Sequential)] public struct TextureFillAt { }
}

namespace AB_Display.Entities
{
    // Each native entity record keeps the id it was built with; the rest lives in the renderer.
    [StructLayout(LayoutKind.Sequential)] public struct Arc { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Arrow { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct AssemblyInstance { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Block { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct BlockInstance { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct CircleFill { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Edge { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Face { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Fill { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct GridQuad { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct GridText { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Label { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Light { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct LightMap_QuadMesh { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Point { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct PolyLine { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct QuadMesh { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct ScreenText { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct ScreenTextFill { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Spline { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct SS_Fill { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct SS_PolyLine { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct SS_Text { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct SS_TextureFill { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct Text { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct TextFill { public uint Id; }
    [StructLayout(LayoutKind.Sequential)] public struct TextureFill { public uint Id; }
}

namespace AB_Display.FaceMaterials
{
    [StructLayout(LayoutKind.Sequential)] public struct FM_General { }
    [StructLayout(LayoutKind.Sequential)] public struct FM_Basic { }
    [StructLayout(LayoutKind.Sequential)] public struct FM_Checker { }
    [StructLayout(LayoutKind.Sequential)] public struct FM_Granite { }
    [StructLayout(LayoutKind.Sequential)] public struct FM_Marble { }
    [StructLayout(LayoutKind.Sequential)] public struct FM_Texture { }
    [StructLayout(LayoutKind.Sequential)] public struct FM_Wood { }
}

namespace AB_Display.PixelData
{
    [StructLayout(LayoutKind.Sequential)] public struct PixelData { }
}

namespace AB_Display.RenderService
{
    /// <summary>The renderer's service record; the stand-in only counts the frames it was asked to draw.</summary>
    [StructLayout(LayoutKind.Sequential)] public struct RenderService { public long FramesDrawn; }
}
