/*
 * Builds a plane Datum from the A, B, C and D attributes of a Datum child element, using A, B and
 * C as the normal and D as the scalar term, each with default 0.0.
 */
using System.Xml;
using Display.Math;

namespace Display.IO.Tools;

internal class xml_Datum
{
	internal static Datum From_XML(int version, XmlNode xmlNode)
	{
		XmlNode datumNode = xmlNode.SelectSingleNode("Datum");
		double a = xml_Double.From_XML_Attribute(datumNode, "A", 0.0);
		double b = xml_Double.From_XML_Attribute(datumNode, "B", 0.0);
		double c = xml_Double.From_XML_Attribute(datumNode, "C", 0.0);
		double d = xml_Double.From_XML_Attribute(datumNode, "D", 0.0);
		Vector3 normal = new Vector3(a, b, c);
		return new Datum(normal, d);
	}
}
