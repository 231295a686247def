/*
 * Reads display properties back from the child elements of a given XmlNode and turns their text
 * into numbers, colours, vectors and planes. Each lookup passes a relative name to
 * SelectSingleNode, so only the first matching child counts. Bool, Double and DepthLevel fall back
 * to a default when the element is absent; the other readers use the found node directly, so a
 * missing element or attribute throws NullReferenceException. Parsing goes through Convert, which
 * uses the current culture and throws FormatException on text it cannot read.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
namespace Display.Import
{
	internal class DisplayXMLData
	{
		/// <summary>
		/// MarshalAs U1 makes the bool cross interop boundaries as a single byte, both for the
		/// return value and for defaultValue.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		internal static bool Bool(XmlNode xmlNode, string name, [MarshalAs(UnmanagedType.U1)] bool defaultValue)
		{
			bool result;
			XmlNode node = xmlNode.SelectSingleNode(name);
			if (node != null)
			{
				// Convert.ToBoolean accepts "True" or "False" in any case; other text, such as
				// "1", throws FormatException.
				result = Convert.ToBoolean(node.InnerText);
			}
			else
			{
				result = defaultValue;
			}
			return result;
		}
		internal static Display.Math.ColorRGBA Color(XmlNode xmlNode)
		{
			XmlNode colorNode = xmlNode.SelectSingleNode("Color");
			// Components are stored as the attributes R, G, B and A on the Color element, parsed
			// as double and then narrowed to float for the colour.
			double red = Convert.ToDouble(colorNode.Attributes.GetNamedItem("R").InnerText);
			double green = Convert.ToDouble(colorNode.Attributes.GetNamedItem("G").InnerText);
			double blue = Convert.ToDouble(colorNode.Attributes.GetNamedItem("B").InnerText);
			double alpha = Convert.ToDouble(colorNode.Attributes.GetNamedItem("A").InnerText);
			return new Display.Math.ColorRGBA((float)red, (float)green, (float)blue, (float)alpha);
		}
		internal static int DepthLevel(XmlNode xmlNode)
		{
			// An absent DepthLevel element yields level 0.
			int depthLevel = 0;
			XmlNode node = xmlNode.SelectSingleNode("DepthLevel");
			if (node != null)
			{
				depthLevel = Convert.ToInt32(node.InnerText);
			}
			return depthLevel;
		}
		internal static double Double(XmlNode xmlNode, string name, double defaultValue)
		{
			double result;
			XmlNode node = xmlNode.SelectSingleNode(name);
			if (node != null)
			{
				result = Convert.ToDouble(node.InnerText);
			}
			else
			{
				result = defaultValue;
			}
			return result;
		}
		internal static int Id(XmlNode xmlNode)
		{
			return Convert.ToInt32(xmlNode.SelectSingleNode("Id").InnerText);
		}
		internal static Display.Math.Vector3 Normal(XmlNode xmlNode)
		{
			XmlNode normalNode = xmlNode.SelectSingleNode("Normal");
			double x = Convert.ToDouble(normalNode.Attributes.GetNamedItem("X").InnerText);
			double y = Convert.ToDouble(normalNode.Attributes.GetNamedItem("Y").InnerText);
			double z = Convert.ToDouble(normalNode.Attributes.GetNamedItem("Z").InnerText);
			return new Display.Math.Vector3(x, y, z);
		}
		internal static Display.Math.Vector3 Origin(XmlNode xmlNode)
		{
			XmlNode originNode = xmlNode.SelectSingleNode("Origin");
			double x = Convert.ToDouble(originNode.Attributes.GetNamedItem("X").InnerText);
			double y = Convert.ToDouble(originNode.Attributes.GetNamedItem("Y").InnerText);
			double z = Convert.ToDouble(originNode.Attributes.GetNamedItem("Z").InnerText);
			return new Display.Math.Vector3(x, y, z);
		}
		internal static Display.Math.Plane Plane(XmlNode xmlNode)
		{
			XmlNode planeNode = xmlNode.SelectSingleNode("Plane");
			// Origin is read from a child of the Plane element, not of xmlNode, matching the
			// layout Origin, Direction_X, Direction_Y, Scale, each with X, Y and Z attributes.
			Display.Math.Vector3 origin = Import.DisplayXMLData.Origin(planeNode);
			XmlNode directionXNode = planeNode.SelectSingleNode("Direction_X");
			double x = Convert.ToDouble(directionXNode.Attributes.GetNamedItem("X").InnerText);
			double y = Convert.ToDouble(directionXNode.Attributes.GetNamedItem("Y").InnerText);
			double z = Convert.ToDouble(directionXNode.Attributes.GetNamedItem("Z").InnerText);
			Display.Math.Vector3 directionX = new Display.Math.Vector3(x, y, z);
			XmlNode directionYNode = planeNode.SelectSingleNode("Direction_Y");
			double x2 = Convert.ToDouble(directionYNode.Attributes.GetNamedItem("X").InnerText);
			double y2 = Convert.ToDouble(directionYNode.Attributes.GetNamedItem("Y").InnerText);
			double z2 = Convert.ToDouble(directionYNode.Attributes.GetNamedItem("Z").InnerText);
			Display.Math.Vector3 directionY = new Display.Math.Vector3(x2, y2, z2);
			XmlNode scaleNode = planeNode.SelectSingleNode("Scale");
			double x3 = Convert.ToDouble(scaleNode.Attributes.GetNamedItem("X").InnerText);
			double y3 = Convert.ToDouble(scaleNode.Attributes.GetNamedItem("Y").InnerText);
			double z3 = Convert.ToDouble(scaleNode.Attributes.GetNamedItem("Z").InnerText);
			Display.Math.Vector3 scale = new Display.Math.Vector3(x3, y3, z3);
			return new Display.Math.Plane(origin, directionX, directionY, scale);
		}
		internal static int Style(XmlNode xmlNode)
		{
			return Convert.ToInt32(xmlNode.SelectSingleNode("Style").InnerText);
		}
		internal static float Thickness(XmlNode xmlNode)
		{
			// Convert.ToSingle narrows the text to float, so digits beyond about seven significant
			// places are lost.
			return Convert.ToSingle(xmlNode.SelectSingleNode("Thickness").InnerText);
		}
		internal static float Scale(XmlNode xmlNode)
		{
			return Convert.ToSingle(xmlNode.SelectSingleNode("Scale").InnerText);
		}
		/// <summary>
		/// Vector2 and Vector3 take the element name from the caller, so any child that holds X and
		/// Y (or X, Y and Z) attributes can be read.
		/// </summary>
		internal static Display.Math.Vector2 Vector2(XmlNode xmlNode, string name)
		{
			XmlNode node = xmlNode.SelectSingleNode(name);
			double x = Convert.ToDouble(node.Attributes.GetNamedItem("X").InnerText);
			double y = Convert.ToDouble(node.Attributes.GetNamedItem("Y").InnerText);
			return new Display.Math.Vector2(x, y);
		}
		internal static Display.Math.Vector3 Vector3(XmlNode xmlNode, string name)
		{
			XmlNode node = xmlNode.SelectSingleNode(name);
			double x = Convert.ToDouble(node.Attributes.GetNamedItem("X").InnerText);
			double y = Convert.ToDouble(node.Attributes.GetNamedItem("Y").InnerText);
			double z = Convert.ToDouble(node.Attributes.GetNamedItem("Z").InnerText);
			return new Display.Math.Vector3(x, y, z);
		}
	}
}
