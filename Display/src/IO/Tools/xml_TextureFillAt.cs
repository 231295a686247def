/*
 * Builds a TextureFillAt from XML in one of two layouts chosen by version. Version 1 reads Color
 * as child elements and DepthLevel directly under xmlNode, ignores name, and uses the shorter
 * constructor with false. Other versions read the child called name, take Color in attribute form,
 * default DepthLevel to 0 and IsData and IsHeight to false, and also pass the colour's alpha
 * separately.
 */
using System.Xml;
using Display.Math;
using Display.AttributeSystem;
using Display.Geometry;
using SelmeVex;
#pragma warning disable 

namespace Display.IO.Tools
{
    internal class xml_TextureFillAt
    {
        internal static TextureFillAt From_XML(int version, XmlNode xmlNode, string name)
        {
            XmlNode fillNode;
            ColorRGBA color;
            int depthLevel;
            bool isData;
            bool isHeight;
            TextureFillAt fillAt;

            if (version != 1)
            {
                fillNode = xmlNode.SelectSingleNode(name);
                color = xml_ColorRGBA.From_XML_Attribute(fillNode, "Color");
                depthLevel = xml_Int.From_XML_Element(fillNode, "DepthLevel", 0);
                isData = xml_Bool.From_XML_Element(fillNode, "IsData", false);
                isHeight = xml_Bool.From_XML_Element(fillNode, "IsHeight", false);

                fillAt = new TextureFillAt(color, isData, isHeight, color.A, depthLevel);
                return fillAt;
            }

            color = xml_ColorRGBA.From_XML_Element(xmlNode, "Color");
            depthLevel = xml_Int.From_XML_Element(xmlNode, "DepthLevel", 0);
            fillAt = new TextureFillAt(color, false, depthLevel);
            return fillAt;
        }
    }
}
