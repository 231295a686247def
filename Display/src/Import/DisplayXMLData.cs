using System;
using System.Runtime.InteropServices;
using System.Xml;
namespace Display.Import
{
	/// <summary>
	/// Element names here mirror Display.Export.DisplayXMLData; a required element or attribute
	/// that is absent makes InnerText run on null and throws NullReferenceException.
	/// </summary>
	internal class DisplayXMLData
	{
		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool Bool(XmlNode xmlNode, string name, [MarshalAs(UnmanagedType.U1)] bool defaultValue)
		{
			bool result;
			XmlNode xmlNode2 = xmlNode.SelectSingleNode(name);
			if (xmlNode2 != null)
			{
				result = Convert.ToBoolean(xmlNode2.InnerText);
			}
			else
			{
				result = defaultValue;
			}
			return result;
		}
		internal static Display.Math.ColorRGBA Color(XmlNode xmlNode)
		{
			XmlNode xmlNode2 = xmlNode.SelectSingleNode("Color");
			XmlAttributeCollection attributes = xmlNode2.Attributes;
			// Components are read as double and narrowed to float, so values beyond float range
			// become infinity and precision beyond about seven digits is lost.
			double num = Convert.ToDouble(attributes.GetNamedItem("R").InnerText);
			XmlAttributeCollection attributes2 = xmlNode2.Attributes;
			double num2 = Convert.ToDouble(attributes2.GetNamedItem("G").InnerText);
			XmlAttributeCollection attributes3 = xmlNode2.Attributes;
			double num3 = Convert.ToDouble(attributes3.GetNamedItem("B").InnerText);
			XmlAttributeCollection attributes4 = xmlNode2.Attributes;
			double num4 = Convert.ToDouble(attributes4.GetNamedItem("A").InnerText);
			return new Display.Math.ColorRGBA((float)num, (float)num2, (float)num3, (float)num4);
		}
		internal static int DepthLevel(XmlNode xmlNode)
		{
			// A missing DepthLevel element yields 0 instead of throwing, unlike Id and Style.
			int num = 0;
			XmlNode xmlNode2 = xmlNode.SelectSingleNode("DepthLevel");
			if (xmlNode2 != null)
			{
				num = Convert.ToInt32(xmlNode2.InnerText);
			}
			return num;
		}
		internal static double Double(XmlNode xmlNode, string name, double defaultValue)
		{
			double result;
			XmlNode xmlNode2 = xmlNode.SelectSingleNode(name);
			if (xmlNode2 != null)
			{
				result = Convert.ToDouble(xmlNode2.InnerText);
			}
			else
			{
				result = defaultValue;
			}
			return result;
		}
		internal static int Id(XmlNode xmlNode)
		{
			// Id is required; a missing element throws rather than defaulting.
			return Convert.ToInt32(xmlNode.SelectSingleNode("Id").InnerText);
		}
		internal static Display.Math.Vector3 Normal(XmlNode xmlNode)
		{
			XmlNode xmlNode2 = xmlNode.SelectSingleNode("Normal");
			XmlAttributeCollection attributes = xmlNode2.Attributes;
			double x = Convert.ToDouble(attributes.GetNamedItem("X").InnerText);
			XmlAttributeCollection attributes2 = xmlNode2.Attributes;
			double y = Convert.ToDouble(attributes2.GetNamedItem("Y").InnerText);
			XmlAttributeCollection attributes3 = xmlNode2.Attributes;
			double z = Convert.ToDouble(attributes3.GetNamedItem("Z").InnerText);
			return new Display.Math.Vector3(x, y, z);
		}
		internal static Display.Math.Vector3 Origin(XmlNode xmlNode)
		{
			XmlNode xmlNode2 = xmlNode.SelectSingleNode("Origin");
			XmlAttributeCollection attributes = xmlNode2.Attributes;
			double x = Convert.ToDouble(attributes.GetNamedItem("X").InnerText);
			XmlAttributeCollection attributes2 = xmlNode2.Attributes;
			double y = Convert.ToDouble(attributes2.GetNamedItem("Y").InnerText);
			XmlAttributeCollection attributes3 = xmlNode2.Attributes;
			double z = Convert.ToDouble(attributes3.GetNamedItem("Z").InnerText);
			return new Display.Math.Vector3(x, y, z);
		}
		internal static Display.Math.Plane Plane(XmlNode xmlNode)
		{
			XmlNode xmlNode2 = xmlNode.SelectSingleNode("Plane");
			// Origin is looked up under the Plane element, so it reads the plane's own Origin, not
			// a sibling Origin of the outer node.
			Display.Math.Vector3 origin = Import.DisplayXMLData.Origin(xmlNode2);
			XmlNode xmlNode3 = xmlNode2.SelectSingleNode("Direction_X");
			XmlAttributeCollection attributes = xmlNode3.Attributes;
			double x = Convert.ToDouble(attributes.GetNamedItem("X").InnerText);
			XmlAttributeCollection attributes2 = xmlNode3.Attributes;
			double y = Convert.ToDouble(attributes2.GetNamedItem("Y").InnerText);
			XmlAttributeCollection attributes3 = xmlNode3.Attributes;
			double z = Convert.ToDouble(attributes3.GetNamedItem("Z").InnerText);
			Display.Math.Vector3 vector = new Display.Math.Vector3(x, y, z);
			XmlNode xmlNode4 = xmlNode2.SelectSingleNode("Direction_Y");
			XmlAttributeCollection attributes4 = xmlNode4.Attributes;
			double x2 = Convert.ToDouble(attributes4.GetNamedItem("X").InnerText);
			XmlAttributeCollection attributes5 = xmlNode4.Attributes;
			double y2 = Convert.ToDouble(attributes5.GetNamedItem("Y").InnerText);
			XmlAttributeCollection attributes6 = xmlNode4.Attributes;
			double z2 = Convert.ToDouble(attributes6.GetNamedItem("Z").InnerText);
			Display.Math.Vector3 vector2 = new Display.Math.Vector3(x2, y2, z2);
			// This Scale is the plane's X/Y/Z attribute vector, distinct from the single-value
			// Scale element read by Scale().
			XmlNode xmlNode5 = xmlNode2.SelectSingleNode("Scale");
			XmlAttributeCollection attributes7 = xmlNode5.Attributes;
			double x3 = Convert.ToDouble(attributes7.GetNamedItem("X").InnerText);
			XmlAttributeCollection attributes8 = xmlNode5.Attributes;
			double y3 = Convert.ToDouble(attributes8.GetNamedItem("Y").InnerText);
			XmlAttributeCollection attributes9 = xmlNode5.Attributes;
			double z3 = Convert.ToDouble(attributes9.GetNamedItem("Z").InnerText);
			Display.Math.Vector3 vector3 = new Display.Math.Vector3(x3, y3, z3);
			return new Display.Math.Plane(origin, vector, vector2, vector3);
		}
		internal static int Style(XmlNode xmlNode)
		{
			return Convert.ToInt32(xmlNode.SelectSingleNode("Style").InnerText);
		}
		internal static float Thickness(XmlNode xmlNode)
		{
			// Read as float although the export writes a double, so e.g. 0.1 comes back as the
			// nearest float, not bit-identical.
			return Convert.ToSingle(xmlNode.SelectSingleNode("Thickness").InnerText);
		}
		internal static float Scale(XmlNode xmlNode)
		{
			// Selects the first Scale child of this node only; a Plane's nested Scale is not
			// matched because SelectSingleNode with a bare name searches direct children.
			return Convert.ToSingle(xmlNode.SelectSingleNode("Scale").InnerText);
		}
		internal static Display.Math.Vector2 Vector2(XmlNode xmlNode, string name)
		{
			// All of X and Y must be present as attributes; any missing one throws.
			XmlNode xmlNode2 = xmlNode.SelectSingleNode(name);
			XmlAttributeCollection attributes = xmlNode2.Attributes;
			double x = Convert.ToDouble(attributes.GetNamedItem("X").InnerText);
			XmlAttributeCollection attributes2 = xmlNode2.Attributes;
			double y = Convert.ToDouble(attributes2.GetNamedItem("Y").InnerText);
			return new Display.Math.Vector2(x, y);
		}
		internal static Display.Math.Vector3 Vector3(XmlNode xmlNode, string name)
		{
			XmlNode xmlNode2 = xmlNode.SelectSingleNode(name);
			XmlAttributeCollection attributes = xmlNode2.Attributes;
			double x = Convert.ToDouble(attributes.GetNamedItem("X").InnerText);
			XmlAttributeCollection attributes2 = xmlNode2.Attributes;
			double y = Convert.ToDouble(attributes2.GetNamedItem("Y").InnerText);
			XmlAttributeCollection attributes3 = xmlNode2.Attributes;
			double z = Convert.ToDouble(attributes3.GetNamedItem("Z").InnerText);
			return new Display.Math.Vector3(x, y, z);
		}
	}
}
