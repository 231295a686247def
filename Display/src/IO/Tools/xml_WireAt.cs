/*
 * Reads a WireAt line attribute (color, style, thickness, depth level) from XML, passing defaults
 * of style 0, thickness 1.0 and depth 0, with a layout that depends on the format version.
 */
using System.Xml;
using Display.AttributeSystem;
using Display.Math;

namespace Display.IO.Tools;

internal class xml_WireAt
{
	internal static WireAt From_XML(int version, XmlNode xmlNode, string name)
	{
		XmlNode wireNode;
		double lineThickness;
		LineStyle lineStyle;
		int depthLevel;
		// Version 1 reads every field, Color included, as a child element directly under xmlNode
		// and ignores name.
		if (version == 1)
		{
			ColorRGBA color = xml_ColorRGBA.From_XML_Element(xmlNode, "Color");
			int depth = xml_Int.From_XML_Element(xmlNode, "DepthLevel", 0);
			LineStyle style = (LineStyle)xml_Int.From_XML_Element(xmlNode, "Style", 0);
			double thickness = xml_Double.From_XML_Element(xmlNode, "Thickness", 1.0);
			return new WireAt(color, style, thickness, depth);
		}
		// Later versions nest the fields under the child called name and read Color as its
		// attribute.
		wireNode = xmlNode.SelectSingleNode(name);
		ColorRGBA color2 = xml_ColorRGBA.From_XML_Attribute(wireNode, "Color");
		depthLevel = xml_Int.From_XML_Element(wireNode, "DepthLevel", 0);
		lineStyle = (LineStyle)xml_Int.From_XML_Element(wireNode, "Style", 0);
		lineThickness = xml_Double.From_XML_Element(wireNode, "Thickness", 1.0);
		return new WireAt(color2, lineStyle, lineThickness, depthLevel);
	}
}
