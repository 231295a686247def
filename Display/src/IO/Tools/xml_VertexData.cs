/*
 * Declares an empty internal xml_VertexData class in Display.IO.Tools.
 */
using Display.Math;
using Display.AttributeSystem;
using Display.Geometry;
#pragma warning disable 

namespace Display.IO.Tools
{
    internal class xml_VertexData
    {
    }
}
