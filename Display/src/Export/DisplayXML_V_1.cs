/*
 * Declares DisplayXML_V_1, an internal class in Display.Export with no members.
 */
using System.Runtime.Versioning;
using Display.Math;
using Display.Geometry;
using Display.Geometry.Implicit;
using Display.AttributeSystem;
using Display.IO.Tools;
using SelmeVex;
namespace Display.Export
{
    internal class DisplayXML_V_1
    {
    }
}
