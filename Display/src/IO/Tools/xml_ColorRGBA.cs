/*
 * Reads RGBA colours from XML, with components either as child elements or as attributes, and
 * writes the attribute form inside a named element. R, G and B default to 0 and A defaults to 1.0,
 * so a colour with no A still gets full alpha; each value is parsed as a double and narrowed to
 * float.
 */
using System;
using System.Xml;
using Display.Math;
using Display.AttributeSystem;
using Display.Geometry;

namespace Display.IO.Tools
{
    internal partial class xml_ColorRGBA
    {
        /// <summary>
        /// From_XML_Attribute with the same name reads this element back.
        /// </summary>
        internal static unsafe void To_XML_Attribute(XmlTextWriter writer, string name, SelmeVex.Math.ColorRGBA* color)
        {
            writer.WriteStartElement(name);
            To_XML_Attribute(writer, color);
            writer.WriteEndElement();
        }

        internal static ColorRGBA From_XML_Element(XmlNode xmlNode, string name)
        {
            XmlNode colorNode;
            ColorRGBA result;
            double blue, green;

            // A missing named child leaves colorNode null, and the first component read then
            // throws.
            colorNode = xmlNode.SelectSingleNode(name);

            double red = xml_Double.From_XML_Element( colorNode, "R", 0.0 );
            green = xml_Double.From_XML_Element( colorNode, "G", 0.0 );
            blue = xml_Double.From_XML_Element( colorNode, "B", 0.0 );
            double alpha = xml_Double.From_XML_Element( colorNode, "A", 1.0 );

            // The float casts round to the nearest float, so a stored 0.1 becomes 0.1f, slightly
            // off the parsed double.
            result = new ColorRGBA( (float) red, (float) green, (float) blue, (float) alpha );
            return result;
        }

        internal static ColorRGBA From_XML_Attribute(XmlNode xmlNode)
        {
            ColorRGBA color;
            double alpha;
            double green;
            double blue;

            double red = xml_Double.From_XML_Attribute( xmlNode, "R", 0.0 );
            green = xml_Double.From_XML_Attribute( xmlNode, "G", 0.0 );
            blue = xml_Double.From_XML_Attribute( xmlNode, "B", 0.0 );
            alpha = xml_Double.From_XML_Attribute( xmlNode, "A", 1.0 );
            color = new ColorRGBA( (float) red, (float) green, (float) blue, (float) alpha );
            return color;
        }

        /// <summary>
        /// A missing named child passes null on, and reading its attributes throws.
        /// </summary>
        internal static ColorRGBA From_XML_Attribute(XmlNode xmlNode, string name)
        {
            return From_XML_Attribute(xmlNode.SelectSingleNode(name));
        }
    }
}
