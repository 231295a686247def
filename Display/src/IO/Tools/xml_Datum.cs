using System.Xml;
using Display.Math;

namespace Display.IO.Tools;

internal class xml_Datum
{
	/// <summary>
	/// The node must hold a Datum child; A, B and C form the normal and D the offset, each
	/// defaulting to zero.
	/// </summary>
	internal static Datum From_XML(int version, XmlNode xmlNode)
	{
		XmlNode xmlNode2 = xmlNode.SelectSingleNode("Datum");
		double num = xml_Double.From_XML_Attribute(xmlNode2, "A", 0.0);
		double num2 = xml_Double.From_XML_Attribute(xmlNode2, "B", 0.0);
		double num3 = xml_Double.From_XML_Attribute(xmlNode2, "C", 0.0);
		double num4 = xml_Double.From_XML_Attribute(xmlNode2, "D", 0.0);
		Vector3 normal = new Vector3(num, num2, num3);
		Datum result = new Datum(normal, num4);
		return result;
	}
}
