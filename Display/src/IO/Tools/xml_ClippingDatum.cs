/*
 * Reads each Id element under an optional ClippingDatum child into a list of ClippingDatum
 * objects, and returns an empty list when that child is absent.
 */
using System.Collections.Generic;
using System.Xml;
using Display.Math;

namespace Display.IO.Tools;

internal class xml_ClippingDatum
{
	internal static List<ClippingDatum> From_XML(int version, XmlNode xmlNode)
	{
		int index = 0;
		List<ClippingDatum> clippingDatums = new List<ClippingDatum>();
		XmlNode clippingDatumNode = xmlNode.SelectSingleNode("ClippingDatum");
		if (clippingDatumNode != null)
		{
			XmlNodeList xmlNodeList = clippingDatumNode.SelectNodes("Id");
			if (index < xmlNodeList.Count)
			{
				do
				{
					// Value and Display come from attributes of the Id element itself, while the
					// plane comes from its nested Datum child through xml_Datum.
					int value = System.Convert.ToInt32(xmlNodeList[index].Attributes.GetNamedItem("Value").InnerText);
					bool display = System.Convert.ToBoolean(xmlNodeList[index].Attributes.GetNamedItem("Display").InnerText);
					Datum datum = xml_Datum.From_XML(version, xmlNodeList[index]);
					ClippingDatum item = new ClippingDatum(value, datum, display);
					clippingDatums.Add(item);
					index++;
				}
				while (index < xmlNodeList.Count);
			}
		}
		return clippingDatums;
	}
}
