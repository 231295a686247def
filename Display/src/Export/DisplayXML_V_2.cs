/*
 * Declares DisplayXML_V_2, an internal class in Display.Export with no members.
 */
using System.Runtime.Versioning;
using Display.Math;
using Display.Geometry;
using Display.Geometry;
using Display.AttributeSystem;
using Display.IO.Tools;
using SelmeVex;
#pragma warning disable 

namespace Display.Export
{
    internal class DisplayXML_V_2
    {
    }
}
